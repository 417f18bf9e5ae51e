using SecManager.Core;
using SecManager.Core.Compliance;
using SecManager.Core.Events;
using SecManager.Core.Policy;
using SecManager.Core.Presentation;
using SecManager.Core.Privacy;

namespace SecManager.Tests.Profiles;

/// <summary>Each job from its start: settings profiles, profile sync, presentation mode.</summary>
public sealed class ProfileJobTests : IDisposable
{
    private readonly TempDir _t = new();
    private readonly ProfileService _svc = new();
    public void Dispose() => _t.Dispose();

    [Fact]
    public void Profile_ExportLoadDiffBackupApply()
    {
        var (priv, pub) = ProfileSigner.GenerateKeyPair();
        var s = AppSettings.Load(_t["settings.json"]);
        var policy = new CompliancePolicy();
        s.IntegrityIntervalMinutes = 30;
        s.WatchFolders = ["/srv/daten"];
        // before and after bracket the export call, so the Created time read back from the file
        // must fall between them.
        var before = DateTime.Now;
        var file = _t.Write("firma" + ProfileService.FileExtension,
            _svc.Export(s, policy, new ExportOptions("Firma", "Standard", "IT"), priv));
        var after = DateTime.Now;
        // The pause moves every later clock reading past after, so a Created stamped at load time
        // would fail the range check below.
        Thread.Sleep(20);
        // These three changes after export become the three diff lines. The trusted key added next
        // is not part of the profile and must survive Apply and Save.
        s.IntegrityIntervalMinutes = 60;
        s.RansomwareWatch = false;
        policy.MaxLocalAdmins = 5;
        s.TrustedKeys.Add(new TrustedKey { Name = "IT", PublicKey = pub });

        var loaded = _svc.Load(File.ReadAllText(file), s.TrustedKeys);

        Assert.Equal((SignatureStatus.ValidTrusted, "IT"), (loaded.Status, loaded.SignerName));
        // The creation time is the export's, read back from the file.
        Assert.InRange(loaded.Payload.Meta.Created, before, after);
        // Compliance values are comma-separated; only the second part, the admin limit, is
        // compared. The profile carries 2 because the policy was still new at export.
        Assert.Equal(["integrityIntervalMinutes: 60 → 30", "ransomwareWatch: aus → an", "compliance: Admins ≤ 5 → Admins ≤ 2"],
            _svc.Diff(loaded, s, policy).Select(c => c.Key == "compliance"
                ? $"{c.Key}: {c.Current.Split(", ")[1]} → {c.New.Split(", ")[1]}" : $"{c.Key}: {c.Current} → {c.New}"));

        var backups = _t["backups"];
        // The backup is taken before Apply, so it holds 60, off and 5.
        var backup = _svc.Backup(s, policy, backups, "Firma");
        Assert.Equal(backup, ProfileService.LatestBackup(backups));
        // Apply returns the number of changed settings, the same three the diff lists.
        Assert.Equal(3, _svc.Apply(loaded, s, ref policy));

        Assert.Equal((30, true, 2), (s.IntegrityIntervalMinutes, s.RansomwareWatch, policy.MaxLocalAdmins));
        Assert.Equal(("Firma", "signiert, vertrauenswürdig (IT)", loaded.Sha256),
            (s.AppliedProfile!.Name, s.AppliedProfile.Signature, s.AppliedProfile.Sha256));
        s.Save();
        Assert.Equal(loaded.Sha256, AppSettings.Load(_t["settings.json"]).AppliedProfile!.Sha256);
        Assert.Equal(pub, AppSettings.Load(_t["settings.json"]).TrustedKeys.Single().PublicKey);

        // The backup holds what was replaced and puts it back.
        var old = _svc.Load(File.ReadAllText(backup), s.TrustedKeys);
        // The backup was written without a key, hence unsigned.
        Assert.Equal(SignatureStatus.Unsigned, old.Status);
        _svc.Apply(old, s, ref policy);
        Assert.Equal((60, false, 5), (s.IntegrityIntervalMinutes, s.RansomwareWatch, policy.MaxLocalAdmins));
    }

    [Fact]
    public void Sync_AppliesTrustedCentralProfileOnly_AndRepairsDrift()
    {
        var (priv, pub) = ProfileSigner.GenerateKeyPair();
        var s = AppSettings.Load(_t["settings.json"]);
        var policy = new CompliancePolicy();
        s.IntegrityIntervalMinutes = 15;
        // The central file is exported and signed while the interval is 15. The local value then
        // drifts to 90.
        s.ProfileSyncPath = _t.Write("zentral.secprofile", _svc.Export(s, policy, new ExportOptions("Zentral", "", "IT"), priv));
        s.RequireSignedProfiles = true;
        s.IntegrityIntervalMinutes = 90;
        var log = new EventLog(_t["events.jsonl"]);
        int applied = 0;
        using var sync = new ProfileSync(s, _svc, log, () => policy, p => policy = p, () => applied++, () => true);

        // Signed profiles are required and the signer is not yet trusted, so the profile is
        // refused and nothing changes.
        Assert.False(sync.SyncOnce());
        Assert.Equal(90, s.IntegrityIntervalMinutes);
        Assert.Contains("nicht von einem vertrauenswürdigen Aussteller", sync.LastMessage);

        s.TrustedKeys.Add(new TrustedKey { Name = "IT", PublicKey = pub });
        // Once the key is trusted the profile applies, the callback runs once and settings.json is
        // rewritten.
        Assert.True(sync.SyncOnce());
        Assert.Equal((15, 1), (s.IntegrityIntervalMinutes, applied));
        Assert.Contains("\"IntegrityIntervalMinutes\": 15", File.ReadAllText(_t["settings.json"]));
        // A run that finds nothing to change returns false.
        Assert.False(sync.SyncOnce());
        Assert.Equal("Richtlinie „Zentral“ ist aktuell.", sync.LastMessage);

        // Local drift is repaired on the next run and logged as a warning that counts one setting.
        s.IntegrityIntervalMinutes = 240;
        Assert.True(sync.SyncOnce());
        Assert.Equal(15, s.IntegrityIntervalMinutes);
        var last = log.Recent(1).Single();
        Assert.Equal((EventLevel.Warning, "Abweichung von der Richtlinie „Zentral“ korrigiert (1 Einstellung(en))."), (last.Level, last.Message));
    }

    [Fact]
    public void Presentation_ChecksItemsForPersonalData_OpensThemAndEnds()
    {
        // Executable items are started directly, without a desktop opener.
        string Item(string name, string text)
        {
            // The shebang and the exit code make the .py items runnable shell scripts. The
            // pre-check reads their text and the launch runs them.
            var path = _t.Write(name, "#!/bin/sh\n" + text + "\nexit 0\n");
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return path;
        }
        var store = new ProfileStore(_t["presentation/profiles.json"]);
        // MinimizeOtherWindows is off so the test leaves other windows alone. Only folien.py holds
        // an IBAN-shaped number.
        store.Save([new PresentationProfile { Name = "Meeting", MinimizeOtherWindows = false,
            Items = [Item("folien.py", "# Konto DE89 3704 0044 0532 0130 00"), Item("agenda.py", "# Tagesordnung")] }]);
        var pres = new PresentationService();

        var r = pres.Start(store.Load().Single());

        var hit = Assert.Single(r.SensitiveFindings);
        Assert.Equal((_t["folien.py"], FindingKind.Iban), (hit.File, hit.Kind));
        // Started keeps the order of Items.
        Assert.Equal([_t["folien.py"], _t["agenda.py"]], r.Started);
        Assert.Empty(r.Failed);
        Assert.True(pres.IsActive);
        pres.End();
        Assert.False(pres.IsActive);
    }
}
