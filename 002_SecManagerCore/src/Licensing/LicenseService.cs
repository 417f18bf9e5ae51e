using SecManager.Core.Suite;

namespace SecManager.Core.Licensing;

/// <summary>The paid level a license names.</summary>
public enum Tier
{
    /// <summary>
    /// Order matters: IsPro compares with &gt;=, so Standalone and Business rank at or above Pro.
    /// </summary>
    Free,
    Pro,
    Standalone,
    Business,
}

/// <summary>
/// One edition, reachable as a property: «if (license.Edition >= Edition.Pro)» reads
/// as what it means.
/// </summary>
public enum Edition
{
    Free, Pro, Business,
    // The desktop views' names for the same editions.
    Standard = Pro, Professional = Pro, Premium = Business, Enterprise = Business,
}

/// <summary>The outcome of <see cref="LicenseService.Activate"/>; true when the licence was taken.</summary>
public readonly record struct Activation(bool Ok, string Err)
{
    public static implicit operator bool(Activation a) => a.Ok;
}

/// <summary>
/// The one license file on a machine and the edition it gives. Every component asks
/// here; none of them reads the file itself.
/// </summary>
public sealed class LicenseService
{
    private readonly string _path;
    private readonly string _pub;
    private readonly Func<string> _deviceId;

    public NemesisLicenseState State { get; private set; } = NemesisLicenseState.Free();
    public string? Token { get; private set; }

    /// <param name="path">Where the license sits.</param>
    /// <param name="publicKey">Override the built-in key (tests sign with their own pair).</param>
    /// <param name="deviceId">Override this machine's id.</param>
    public LicenseService(string path, string? publicKey = null, Func<string>? deviceId = null)
    {
        _path = path;
        // This can be PEM text or bare base64 SubjectPublicKeyInfo; Verify tells them apart by the
        // BEGIN marker.
        _pub = publicKey ?? "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEJv/0BEE9/LUj2Gd957ZwmOfcpa2NhmJQuZFfhpAQte/2YwkzPBjcIwuV/SRwVwaBzJYYFGL8cadhjIazzzX/xg==";
        _deviceId = deviceId ?? DeviceId.Current;
        // Load runs here, so State is settled before any caller reads it.
        Load();
    }

    /// <summary>Fires on a successful Activate or Remove, so open dialogs can redraw.</summary>
    public event Action? Changed;

    /// <summary>
    /// Standalone and Pro both give Edition.Pro; only Business gives more.
    /// </summary>
    public Edition Edition => State.Valid
        ? (State.Tier == Tier.Business ? Edition.Business : Edition.Pro)
        : Edition.Free;

    public bool IsPro => Edition >= Edition.Pro;
    public bool IsBusiness => Edition == Edition.Business;
    /// <summary>The views' gate for the paid parts: any paid licence, as the suite licence grants.</summary>
    public bool IsPremium => IsPro;
    /// <summary>The stored licence, as the licence view shows it (masked).</summary>
    public string Code => Token ?? "";
    public string Customer => State.Customer;
    public string Expires => State.Expires;
    public string LastError => State.Error;
    public string DeviceIdentifier => _deviceId();

    private void Load()
    {
        // Reset first, so a vanished file or one that fails verification leaves Free rather than
        // the previous state.
        State = NemesisLicenseState.Free();
        Token = null;
        try
        {
            if (File.Exists(_path))
            {
                var tok = File.ReadAllText(_path).Trim();
                var s = NemesisLicenseToken.Verify(tok, _pub, now: null, myHostId: _deviceId());
                State = s;
                if (s.Valid) Token = tok; //never surface an invalid one
            }
        }
        catch (IOException) { }
        //a suite license on this install opens the paid parts without a local file
        if (!State.Valid && SuiteLicense.GrantsPremium())
            State = new NemesisLicenseState(true, Tier.Pro, new Seats(1, 1, 0, 0),
                "TALVITIX Suite", "suite", "", "");
    }

    /// <summary>
    /// Verify and store.
    /// Returns (false, error) without touching the file on any problem.
    /// </summary>
    public Activation Activate(string token)
    {
        var st = NemesisLicenseToken.Verify(token, _pub, now: null, myHostId: _deviceId());
        if (!st.Valid) return new(false, st.Error);
        // Stored without whitespace, so a token pasted over several lines reads back exactly as it
        // verified.
        var clean = new string((token ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, clean);
        }
        catch (IOException) { return new(false, "Die Lizenz konnte nicht gespeichert werden."); }
        // State changes only after the write has succeeded, so memory and file never disagree.
        State = st; Token = clean;
        Changed?.Invoke();
        return new(true, "");
    }

    public void Remove()
    {
        // Delete raises nothing for a missing file; only I/O trouble is swallowed.
        try { File.Delete(_path); } catch (IOException) { }
        Load();                 // the suite license (if held) grants without a local file
        Changed?.Invoke();
    }
}

/// <summary>What a license entitles, per kind of device.</summary>
public sealed record Seats(int Client, int Mobile, int Server, int Gate)
{
    /// <summary>
    /// int.MaxValue, so a plain "count &lt;= seats" test never blocks.
    /// </summary>
    public const int Unlimited = int.MaxValue;

    public static readonly Seats None = new(0, 0, 0, 0);
    public static readonly Seats All = new(Unlimited, Unlimited, Unlimited, Unlimited);
}
