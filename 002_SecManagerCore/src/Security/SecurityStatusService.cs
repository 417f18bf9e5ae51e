/*
 * Gathers the local machine's security status as a list of StatusItem values. On non-Windows
 * systems it hands off to LinuxSecurityStatus.Get on a thread-pool task. On Windows it starts five
 * checks at once, and each one runs a PowerShell script through the shared PowerShell helper. Each
 * check turns the script's text output into a StatusItem with a health level, a German message and
 * optional advice. Helper failures come back as (false, ""), and the checks turn these into
 * Health.Unknown instead of throwing. The ProductState bit tests and the network parser are public
 * static methods, so they can be tested without Windows.
 */
using System.Diagnostics;
using SecManager.Core.Linux;

namespace SecManager.Core.Security;

/// <summary>Reads the local security status (Windows Security Center / PowerShell).</summary>
public sealed class SecurityStatusService
{
    public async Task<IReadOnlyList<StatusItem>> GetStatusAsync(CancellationToken ct = default)
    {
        if (!OperatingSystem.IsWindows())
        {
            return await Task.Run(LinuxSecurityStatus.Get, ct);
        }

        // Task.WhenAll returns results in argument order, so the list is always antivirus,
        // firewall, encryption, updates, network, whatever order the checks finish in.
        return await Task.WhenAll(Antivirus(ct), Firewall(ct), Encryption(ct), Updates(ct), Network(ct));
    }

    private static async Task<StatusItem> Antivirus(CancellationToken ct)
    {
        var (ok, raw) = await PowerShell(
            "Get-CimInstance -Namespace root/SecurityCenter2 -ClassName AntivirusProduct | ForEach-Object { $_.displayName + '|' + $_.productState }",
            ct);

        if (!ok || string.IsNullOrWhiteSpace(raw))
            return new StatusItem("Virenschutz", Health.Unknown, "Status konnte nicht ermittelt werden.", "Windows-Sicherheit öffnen und Virenschutz prüfen.");

        // Each output line is expected as "name|state". A line that does not split into exactly
        // two parts, such as a display name containing '|', or one whose state is not an integer,
        // is dropped rather than reported.
        var products = raw.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(l => l.Split('|'))
            .Where(p => p.Length == 2 && int.TryParse(p[1], out _))
            .Select(p => (Name: p[0], Active: IsProductActive(int.Parse(p[1])), UpToDate: IsProductUpToDate(int.Parse(p[1]))))
            .ToList();

        if (products.Count == 0)
            return new StatusItem("Virenschutz", Health.Problem, "Kein Virenschutz registriert.", "Virenschutz aktivieren oder installieren.");

        var active = products.Where(static p => p.Active).ToList();
        if (active.Count == 0)
        {
            return new StatusItem("Virenschutz", Health.Problem,
                string.Join(", ", products.Select(static p => p.Name)) + " ist nicht aktiv.",
                "Virenschutz einschalten.");
        }
        // Any active product with outdated signatures gives Warning, but the message names only
        // the first active product. With no such product, the Ok message lists every active
        // product.
        if (active.Any(static p => !p.UpToDate))
            return new StatusItem("Virenschutz", Health.Warning, $"{active[0].Name} aktiv, Signaturen evtl. veraltet.", "Virensignaturen aktualisieren.");

        return new StatusItem("Virenschutz", Health.Ok,
            string.Join(", ", active.Select(static p => p.Name)) + " aktiv und aktuell.");
    }

    /// <summary>
    /// Whether a Windows Security Center ProductState marks the product as active
    /// (bits 12–15 hold the value 1 or 2).
    /// </summary>
    /// <param name="state">The numeric ProductState reported by Security Center 2.</param>
    public static bool IsProductActive(int state)
    {
        // The whole nibble must equal 1 or 2. For example, 0x61100 shifts to 0x61, masks to 1 and
        // counts as active, while 0x60100 gives 0 and 0x63100 gives 3, both inactive.
        var activeBits = (state >> 12) & 0xF;   // bit 12 (AV) and bit 13 (antispyware)
        return activeBits is 1 or 2;
    }

    /// <summary>Whether the definition/signature set of the product is current (bits 4–7 are zero).</summary>
    /// <param name="state">The numeric ProductState reported by Security Center 2.</param>
    public static bool IsProductUpToDate(int state) => ((state >> 4) & 0xF) == 0;

    private static async Task<StatusItem> Firewall(CancellationToken ct)
    {
        var (ok, raw) = await PowerShell("Get-NetFirewallProfile | ForEach-Object { $_.Name + '|' + $_.Enabled }", ct);
        if (!ok || string.IsNullOrWhiteSpace(raw))
            return new StatusItem("Firewall", Health.Unknown, "Status konnte nicht ermittelt werden.");

        // A profile counts as disabled when its Enabled text is anything other than "True",
        // compared case-insensitively. Lines that do not split into exactly two parts are skipped,
        // not counted as disabled.
        var disabled = raw.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(l => l.Split('|'))
            .Where(p => p.Length == 2 && !p[1].Equals("True", StringComparison.OrdinalIgnoreCase))
            .Select(p => p[0])
            .ToList();

        return disabled.Count == 0
            ? new StatusItem("Firewall", Health.Ok, "Alle Profile aktiv.")
            : new StatusItem("Firewall", Health.Problem, $"Ausgeschaltet für: {string.Join(", ", disabled)}.",
                "Windows-Firewall aktivieren (ggf. Firmenrichtlinie beachten).");
    }

    private static async Task<StatusItem> Encryption(CancellationToken ct)
    {
        // Needs administrator rights in most cases – report Unknown otherwise.
        const string qry = "$v = Get-CimInstance -Namespace root/CIMV2/Security/MicrosoftVolumeEncryption -ClassName Win32_EncryptableVolume -Filter \"DriveLetter='$($env:SystemDrive)'\" -ErrorAction Stop; $v.ProtectionStatus";
        var (ok, raw) = await PowerShell(qry, ct);
        // On failure the helper returns an empty string, so Trim is safe here. A non-zero exit or
        // non-numeric output, for example from the -ErrorAction Stop path, both lead to Unknown.
        if (!ok || !int.TryParse(raw.Trim(), out var status))
            return new StatusItem("Laufwerksverschlüsselung", Health.Unknown,
                "Ohne Administratorrechte nicht auslesbar.",
                "Als Administrator starten oder in den Windows-Einstellungen unter „Geräteverschlüsselung“ prüfen.");

        // Only ProtectionStatus 1 counts as protected; every other integer is reported as a
        // Problem.
        return status == 1
            ? new StatusItem("Laufwerksverschlüsselung", Health.Ok, "Systemlaufwerk ist durch BitLocker geschützt.")
            : new StatusItem("Laufwerksverschlüsselung", Health.Problem, "Systemlaufwerk ist nicht verschlüsselt.", "BitLocker aktivieren (ggf. mit der IT abstimmen).");
    }

    private static async Task<StatusItem> Network(CancellationToken ct)
    {
        // Both commands run in one script, so ok reflects the exit code of the whole script.
        // ParseNetwork then receives the NET lines and the netsh text mixed together.
        var (ok, raw) = await PowerShell("Get-NetConnectionProfile -ErrorAction SilentlyContinue | ForEach-Object { 'NET|' + $_.InterfaceAlias + '|' + $_.NetworkCategory }; netsh wlan show interfaces", ct);
        return ok
            ? ParseNetwork(raw)
            : new StatusItem("Netzwerk", Health.Unknown, "Netzwerkstatus nicht lesbar.");
    }

    /// <summary>
    /// Interprets the network report: "NET|alias|category" lines plus the Wi-Fi
    /// authentication line of netsh. Pure function – no Windows needed for tests.
    /// </summary>
    public static StatusItem ParseNetwork(string output)
    {
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var nets = lines.Where(l => l.StartsWith("NET|"))
                        .Select(l => l.Split('|'))
                        .Where(p => p.Length >= 3)
                        .ToList();

        if (nets.Count == 0)
            return new StatusItem("Netzwerk", Health.Unknown, "Keine aktive Netzwerkverbindung erkannt.");

        // Only the first NET line's category is used. Categories that are not in the mapping are
        // shown unchanged.
        var category = nets[0][2];
        var profile = category switch
        {
            "Public" => "öffentliches Profil",
            "Private" => "privates Profil",
            "DomainAuthenticated" => "Domänenprofil",
            _ => category
        };

        // Wi-Fi authentication line, e.g. "Authentication : WPA2-Personal"
        var auth = lines.Where(l => l.Contains(':') && l.Split(':')[0].Contains("uthent", StringComparison.OrdinalIgnoreCase))
                        .Select(l => l[(l.IndexOf(':') + 1)..].Trim())
                        .FirstOrDefault();

        // auth holds the text after the first colon of the first line whose part before that colon
        // contains "uthent". For example, "Authentication : WPA2-Personal" yields "WPA2-Personal".
        // No such line is read as wired or no Wi-Fi and reported as Ok.
        if (string.IsNullOrEmpty(auth))
            return new StatusItem("Netzwerk", Health.Ok, $"Kabelgebunden oder kein WLAN aktiv ({profile}).");

        var a = auth.ToUpperInvariant();
        // Order matters because the strong methods are tested first. "WPA2-Personal" is Ok, "WEP"
        // or "Open" is a Problem, and anything else, such as "WPA-Personal", falls through to
        // Warning.
        if (a.Contains("WPA3") || a.Contains("WPA2"))
            return new StatusItem("Netzwerk", Health.Ok, $"WLAN mit {auth} ({profile}).");
        if (a.Contains("WEP") || a.Contains("OPEN") || a.Contains("OFFEN"))
            return new StatusItem("Netzwerk", Health.Problem, $"WLAN ist unsicher: {auth} ({profile}).", "Mit einem WPA2- oder WPA3-Netz verbinden oder ein VPN nutzen.");
        return new StatusItem("Netzwerk", Health.Warning, $"WLAN mit veraltetem Verfahren: {auth} ({profile}).", "Router auf WPA2 oder WPA3 umstellen.");
    }

    private static async Task<StatusItem> Updates(CancellationToken ct)
    {
        var (ok, raw) = await PowerShell("$a = (Get-HotFix | Where-Object InstalledOn | Sort-Object InstalledOn -Descending | Select-Object -First 1).InstalledOn; $b = (Get-WinEvent -FilterHashtable @{LogName='System';ProviderName='Microsoft-Windows-WindowsUpdateClient';Id=19} -MaxEvents 1 -ErrorAction SilentlyContinue).TimeCreated; @($a,$b) | Where-Object { $_ } | Sort-Object -Descending | Select-Object -First 1 | ForEach-Object { $_.ToString('yyyy-MM-dd') }", ct);
        // The script prints the newer of the last hotfix install date and the last update-client
        // event as yyyy-MM-dd. DateTime.TryParse uses the current culture, and empty output fails
        // to parse and gives Unknown.
        if (!ok || !DateTime.TryParse(raw.Trim(), out var last))
            return new StatusItem("Updates", Health.Unknown, "Letztes Update nicht ermittelbar.", "Windows Update öffnen und prüfen.");

        // For example, an update 60 days ago gives 60 > 45 and a Warning with "(60 Tage her)".
        // Exactly 45 days is still Ok, and a date after today gives a negative age, which is also
        // Ok.
        var age = (DateTime.Today - last).TotalDays;
        return age <= 45
            ? new StatusItem("Updates", Health.Ok, $"Letztes Update vom {last:dd.MM.yyyy}.")
            : new StatusItem("Updates", Health.Warning, $"Letztes Update vom {last:dd.MM.yyyy} ({(int)age} Tage her).", "Windows Update ausführen.");
    }

    /// <summary>
    /// Runs powershell.exe without a profile and non-interactively, and returns whether the exit
    /// code was 0 together with the captured stdout. Any exception, including a failed start,
    /// cancellation or the timeout, ends in the catch and yields (false, "").
    /// </summary>
    private static async Task<(bool Ok, string Out)> PowerShell(string script, CancellationToken ct)
    {
        try
        {
            var psi = new ProcessStartInfo("powershell.exe")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            psi.ArgumentList.Add("-NoProfile");
            psi.ArgumentList.Add("-NonInteractive");
            psi.ArgumentList.Add("-Command");
            // ArgumentList passes the whole script as a single argument, so its quotes and spaces
            // need no manual escaping.
            psi.ArgumentList.Add(script);
            using var p = Process.Start(psi)!;

            // Read both streams to EOF while the process runs – otherwise a large
            // output (or a PowerShell warning) fills the redirection buffer, the
            // process blocks on write, and WaitForExit never returns.
            var stdout = p.StandardOutput.ReadToEndAsync(ct);
            // stderr is drained only to keep the process from blocking; its content is discarded.
            _ = p.StandardError.ReadToEndAsync(ct);

            // The linked source ends the wait on caller cancellation or after 30 seconds. Either
            // way WaitForExitAsync throws OperationCanceledException, which the catch turns into
            // (false, "").
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            await p.WaitForExitAsync(timeout.Token);
            // ExitCode can only be read after the process has exited, which the wait above
            // ensures.
            var ok = p.ExitCode == 0;
            // The stream reads end when the process exits, so this returns promptly –
            // and includes everything written up to the exit.
            var output = await stdout;
            return (ok, output);
        }
        catch
        {
            return (false, "");
        }
    }
}
