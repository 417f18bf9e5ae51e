/*
 * Runs a validated request with administrator rights. When the process is already elevated, it
 * executes the request directly. Otherwise it relaunches its own executable through the runas
 * verb, passing --elevated, the base64 JSON request and a temporary result path. It then polls for
 * that file until the file appears, the helper exits or a deadline passes, and it deletes the file
 * at the end in every case.
 */
using System.Diagnostics;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace SecManager.Core.Response;

/// <summary>Echte Ausführung: erhöhter Hilfsprozess mit UAC-Rückfrage.</summary>
public sealed class SelfElevatingRunner : IElevatedRunner
{
    public bool IsElevated
    {
        get
        {
            // Ohne Windows gibt es keine Administratorrolle zu prüfen.
            if (!OperatingSystem.IsWindows()) return false;
            try
            {
                // Checks Administrator role membership of the current identity; a
                // SecurityException yields false, which sends Run down the elevation path.
                using var id = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (System.Security.SecurityException) { return false; }
        }
    }

    // Für Tests/Aufrufer, die bereits erhöht laufen: direkt ausführen statt zu erhöhen.
    private readonly Func<ElevatedRequest, ElevatedResult>? _direct;
    public SelfElevatingRunner(Func<ElevatedRequest, ElevatedResult>? direct = null) => _direct = direct;

    public ElevatedResult Run(ElevatedRequest request)
    {
        // Validation happens before the UAC prompt, so an invalid request never triggers it.
        if (ElevatedActions.Validate(request) is { } err) return new(false, err);
        if (!OperatingSystem.IsWindows()) return new(false, "Nur unter Windows verfügbar.");
        // When already elevated, the request runs in this process, through the injected delegate
        // if one was given.
        if (IsElevated) return (_direct ?? (r => ElevatedActions.Execute(r)))(request);

        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return new(false, "Programmpfad unbekannt.");

        // A fresh GUID per call keeps concurrent runs from sharing a result file.
        var resultPath = Path.Combine(Path.GetTempPath(), "sec-elev-" + Guid.NewGuid().ToString("N") + ".json");
        // Die Anfrage wird als Base64 übergeben: `exe --elevated <b64> <resultpath>`.
        var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request)));
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe)
            {
                UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
                ArgumentList = { "--elevated", base64, resultPath },
            });
            if (p is null) return new(false, "Hilfsprozess konnte nicht gestartet werden.");
            // Shadow copies get 180 seconds and everything else 90; for net-disable with a timer,
            // the helper answers early through its interim result, so the wait only covers the
            // disabling.
            var deadline = DateTime.UtcNow.AddSeconds(request.Action == "vss-create" ? 180 : 90);
            while (DateTime.UtcNow < deadline && !File.Exists(resultPath) && !p.HasExited) Thread.Sleep(250);
            if (!File.Exists(resultPath))
                return new(false, p.HasExited ? "Keine Antwort vom Hilfsprozess." : "Zeitüberschreitung im Hilfsprozess.");
            // A short pause before reading gives the helper time to finish writing the file that
            // has just appeared.
            Thread.Sleep(100);
            var json = File.ReadAllText(resultPath);
            return JsonSerializer.Deserialize<ElevatedResult>(json) ?? new(false, "Antwort nicht lesbar.");
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) // abgebrochen/abgelehnt
        {
            return new(false, "Abgebrochen: Die Windows-Rückfrage wurde abgelehnt.");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException or JsonException)
        {
            // Only the exception type name goes into the message.
            return new(false, "Aktion nicht möglich: " + ex.GetType().Name);
        }
        finally { try { File.Delete(resultPath); } catch (IOException) { } }
    }
}
