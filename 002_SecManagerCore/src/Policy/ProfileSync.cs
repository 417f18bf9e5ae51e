using SecManager.Core.Compliance;
using SecManager.Core.Events;

namespace SecManager.Core.Policy;

/// <summary>Zentrale Richtlinie aus einer Datei übernehmen (Premium), etwa auf einem Netz­laufwerk / einer Netz­freigabe. Die Richtlinie wird regelmäßig geprüft – weicht die lokale Konfiguration von der Richtlinie ab, wird sie korrigiert. Ungültig signierte Richtlinien werden nicht angewendet.</summary>
public sealed class ProfileSync : IDisposable
{
  private readonly AppSettings _s;
  private readonly ProfileService _svc;
  private readonly EventLog _log;
  private readonly Func<CompliancePolicy> _getPolicy;
  private readonly Action<CompliancePolicy> _setPolicy;
  private readonly Action _applied;
  private readonly Func<bool> _isPremium;
  private System.Threading.Timer? _timer;
  private string? _lastProblemKey;   // gleiches Problem nicht jedes Mal neu protokollieren
  public DateTime? LastSync { get; private set; }
  public string? LastMessage { get; private set; }   // für den Status im Dashboard

  public ProfileSync(AppSettings s, ProfileService svc, EventLog log, Func<CompliancePolicy> getPolicy, Action<CompliancePolicy> setPolicy, Action applied, Func<bool> isPremium)
  { _s = s; _svc = svc; _log = log; _getPolicy = getPolicy; _setPolicy = setPolicy; _applied = applied; _isPremium = isPremium; }

  public void Start()
  {
    // Stopping first means repeated calls to Start leave at most one timer running.
    Stop();
    if (string.IsNullOrWhiteSpace(_s.ProfileSyncPath) || !_isPremium()) return;
    // The first check runs 30 s after start, then every ProfileSyncMinutes. The interval is never
    // shorter than 5 minutes, so a setting of 0 or 2 becomes 5.
    _timer = new System.Threading.Timer(_ => { SyncOnce(); }, null, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(Math.Max(5, _s.ProfileSyncMinutes)));
  }
  public void Stop() { _timer?.Dispose(); _timer = null; }

  public void Dispose() => Stop();

  /// <summary>Erfasst Probleme einmal (Protokoll) und merkt sie sich für den Status, damit man sie auch ohne Log-Eintrag sieht.</summary>
  private void Problem(string key, string message, string? detail = null)
  {
    LastMessage = message;
    // The status text is always refreshed, but the log gets a new entry only when the key changes.
    // The key includes the path, hash or message, so a different file or error is logged again.
    if (_lastProblemKey == key) return;          // dasselbe Problem nicht jedes Mal neu melden
    _lastProblemKey = key;
    _log.Write(EventLevel.Warning, "Richtlinie", message, detail);
  }

  /// <summary>Gibt true zurück, wenn etwas verändert wurde.</summary>
  public bool SyncOnce()
  {
    // Returns before touching LastMessage, so the dashboard keeps its previous text.
    var path = _s.ProfileSyncPath; if (string.IsNullOrWhiteSpace(path) || !_isPremium()) return false;
    try
    {
      if (!File.Exists(path)) { Problem("missing|" + path, "Zentrale Richtlinie nicht erreichbar.", path); return false; }
      var json = File.ReadAllText(path);
      var loaded = _svc.Load(json, _s.TrustedKeys);
      // Set as soon as the file is read and parsed, even if the policy is then rejected.
      LastSync = DateTime.Now;
      // Eine verfälschte Signatur heißt: nicht anwenden.
      if (loaded.Status == SignatureStatus.Invalid) { Problem("invalid|" + loaded.Sha256, "Zentrale Richtlinie nicht angewendet: Signatur ungültig (Datei verändert?).", path); return false; }
      // An invalid signature is always rejected. Untrusted or unsigned files are rejected only
      // when RequireSignedProfiles is set.
      if (_s.RequireSignedProfiles && loaded.Status != SignatureStatus.ValidTrusted) { Problem("untrusted|" + loaded.Sha256, "Zentrale Richtlinie nicht angewendet: nicht von einem vertrauenswürdigen Aussteller signiert.", path); return false; }

      var policy = _getPolicy();
      var diff = _svc.Diff(loaded, _s, policy);
      // Clearing the key means a problem that comes back later is logged again.
      _lastProblemKey = null;                    // es gibt kein Problem mehr
      if (diff.Count == 0)
      {
        LastMessage = $"Richtlinie „{loaded.Payload.Meta.Name}“ ist aktuell.";
        return false;
      }
      // Warnung, wenn die Richtlinie dieselbe ist wie beim letzten Anwenden, die Konfiguration aber nicht mehr stimmt – das darf nicht stumm korrigiert werden.
      bool deviation = _s.AppliedProfile?.Sha256 == loaded.Sha256;
      // Deviation is evaluated before this call, because Apply receives the settings object. The
      // updated policy is published, then the settings are saved, then listeners are notified.
      _svc.Apply(loaded, _s, ref policy);
      _setPolicy(policy);
      _s.Save();
      _applied();
      LastMessage = $"Richtlinie „{loaded.Payload.Meta.Name}“ angewendet ({diff.Count} Änderung(en)).";
      // The log detail lists at most the first six changed labels.
      _log.Write(deviation ? EventLevel.Warning : EventLevel.Info, "Richtlinie", deviation ? $"Abweichung von der Richtlinie „{loaded.Payload.Meta.Name}“ korrigiert ({diff.Count} Einstellung(en))." : $"Zentrale Richtlinie „{loaded.Payload.Meta.Name}“ angewendet ({diff.Count} Änderung(en)).", string.Join("; ", diff.Take(6).Select(c => c.Label)));
      return true;
    }
    catch (ProfileException pe) { Problem("error|" + pe.Message, "Zentrale Richtlinie nicht angewendet: " + pe.Message.Split('\n')[0], path); return false; }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Problem("io|" + ex.Message, "Zentrale Richtlinie nicht lesbar.", ex.Message); return false; }
  }
}
