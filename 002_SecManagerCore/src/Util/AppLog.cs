namespace SecManager.Core.Util;

/// <summary>Diagnostic log of the app: one line on standard error, with area and message code.</summary>
public static class AppLog
{
    public static void Line(string text, string area, string code) =>
        Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{area}] {code}: {text}");
}
