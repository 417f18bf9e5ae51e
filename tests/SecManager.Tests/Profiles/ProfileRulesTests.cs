/*
 * Exercises ProfileService and the classes around it through profile envelopes built as plain
 * text, so each test controls the exact payload bytes and can alter a finished file with Replace.
 * Load reads a file into a parsed profile with a signature status, warnings, raw payload and hash.
 * Diff compares that profile with the current AppSettings and CompliancePolicy, and Apply writes
 * it to them and returns a count. ProfileSync runs the same steps from a file path and reports
 * through LastMessage and an EventLog. The key pair is a static field shared by all tests, while
 * each test gets its own TempDir, released in Dispose.
 */
using System.Text.Json;
using SecManager.Core;
using SecManager.Core.Compliance;
using SecManager.Core.Events;
using SecManager.Core.Policy;
using SecManager.Core.Presentation;

namespace SecManager.Tests.Profiles;

/// <summary>The rules the profile jobs rest on: signature states, the signed text, value checks,
/// diff, sync refusals and the presentation pre-check. (Console collection: one test sets an
/// environment variable.)</summary>
[Collection("Console")]
public sealed class ProfileRulesTests : IDisposable
{
    /// <summary>
    /// Created once for the whole class. The private half signs envelopes, and the public half is
    /// what the trusted-key lists name.
    /// </summary>
    private static readonly (string Priv, string Pub) Key = ProfileSigner.GenerateKeyPair();
    /// <summary>
    /// Scratch folder for one test. The indexer only yields a path under it and creates nothing,
    /// which is why the tests can use those paths as missing files. Write creates a file and
    /// returns its path.
    /// </summary>
    private readonly TempDir _t = new();
    private readonly ProfileService _svc = new();
    public void Dispose() => _t.Dispose();

    /// <summary>A profile file around the given payload text, signed over exactly that text.</summary>
    private static string Envelope(string payload, string? priv = null)
    {
        // With $$ only doubled braces interpolate, so the JSON braces stay literal. The payload
        // text is spliced in verbatim and must itself be a JSON value.
        if (priv is null) return $$"""{"format":"secprofile/1","payload":{{payload}}}""";
        var pub = ProfileSigner.PublicKeyFromPrivate(priv);
        // Sign receives the very string that is spliced into the file, so only a verifier that
        // checks these exact bytes accepts the result. The key id and public key both come from
        // the key derived from priv.
        return $$$"""{"format":"secprofile/1","payload":{{{payload}}},"signature":{"alg":"ES256","keyId":"{{{ProfileSigner.KeyId(pub)}}}","value":"{{{ProfileSigner.Sign(payload, priv)}}}","publicKey":"{{{pub}}}"}}""";
    }

    /// <summary>
    /// The caller passes only the inner settings entries, without braces, and gets back a payload
    /// with a meta name and a settings object around them.
    /// </summary>
    private static string Settings(string settings) => $$"""{ "meta": {"name":"P"},  "settings": {{{settings}}} }""";

    [Fact]
    public void Load_TellsTheSignatureStatesApart()
    {
        var trusted = new[] { new TrustedKey { Name = "IT", PublicKey = Key.Pub } };
        var signed = _svc.Export(new AppSettings(), new CompliancePolicy(), new ExportOptions("P", "", ""), Key.Priv);
        // Loads against the one-key trusted list above and keeps only the signature status.
        SignatureStatus Status(string text) => _svc.Load(text, trusted).Status;

        Assert.Equal(SignatureStatus.ValidTrusted, Status(signed));
        // The same correctly signed file with an empty trusted list still verifies, but its key is
        // not known.
        Assert.Equal(SignatureStatus.ValidUnknownKey, _svc.Load(signed, []).Status);
        Assert.Equal(SignatureStatus.ValidUnknownKey, Status(_svc.Export(new AppSettings(), new CompliancePolicy(), new ExportOptions("P", "", ""), ProfileSigner.GenerateKeyPair().privatePem)));
        Assert.Equal(SignatureStatus.Unsigned, Status(_svc.Export(new AppSettings(), new CompliancePolicy(), new ExportOptions("P", "", ""))));
        // Replacing the envelope's closing "}}" appends a signature member that is a plain string.
        // That counts as Unsigned, whereas an empty signature object below counts as Invalid.
        Assert.Equal(SignatureStatus.Unsigned, Status(Envelope("{}").Replace("}}", "},\"signature\":\"x\"}")));
        // One byte changed in the payload, a wrong algorithm, a signature that does not read as one.
        Assert.Equal(SignatureStatus.Invalid, Status(signed.Replace("\"monitorEnabled\":false", "\"monitorEnabled\":true ")));
        Assert.Equal(SignatureStatus.Invalid, Status(signed.Replace("\"alg\":\"ES256\"", "\"alg\":\"RS256\"")));
        // The algorithm counts as Invalid both when it names another scheme and when it is not a
        // string at all.
        Assert.Equal(SignatureStatus.Invalid, Status(signed.Replace("\"alg\":\"ES256\"", "\"alg\":5")));
        Assert.Equal(SignatureStatus.Invalid, Status(Envelope("{}").Replace("}}", "},\"signature\":{}}")));
    }

    [Fact]
    public void Load_VerifiesTheSignedTextByteExact_NotAReserialization()
    {
        // The spacing around the colon and the embedded newline mean that any reserialized form of
        // this JSON would hash to different bytes than the signed text.
        var payload = Settings("\"monitorEnabled\" : true,\n \"watchFolders\": [\"/srv\"]");
        var loaded = _svc.Load(Envelope(payload, Key.Priv), [new TrustedKey { PublicKey = Key.Pub }]);

        Assert.Equal(SignatureStatus.ValidTrusted, loaded.Status);
        // RawPayload must be the exact substring that was signed.
        Assert.Equal(payload, loaded.RawPayload);
        // Sha256 is expected as lowercase hex of the UTF-8 bytes of that same raw text.
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(payload))).ToLowerInvariant(), loaded.Sha256);
    }

    /// <summary>
    /// The cases are: not JSON, an array root, a non-string format, an unknown format version, a
    /// missing payload, a non-object payload, null meta, null settings, a non-numeric version and
    /// null disabledChecks. Each must surface as ProfileException and not as a JSON or
    /// null-reference exception.
    /// </summary>
    [Theory]
    [InlineData("kein json")]
    [InlineData("""["secprofile/1"]""")]
    [InlineData("""{"format":1,"payload":{}}""")]
    [InlineData("""{"format":"secprofile/2","payload":{}}""")]
    [InlineData("""{"format":"secprofile/1"}""")]
    [InlineData("""{"format":"secprofile/1","payload":[]}""")]
    [InlineData("""{"format":"secprofile/1","payload":{"meta":null}}""")]
    [InlineData("""{"format":"secprofile/1","payload":{"settings":null}}""")]
    [InlineData("""{"format":"secprofile/1","payload":{"meta":{"version":"eins"}}}""")]
    [InlineData("""{"format":"secprofile/1","payload":{"compliance":{"disabledChecks":null}}}""")]
    public void Load_RefusesMalformedFiles_WithProfileException(string text)
        => Assert.Throws<ProfileException>(() => _svc.Load(text, []));

    [Fact]
    public void Load_RefusesOversizeFile_AndWarnsOfUnknownSettings()
    {
        // A single value of 1,048,576 characters makes the wrapped file just over a mebibyte,
        // which Load refuses.
        Assert.Throws<ProfileException>(() => _svc.Load(Envelope(Settings($"\"x\":\"{new string('a', 1_048_576)}\"")), []));
        var s = new AppSettings();
        // An unknown key does not fail the load. It produces exactly one warning, and the known
        // key beside it is kept.
        var p = _svc.Load(Envelope(Settings("\"adminPassword\":\"x\",\"usbAutoScan\":true")), []);
        Assert.Equal(["Unbekannte Einstellung „adminPassword“ wird ignoriert."], p.Warnings);
        var policy = new CompliancePolicy();
        // Apply returns 1 because only usbAutoScan is recognised; the ignored key adds nothing.
        Assert.Equal(1, _svc.Apply(p, s, ref policy));
        Assert.True(s.UsbAutoScan);
    }

    [Theory]
    [InlineData("\"integrityIntervalMinutes\":4", "Intervall muss zwischen 5 und 1440 liegen.")]
    [InlineData("\"integrityIntervalMinutes\":1441", "Intervall muss zwischen 5 und 1440 liegen.")]
    [InlineData("\"siem.port\":30.5", "Port muss zwischen 1 und 65535 liegen.")]
    [InlineData("\"monitorEnabled\":\"true\"", "Dauerhafte Überwachung muss „true“ oder „false“ sein.")]
    [InlineData("\"watchFolders\":[\"daten/privat\"]", "Überwachte Ordner müssen vollständige Pfade sein (höchstens 20).")]
    [InlineData("\"watchFolders\":[null]", "Überwachte Ordner müssen vollständige Pfade sein (höchstens 20).")]
    [InlineData("\"siem.host\":\"siem host\"", "Host ist ungültig.")]
    [InlineData("\"siem.url\":\"ftp://siem.local/in\"", "URL muss leer oder eine http(s)-Adresse sein.")]
    [InlineData("\"siem.minLevel\":\"info\"", "Mindeststufe muss einer von Info, Warning, Critical sein.")]
    [InlineData("\"ai.ollamaUrl\":\"http://10.1.2.3:11434\"", "Ollama-Adresse muss auf diesen Rechner zeigen.")]
    [InlineData("\"ai.minConfidence\":0.4", "Mindest-Konfidenz muss zwischen 0,5 und 1,0 liegen.")]
    // Each value alone is in range; together with the current settings the AI validator refuses them.
    [InlineData("\"ai.enabled\":true", "KI ist aktiv, aber kein Anbieter gewählt.")]
    public void Diff_And_Apply_RefuseValuesOutOfRange_ChangingNothing(string setting, string error)
    {
        // Each payload pairs a valid usbAutoScan and a compliance value of 9 with the one bad
        // setting. The assertions below can then show that none of them was written.
        var s = new AppSettings();
        var policy = new CompliancePolicy();
        var p = _svc.Load(Envelope($$$"""{"settings":{"usbAutoScan":true,{{{setting}}}},"compliance":{"maxLocalAdmins":9}}"""), []);

        var ex = Assert.Throws<ProfileException>(() => _svc.Apply(p, s, ref policy));

        // Errors are listed in the message, one per line, each starting with a bullet.
        Assert.Contains("• " + error, ex.Message);
        // UsbAutoScan is still false, MaxLocalAdmins is still at its default of 2 and no
        // AppliedProfile is recorded, so a refused Apply leaves settings and policy untouched.
        Assert.Equal((false, 2, null), (s.UsbAutoScan, policy.MaxLocalAdmins, s.AppliedProfile));
    }

    [Fact]
    public void Diff_ListsOnlyRealChanges_AndMarksWeakening()
    {
        var s = new AppSettings { WatchFolders = ["/srv"], IntegrityIntervalMinutes = 1440 };
        var policy = new CompliancePolicy { DisabledChecks = ["a", "b"] };
        // The profile below writes its folder as %SECTEST_PROFILE_ROOT%, and Diff must expand it
        // to /srv before comparing. The variable is process-wide, so the test runs in the Console
        // collection.
        Environment.SetEnvironmentVariable("SECTEST_PROFILE_ROOT", "/srv");
        var same = _svc.Load(Envelope(Settings("""
            "monitorEnabled":false,"integrityIntervalMinutes":1440,"ai.minConfidence":0.8,"watchFolders":["%SECTEST_PROFILE_ROOT%"],"siem.mode":"Syslog (UDP)"
            """).Replace("}  }", "}, \"compliance\":{\"disabledChecks\":[\"b\",\"a\"]} }")), []);
        // Every value in this profile already equals the current state, including defaults such as
        // monitorEnabled false and siem.mode, so Diff yields no entries.
        Assert.Empty(_svc.Diff(same, s, policy));

        var p = _svc.Load(Envelope("""{"settings":{"ransomwareWatch":false,"usbAutoScan":true,"siem.enabled":true},"compliance":{"disabledChecks":["a","b","c"]}}"""), []);
        // Diff lists changes in this order. Switching ransomwareWatch off is marked weakening,
        // enabling siem.enabled is marked sensitive, and adding disabled check "c" weakens
        // compliance. The compliance entry shows no current or new value, so the selector appends
        // a bare space there, which gives the double space in "compliance  weakening".
        Assert.Equal(["usbAutoScan aus→an", "ransomwareWatch an→aus weakening", "siem.enabled aus→an sensitive", "compliance  weakening"],
            _svc.Diff(p, s, policy).Select(c => c.Key + (c.Key == "compliance" ? " " : $" {c.Current}→{c.New}")
                + (c.Sensitive ? " sensitive" : "") + (c.Weakening ? " weakening" : "")));
    }

    [Fact]
    public void Backup_KeepsTheTenNewest()
    {
        var dir = _t["sicherungen"];
        for (int i = 0; i < 12; i++)
        {
            // Names sort in the same order as i: i=0 gives sicherung-20200100-000000 and i=11
            // gives sicherung-20200101-000001. Each file is also dated one day later than the one
            // before.
            var f = _t.Write($"sicherungen/sicherung-2020010{i / 10}-00000{i % 10}.secprofile", "{}");
            File.SetLastWriteTime(f, new DateTime(2020, 1, 1).AddDays(i));
        }
        // A folder that does not exist yields null rather than an exception.
        Assert.Null(ProfileService.LatestBackup(_t["fehlt"]));

        // Twelve old files plus the new backup make 13. Pruning to ten removes the three oldest, i
        // = 0 to 2, which the assertions below name.
        var made = _svc.Backup(new AppSettings(), new CompliancePolicy(), dir, "Test");

        Assert.Equal(made, ProfileService.LatestBackup(dir));
        var left = Directory.GetFiles(dir).Select(Path.GetFileName).Order().ToList();
        Assert.Equal(10, left.Count);
        Assert.DoesNotContain("sicherung-20200100-000000.secprofile", left);
        Assert.DoesNotContain("sicherung-20200100-000001.secprofile", left);
        Assert.DoesNotContain("sicherung-20200100-000002.secprofile", left);
    }

    [Fact]
    public void Sync_RefusesInvalidMissingAndMalformedFiles_WithoutThrowing_AndLogsEachProblemOnce()
    {
        var s = new AppSettings { ProfileSyncPath = _t["zentral.secprofile"] };
        var policy = new CompliancePolicy();
        var log = new EventLog(_t["events.jsonl"]);
        bool premium = true;
        // The delegates let the sync read and replace the policy, run a no-op callback and ask for
        // the licence on every call. The premium flag is therefore read fresh on each SyncOnce.
        using var sync = new ProfileSync(s, _svc, log, () => policy, p => policy = p, () => { }, () => premium);

        Assert.False(sync.SyncOnce());
        // The second failure for the same missing file adds nothing to the log, which stays at a
        // single entry.
        Assert.False(sync.SyncOnce());
        Assert.Equal("Zentrale Richtlinie nicht erreichbar.", sync.LastMessage);
        Assert.Single(log.Recent());

        // A changed signature is refused even when signed profiles are not required.
        var signed = Envelope(Settings("\"usbAutoScan\":true"), Key.Priv);
        // The file keeps its valid-looking signature but the payload now differs from the signed
        // text.
        File.WriteAllText(s.ProfileSyncPath, signed.Replace("\"usbAutoScan\":true", "\"usbAutoScan\":false"));
        Assert.False(sync.SyncOnce());
        Assert.Contains("Signatur ungültig", sync.LastMessage);

        // The four bad files are a non-string format, an array as the signature algorithm, a null
        // meta and an out-of-range port. All of them are reported through LastMessage without an
        // exception escaping SyncOnce.
        foreach (var bad in new[] { """{"format":1}""", Envelope("{}").Replace("}}", "},\"signature\":{\"alg\":[]}}"), """{"format":"secprofile/1","payload":{"meta":null}}""", Envelope(Settings("\"siem.port\":0")) })
        {
            File.WriteAllText(s.ProfileSyncPath, bad);
            Assert.False(sync.SyncOnce());
            Assert.StartsWith("Zentrale Richtlinie nicht angewendet: ", sync.LastMessage);
        }

        // Unsigned is applied when not required; without the licence nothing happens.
        File.WriteAllText(s.ProfileSyncPath, Envelope(Settings("\"usbAutoScan\":true")));
        premium = false;
        // Without the licence the sync does nothing, so the check that follows still finds
        // UsbAutoScan false.
        Assert.False(sync.SyncOnce());
        premium = true;
        Assert.False(s.UsbAutoScan);
        s.RequireSignedProfiles = true;
        // When signed profiles are required, this unsigned file is refused.
        Assert.False(sync.SyncOnce());
        s.RequireSignedProfiles = false;
        Assert.True(sync.SyncOnce());
        Assert.True(s.UsbAutoScan);
        // After an unsigned apply the recorded profile carries the signature text "nicht
        // signiert".
        Assert.Equal("nicht signiert", s.AppliedProfile!.Signature);
    }

    [Fact]
    public void Presentation_PreCheckScansOnlyExistingFiles_AndCanBeOff()
    {
        // A semicolon-separated file with a name and a mail address, which the pre-check must flag
        // as sensitive.
        var doc = _t.Write("kunden.csv", "Name;Mail\nMax;max@example.com\n");
        var profile = new PresentationProfile { MinimizeOtherWindows = false, Items = [doc, _t["fehlt.txt"]] };
        var pres = new PresentationService();

        var r = pres.Start(profile);
        pres.End();
        // The second item does not exist and is passed over silently, so the single finding
        // belongs to the CSV.
        Assert.Equal(doc, Assert.Single(r.SensitiveFindings).File);
        // With MinimizeOtherWindows false, the desktop is reported as not minimized.
        Assert.False(r.DesktopMinimized);

        // With the pre-check off, even the same sensitive file yields no findings.
        profile.CheckDocumentsForSensitiveContent = false;
        Assert.Empty(pres.Start(profile).SensitiveFindings);
        pres.End();
    }
}
