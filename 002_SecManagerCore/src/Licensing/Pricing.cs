namespace SecManager.Core.Licensing;

/// <summary>
/// What the licenses cost, in one place. Written into license texts so a number the
/// shop changes changes here too.
/// </summary>
public static class Pricing
{
    /// <summary>
    /// Euro amounts in whole numbers. Pro is a yearly price; the four below are per device and
    /// month, as Text words them.
    /// </summary>
    public const int ProPerYear = 29;
    public const int ClientPerMonth = 3;
    public const int MobilePerMonth = 3;
    public const int ServerPerMonth = 7;
    public const int GatePerMonth = 14;

    /// <summary>One editorial sentence for license texts; safe to interpolate anywhere.</summary>
    public static string Text(string language = "de") => language == "en"
        ? $"Free: €0 (Shield on Windows and Linux) · Pro/Mobile: €{ProPerYear} per year (one PC and one mobile device, no server features) · " +
          $"Business/Server: €{ClientPerMonth} per client, €{MobilePerMonth} per mobile device, €{ServerPerMonth} per server, €{GatePerMonth} per gate per month (all features, all platforms)"
        : $"Free: 0 € (Shield für Windows und Linux) · Pro/Mobile: {ProPerYear} € pro Jahr (ein PC und ein Mobilgerät, keine Serverfunktionen) · " +
          $"Business/Server: {ClientPerMonth} € je Client, {MobilePerMonth} € je Mobilgerät, {ServerPerMonth} € je Server, {GatePerMonth} € je Gate und Monat (alle Funktionen, alle Plattformen)";
}
