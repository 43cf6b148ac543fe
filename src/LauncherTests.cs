/*
 * Runs the launcher's self-test and three diagnostic modes from one dispatcher, Run, which picks a
 * mode from args[0] and writes its result to the path in args[1]. The self-test builds throwaway
 * game folders, zip archives and update feeds under a fresh temp directory, drives the installer,
 * patcher, repairer, news, account, scaling, self-update and form classes against them, and
 * deletes that directory in a finally block. HTTP traffic goes through in-memory handlers
 * (FixtureHandler, RouteHandler) passed to Installer.Client, so only Probe reaches the real
 * download host. Every assertion goes through Check or Reject, which share the static count
 * written to the report. The fixtures build on one another, so the order of calls inside each test
 * matters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>Automated tests compiled into the launcher.</summary>
internal static class LauncherTests
{
    /// <summary>
    /// Running tally of assertions that got past Installer.Require. It is static and never reset,
    /// so it spans the whole run, including the checks inside Probe, and the self-test report
    /// writes it out as checks.
    /// </summary>
    private static int count;

    /// <summary>
    /// Every assertion comes through here. The condition and a "TEST FAILED: " label go to
    /// Installer.Require, and count rises only after Require has returned, so the tally holds only
    /// checks that did not stop the run.
    /// </summary>
    private static void Check(bool value, string name)
    {
        Installer.Require(value, "TEST FAILED: " + name);
        count++;
    }

    /// <summary>
    /// Asserts that action fails with an IOException or one of its subclasses, such as
    /// FileNotFoundException. If the action completes normally, a failed check named name is
    /// recorded. Any other exception type is not caught and escapes to the caller, so the
    /// locked-file cases below, which may surface as UnauthorizedAccessException, use their own
    /// try/catch instead.
    /// </summary>
    private static void Reject(Action action, string name)
    {
        bool rejected = false;
        try { action(); }
        catch (IOException) { rejected = true; }
        Check(rejected, name);
    }

    /// <summary>
    /// Turns a manifest into UTF-8 bytes with no byte-order mark, because GetBytes never emits one.
    /// Fixture hashes are taken over exactly these bytes, so a hash such as manifestHash only
    /// matches files written from this output unchanged.
    /// </summary>
    private static byte[] Serialize(InstallManifest manifest)
    {
        return Encoding.UTF8.GetBytes(Release.Json.Serialize(manifest));
    }

    /// <summary>
    /// Builds a zip fixture with one entry per dictionary key, named prefix + key, so entries sit
    /// under "Windows/" by default. Passing "" puts the payload at the top level, and a key like
    /// "../escaped.bin" becomes the entry "Windows/../escaped.bin". ZipFile.Open in Create mode
    /// makes a new archive, and each call here uses a fresh path.
    /// </summary>
    private static void FixtureZip(string path, Dictionary<string, byte[]> files, string prefix = "Windows/")
    {
        using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach (KeyValuePair<string, byte[]> file in files)
            {
                using (Stream stream = archive.CreateEntry(prefix + file.Key).Open())
                    stream.Write(file.Value, 0, file.Value.Length);
            }
        }
    }

    /// <summary>
    /// Exercises upgrading an existing install in existing-game: a manifest at an old build, a
    /// canonical UserGame.ini and a save file, followed by a series of feed-config rewrites and
    /// refusals. The steps are cumulative. The manifest build, the presence of the ini and the
    /// manifest's file list change in turn, and each block relies on what the previous one left on
    /// disk.
    /// </summary>
    private static void TestExistingInstallMigration(string root, byte[] body)
    {
        string game = Path.Combine(root, "existing-game");
        // Only the directories needed by the files below are created. The Saved folder holds user
        // data that every migration step must leave alone.
        Directory.CreateDirectory(Path.Combine(game, "PRO_C/Binaries/Win64"));
        Directory.CreateDirectory(Path.Combine(game, "PRO_C/Config"));
        Directory.CreateDirectory(Path.Combine(game, "PRO_C/Saved"));
        File.WriteAllBytes(Path.Combine(game, "PRO_C.exe"), body);
        File.WriteAllBytes(Path.Combine(game, "PRO_C/Binaries/Win64/PRO_C-Win64-Shipping.exe"), body);
        string save = Path.Combine(game, "PRO_C/Saved/keep.json");
        File.WriteAllText(save, "private test save");
        string ini = Path.Combine(game, "PRO_C/Config/UserGame.ini");
        // Canonical ini text. It has an unrelated [Other] section with its own ManifestUrl key, a
        // comment after the quoted feed URL, and a trailing [Last] section. The checks use it to
        // prove that only the ManifestUrl inside the update section is ever touched, and that
        // comments, other keys and CRLF line endings survive byte for byte.
        string original = "; preserve comment\r\n[Other]\r\nManifestUrl=custom-value\r\nFakeCredential=test-only\r\n\r\n[Chronicle.Update]\r\nManifestUrl=\"https://download.chronicle.example/updates/windows/stable/manifest.json\" ; keep this\r\nChannel=stable\r\nAllowUnpublishedFeed=False\r\n[Last]\r\nQuality=2\r\n";
        // The manifest records the ini with its UTF-8 byte count and hash, so for these old builds
        // the ini is a hashed, installed file. Its record sits at index 2, which is the one
        // RemoveAt(2) drops later.
        InstallManifest old = new InstallManifest
        {
            schema = 1, product_id = "LANSANOR-Chronicle-Windows", platform = "Win64",
            channel = "stable", version = "test",
            files = new List<FileRecord>
            {
                new FileRecord { path = "PRO_C.exe", bytes = body.Length, sha256 = Installer.HashBytes(body) },
                new FileRecord { path = "PRO_C/Binaries/Win64/PRO_C-Win64-Shipping.exe", bytes = body.Length, sha256 = Installer.HashBytes(body) },
                new FileRecord { path = "PRO_C/Config/UserGame.ini", bytes = Encoding.UTF8.GetByteCount(original), sha256 = Installer.HashBytes(Encoding.UTF8.GetBytes(original)) }
            }
        };
        // Each listed build is treated as retired. The manifest and ini are rewritten before every
        // round so one build's result cannot leak into the next. For every build the checks expect
        // the build number to be read back while IsInstalled stays false and launching is refused.
        foreach (long build in new long[] { 2026102302, 2026102303, 2026102304, 2026102503, 2026112001, 2026120901 })
        {
            old.build = build;
            byte[] baseline = Serialize(old);
            File.WriteAllBytes(Path.Combine(game, "install-manifest.json"), baseline);
            File.WriteAllText(ini, original, new UTF8Encoding(false));
            Check(!Installer.IsInstalled(game) && Installer.InstalledBuild(game) == build,
                "recognize retired install " + build);
            Action launchOld = () => Installer.VerifyLaunch(game);
            Reject(launchOld, "do not launch retired map");
            string destination = Installer.InstallDestination(game);
            // InstallDestination must return the existing folder itself, so the upgrade happens in
            // place, and that path must be no longer than 70 characters.
            Check(destination == game && destination.Length <= 70, "legacy installation upgrades in-place after deleting old files");
            Installer.ConfigureUpdateFeed(game);
            // The ini already carries the stable feed, so the expected text after
            // ConfigureUpdateFeed is the unchanged original. Running it a second time shows that
            // another pass changes nothing.
            string migrated = original;
            Check(File.ReadAllText(ini) == migrated, "always converge to canonical Limgrave stable feed and preserve other INI settings for " + build);
            Installer.ConfigureUpdateFeed(game);
            Check(File.ReadAllText(ini) == migrated, "feed migration is idempotent for " + build);
            // Migration must not rewrite install-manifest.json: its bytes, and so its hash, stay
            // equal to baseline.
            Check(File.ReadAllBytes(Path.Combine(game, "install-manifest.json")).SequenceEqual(baseline),
                "migration preserves baseline manifest SHA for " + build);
            Check(File.ReadAllBytes(Path.Combine(game, "PRO_C.exe")).SequenceEqual(body)
                && File.ReadAllText(save) == "private test save",
                "migration preserves executable and save for " + build);
        }
        // The encoding block below runs as build 2026102304, one of the retired builds from the
        // loop.
        old.build = 2026102304;
        File.WriteAllBytes(Path.Combine(game, "install-manifest.json"), Serialize(old));

        // Superseded per-build feed URLs of the form from-<build>. Each must be rewritten back to
        // the stable URL.
        string[] oldFeeds = new string[]
        {
            "https://download.chronicle.example/updates/windows/from-2026102302/manifest.json",
            "https://download.chronicle.example/updates/windows/from-2026102303/manifest.json",
            "https://download.chronicle.example/updates/windows/from-2026102503/manifest.json"
        };
        foreach (string feed in oldFeeds)
        {
            string variant = original.Replace(
                "https://download.chronicle.example/updates/windows/stable/manifest.json", feed);
            // Three encodings that write a byte-order mark: UTF-8, UTF-16 little-endian and UTF-16
            // big-endian, each set to throw on invalid bytes. The expected file is the encoding's
            // preamble followed by the canonical text in that same encoding. So the rewrite must
            // keep both the encoding and the mark; for the second entry that means FF FE followed
            // by UTF-16LE code units.
            Encoding[] encodings = new Encoding[]
            {
                new UTF8Encoding(true, true),
                new UnicodeEncoding(false, true, true),
                new UnicodeEncoding(true, true, true)
            };
            foreach (Encoding encoding in encodings)
            {
                File.WriteAllText(ini, variant, encoding);
                Installer.ConfigureUpdateFeed(game);
                byte[] expected = encoding.GetPreamble().Concat(encoding.GetBytes(original)).ToArray();
                Check(File.ReadAllBytes(ini).SequenceEqual(expected),
                    "updated build restores canonical feed preserving BOM and encoding " + encoding.WebName);
            }
        }
        // Unknown URL: leave untouched (rejected), never silently replaced.
        string custom = original.Replace(
            "https://download.chronicle.example/updates/windows/stable/manifest.json", "https://custom.example/manifest.json");
        // Written without a BOM. After the refusal the next check compares the file as text
        // against the custom string.
        File.WriteAllText(ini, custom, new UTF8Encoding(false));
        Reject(() => { Installer.ConfigureUpdateFeed(game); }, "refuse to overwrite custom feed");
        Check(File.ReadAllText(ini) == custom, "custom feed remains untouched after rejection");

        // With the ini gone, a build-2026102304 install is refused instead of getting a default
        // file. Build 2026120901 further down behaves the other way: there a missing ini is
        // created.
        File.Delete(ini);
        Reject(() => { Installer.ConfigureUpdateFeed(game); }, "older install still requires its bundled config");
        // Turns the fixture into a build-2026120901 manifest with a distribution field and without
        // the ini record, listing only the two executables. IsInstalled must still be false for
        // that file list.
        old.build = 2026120901;
        old.distribution = "limgrave";
        old.files.RemoveAt(2);
        File.WriteAllBytes(Path.Combine(game, "install-manifest.json"), Serialize(old));
        Check(!Installer.IsInstalled(game), "a bootstrap-only update must not be treated as the full installation");
        // Adding index.html under Content/MobileTerminal, both on disk and in the manifest, makes
        // the same manifest launchable. VerifyLaunch must then succeed, and ConfigureUpdateFeed
        // must create the missing ini with the stable feed.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(game, "PRO_C/Content/MobileTerminal/index.html")));
        File.WriteAllBytes(Path.Combine(game, "PRO_C/Content/MobileTerminal/index.html"), body);
        old.files.Add(new FileRecord { path = "PRO_C/Content/MobileTerminal/index.html", bytes = body.Length, sha256 = Installer.HashBytes(body) });
        File.WriteAllBytes(Path.Combine(game, "install-manifest.json"), Serialize(old));
        Installer.VerifyLaunch(game);
        Installer.ConfigureUpdateFeed(game);
        string created = File.ReadAllText(ini);
        Check(created.Contains("ManifestUrl=\"https://download.chronicle.example/updates/windows/stable/manifest.json\""),
            "fresh install uses the official stable feed");
        Installer.ConfigureUpdateFeed(game);
        Check(File.ReadAllText(ini) == created, "fresh install update configuration is idempotent");

        // UpdateFeedIni takes ini text and a build number and returns the rewritten text. Each of
        // these inputs must raise IOException: a second update section appended with LF endings
        // after CRLF text, a second ManifestUrl in the same section, no update section at all, and
        // the stable URL with a query string attached.
        Reject(() => { Installer.UpdateFeedIni(original + "[Chronicle.Update]\nManifestUrl=\"https://download.chronicle.example/updates/windows/stable/manifest.json\"\n", 2026102303); }, "reject duplicate update sections");
        Reject(() => { Installer.UpdateFeedIni(original.Replace("Channel=stable", "ManifestUrl=\"https://download.chronicle.example/updates/windows/stable/manifest.json\"\r\nChannel=stable"), 2026102303); }, "reject duplicate feed keys");
        Reject(() => { Installer.UpdateFeedIni("[Other]\nValue=1\n", 2026102303); }, "reject missing official update config");
        Reject(() => { Installer.UpdateFeedIni(original.Replace(
            "https://download.chronicle.example/updates/windows/stable/manifest.json",
            "https://download.chronicle.example/updates/windows/stable/manifest.json?redirect=https://other.example/"), 2026102303); }, "reject altered query or origin in feed");
        // Build 2026102301 sits just below the earliest retired build in the loop, so it falls
        // outside the supported migration range and must not count as installed.
        old.build = 2026102301;
        File.WriteAllBytes(Path.Combine(game, "install-manifest.json"), Serialize(old));
        Check(!Installer.IsInstalled(game), "reject unsupported old install below migration baseline");
    }

    /// <summary>
    /// Covers the patch and maintenance paths against an in-memory host, in this order: hotpatch
    /// feed parsing and its refusals, applying a patch with a forced commit failure and rollback,
    /// build-marker self-healing, delete_files handling, ranged repair of one damaged file, news
    /// parsing, a legacy clean replace, a two-hop patch chain and the account vault. The patch-game
    /// folder is patched early on and later damaged and repaired, so these steps depend on each
    /// other.
    /// </summary>
    private static void TestPatchRepairAndNews(string root, byte[] body)
    {
        string feedUrl = "https://download.chronicle.example/updates/windows/stable/manifest.json";
        string patchUrl = "https://download.chronicle.example/updates/windows/stable/test-patch.css";
        byte[] oldPatch = Encoding.UTF8.GetBytes("body{background:#fff}");
        byte[] newPatch = Encoding.UTF8.GetBytes("body{background:#090e11}");

        // Feed document shaped like the one the host serves: build 2026120902 on base_build
        // 2026120901 with a single css file. That file's URL shares the feed's origin, and its
        // hash and size match newPatch.
        string validFeed = Release.Json.Serialize(new Dictionary<string, object>
        {
            {"schema", 1}, {"product_id", "LANSANOR-Chronicle-Windows"}, {"platform", "Win64"}, {"channel", "stable"},
            {"version", "2026112401"}, {"build", 2026120902L}, {"base_build", 2026120901L},
            {"files", new Dictionary<string, object>[]
            {
                new Dictionary<string, object> { {"path", "PRO_C/Content/MobileTerminal/game-theme.css"}, {"url", patchUrl}, {"sha256", Installer.HashBytes(newPatch)}, {"bytes", newPatch.Length} }
            }}
        });
        // ParseFeed takes the feed text, the URL it came from, the local build and the channel.
        // Each refusal below changes one of these: a file URL on another host, a payload path
        // outside the allowed set, or a local build of 2026120900, which is below the base. A
        // local build of 2026120903, above the base, is accepted.
        UpdatePlan plan = Patcher.ParseFeed(validFeed, feedUrl, 2026120901L, "stable");
        Check(plan.build == 2026120902 && plan.files.Count == 1 && plan.TotalBytes == newPatch.Length,
            "parse valid hotpatch feed including MobileTerminal css");
        Reject(() => { Patcher.ParseFeed(validFeed.Replace(patchUrl, "https://evil.example/patch.css"), feedUrl, 2026120901L, "stable"); }, "reject cross-origin patch file");
        Reject(() => { Patcher.ParseFeed(validFeed.Replace("PRO_C/Content/MobileTerminal/game-theme.css", "PRO_C/Content/Evil/hack.exe"), feedUrl, 2026120901L, "stable"); }, "reject disallowed patch payload path");
        Reject(() => { Patcher.ParseFeed(validFeed, feedUrl, 2026120900L, "stable"); }, "reject mismatched base_build");
        // Local may already be ahead of a stable feed.
        Check(Patcher.ParseFeed(validFeed, feedUrl, 2026120903L, "stable").build == 2026120902L, "ahead local install validates feed without crashing");

        // patch-game is a build-2026120901 install whose manifest lists both executables,
        // index.html, the old css and the client-build.json marker, each with size and hash. With
        // that list IsInstalled accepts it and CurrentBuild returns 2026120901.
        string game = Path.Combine(root, "patch-game");
        Directory.CreateDirectory(Path.Combine(game, "PRO_C/Binaries/Win64"));
        Directory.CreateDirectory(Path.Combine(game, "PRO_C/Content/MobileTerminal"));
        File.WriteAllBytes(Path.Combine(game, "PRO_C.exe"), body);
        File.WriteAllBytes(Path.Combine(game, "PRO_C/Binaries/Win64/PRO_C-Win64-Shipping.exe"), body);
        File.WriteAllBytes(Path.Combine(game, "PRO_C/Content/MobileTerminal/index.html"), body);
        File.WriteAllBytes(Path.Combine(game, "PRO_C/Content/MobileTerminal/game-theme.css"), oldPatch);
        // BuildMarkerBytes produces the marker content for a channel, build and version. The
        // manifest records the marker's exact size and hash like any other file.
        byte[] marker = Patcher.BuildMarkerBytes("stable", 2026120901L, "0.1.2");
        File.WriteAllBytes(Path.Combine(game, "client-build.json"), marker);
        InstallManifest manifest = new InstallManifest
        {
            schema = 1, product_id = "LANSANOR-Chronicle-Windows", platform = "Win64", channel = "stable", version = "0.1.2", build = 2026120901L,
            distribution = "limgrave",
            files = new List<FileRecord>
            {
                new FileRecord { path = "PRO_C.exe", bytes = body.Length, sha256 = Installer.HashBytes(body) },
                new FileRecord { path = "PRO_C/Binaries/Win64/PRO_C-Win64-Shipping.exe", bytes = body.Length, sha256 = Installer.HashBytes(body) },
                new FileRecord { path = "PRO_C/Content/MobileTerminal/index.html", bytes = body.Length, sha256 = Installer.HashBytes(body) },
                new FileRecord { path = "PRO_C/Content/MobileTerminal/game-theme.css", bytes = oldPatch.Length, sha256 = Installer.HashBytes(oldPatch) },
                new FileRecord { path = "client-build.json", bytes = marker.Length, sha256 = Installer.HashBytes(marker) }
            }
        };
        File.WriteAllBytes(Path.Combine(game, "install-manifest.json"), Serialize(manifest));
        Check(Installer.IsInstalled(game) && Patcher.CurrentBuild(game) == 2026120901L, "patch fixture recognized as installed");

        // RouteHandler serves the byte arrays registered in Routes under their URLs; here those
        // are the feed and the css payload.
        RouteHandler handler = new RouteHandler();
        handler.Routes[feedUrl] = Encoding.UTF8.GetBytes(validFeed);
        handler.Routes[patchUrl] = newPatch;
        using (HttpClient client = Installer.Client(handler))
        {
            // Check fetches the feed for the install and returns a status together with the parsed
            // plan that Update later receives.
            FeedResult feed = Patcher.Check(client, game, CancellationToken.None).GetAwaiter().GetResult();
            Check(feed.Status == FeedStatus.Available && feed.Plan.build == 2026120902L, "check detects available hotpatch");
            // The local css no longer matches the hash the manifest recorded, so Update must
            // refuse to overwrite it. The original bytes are then put back so the next attempt
            // starts from a consistent install.
            File.WriteAllText(Path.Combine(game, "PRO_C/Content/MobileTerminal/game-theme.css"), "tampered");
            Action rejectModified = () => { Patcher.Update(client, game, feed.Plan, new QuietProgress(), CancellationToken.None).GetAwaiter().GetResult(); };
            Reject(rejectModified, "refuse to overwrite locally modified file");
            File.WriteAllBytes(Path.Combine(game, "PRO_C/Content/MobileTerminal/game-theme.css"), oldPatch);

            // Commit failure injection: hold client-build.json open so its rewrite
            // fails with a sharing violation, triggering rollback.
            string markerPath = Path.Combine(game, "client-build.json");
            // Snapshot of the manifest before the failing attempt, compared after the rollback.
            byte[] manifestBeforeCommit = File.ReadAllBytes(Path.Combine(game, "install-manifest.json"));
            // FileShare.None blocks every other open of the marker, including opens by this
            // process, until the using block ends. That is why the checks that read the marker
            // come after it closes.
            // Windows only: Mono elsewhere does not enforce FileShare.None.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                using (FileStream locked = new FileStream(markerPath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    bool lockedPatchFailed = false;
                    // The failure may surface as IOException or UnauthorizedAccessException, so a
                    // local catch is used instead of Reject, which only recognises IOException.
                    try { Patcher.Update(client, game, feed.Plan, new QuietProgress(), CancellationToken.None).GetAwaiter().GetResult(); }
                    catch (IOException) { lockedPatchFailed = true; }
                    catch (UnauthorizedAccessException) { lockedPatchFailed = true; }
                    Check(lockedPatchFailed, "locked client-build.json aborts patch");
                }
                // Rollback must leave all three files as they were: the manifest bytes, the css with
                // its old content rather than the downloaded one, and the marker.
                Check(File.ReadAllBytes(Path.Combine(game, "install-manifest.json")).SequenceEqual(manifestBeforeCommit),
                    "rollback restores install-manifest.json when client-build.json write fails");
                Check(File.ReadAllBytes(Path.Combine(game, "PRO_C/Content/MobileTerminal/game-theme.css")).SequenceEqual(oldPatch),
                    "rollback restores patched payload file");
                Check(File.ReadAllBytes(markerPath).SequenceEqual(marker),
                    "rollback preserves original client-build.json");
            }

            // With the lock released the same plan applies. Update returns the path of a backup
            // directory, which must exist afterwards.
            string backup = Patcher.Update(client, game, feed.Plan, new QuietProgress(), CancellationToken.None).GetAwaiter().GetResult();
            Check(Directory.Exists(backup), "patch creates backup directory");
            Check(File.ReadAllBytes(Path.Combine(game, "PRO_C/Content/MobileTerminal/game-theme.css")).SequenceEqual(newPatch),
                "patched file written and verified");
            Check(Patcher.CurrentBuild(game) == 2026120902L, "both install-manifest.json and client-build.json advanced");
            // The updated manifest must now list the marker with the size and hash of the bytes
            // Update wrote; otherwise Verify would flag that fresh marker as damaged.
            InstallManifest updated = Installer.ReadManifest(File.ReadAllBytes(Path.Combine(game, "install-manifest.json")), false);
            FileRecord markerRecord = updated.files.SingleOrDefault(f => f.path == "client-build.json");
            byte[] newMarkerBytes = File.ReadAllBytes(markerPath);
            Check(markerRecord != null && markerRecord.bytes == newMarkerBytes.Length
                && markerRecord.sha256 == Installer.HashBytes(newMarkerBytes),
                "install-manifest.json client-build.json entry matches newly written client-build.json");
            // On a consistent install ReconcileBuildMarker returns false because it had nothing to
            // change, and Verify returns an empty list of damaged records.
            Check(!Repairer.ReconcileBuildMarker(game), "clean patched install requires no marker reconciliation");
            Check(Repairer.Verify(game, new QuietProgress(), CancellationToken.None).Count == 0,
                "repair verify passes cleanly after patch without reverting client-build.json");

            // Existing user config stays owned by the user; only a missing default
            // file is generated.
            string gameIni = Path.Combine(game, "PRO_C/Config/UserGame.ini");
            // The fixture has no ini yet. The first ConfigureUpdateFeed call must write one
            // containing the stable URL, and the custom text written afterwards must survive the
            // refusal byte for byte.
            Check(!File.Exists(gameIni), "patched build starts without UserGame.ini");
            Installer.ConfigureUpdateFeed(game);
            Check(File.Exists(gameIni)
                && File.ReadAllText(gameIni).Contains("ManifestUrl=\"https://download.chronicle.example/updates/windows/stable/manifest.json\""),
                "newer patched build generates missing default UserGame.ini");
            string custom = "[Chronicle.Update]\r\nManifestUrl=\"https://custom.example/manifest.json\"\r\nChannel=stable\r\nAllowUnpublishedFeed=False\r\n";
            File.WriteAllText(gameIni, custom, new UTF8Encoding(false));
            Action rejectCustom = () => Installer.ConfigureUpdateFeed(game);
            Reject(rejectCustom, "newer patched build preserves custom UserGame.ini");
            Check(File.ReadAllText(gameIni) == custom, "custom UserGame.ini remains untouched on newer build");

            // A known old official feed in UserGame.ini still migrates on a patched install.
            File.WriteAllText(gameIni, "[Chronicle.Update]\r\nManifestUrl=\"https://chronicle.example/updates/windows/stable/manifest.json\"\r\nChannel=stable\r\nAllowUnpublishedFeed=False\r\n", new UTF8Encoding(false));
            // The file just written points at the stable path on the bare host rather than the
            // download subdomain. That URL is accepted as an old official one, so it is rewritten
            // instead of refused.
            Installer.ConfigureUpdateFeed(game);
            Check(File.ReadAllText(gameIni).Contains("ManifestUrl=\"https://download.chronicle.example/updates/windows/stable/manifest.json\""),
                "legacy official chronicle.example feed converges to download.chronicle.example");

            // Repair self-healing: after hotpatch, client-build.json is update-managed
            // and repair must honor install-manifest.json, not revert to the old build.
            InstallManifest patched = Installer.ReadManifest(File.ReadAllBytes(Path.Combine(game, "install-manifest.json")), false);
            // Simulates a half-reverted install. The manifest keeps build 2026120902, but its
            // marker record and the marker file both go back to the build-2026120901 bytes.
            // CurrentBuild must then throw an IOException rather than settle on either build.
            patched.files.Single(f => f.path == "client-build.json").bytes = marker.Length;
            patched.files.Single(f => f.path == "client-build.json").sha256 = Installer.HashBytes(marker);
            File.WriteAllBytes(Path.Combine(game, "install-manifest.json"), Serialize(patched));
            File.WriteAllBytes(markerPath, marker);
            Action failRead = () => Patcher.CurrentBuild(game);
            Reject(failRead, "reverted client-build.json mismatch is detected before self-heal");
            // ReconcileBuildMarker returns true when it repaired something. Afterwards the marker
            // and its manifest record agree on 2026120902, full verification passes, and the feed
            // check reports UpToDate.
            Check(Repairer.ReconcileBuildMarker(game),
                "repair self-heals reverted client-build.json and stale manifest entry");
            Check(Patcher.CurrentBuild(game) == 2026120902L, "self-healed install restores matching patched build");
            Check(Repairer.Verify(game, new QuietProgress(), CancellationToken.None).Count == 0,
                "self-healed install passes full SHA-256 verify");
            feed = Patcher.Check(client, game, CancellationToken.None).GetAwaiter().GetResult();
            Check(feed.Status == FeedStatus.UpToDate, "re-check reports up to date after patch and self-heal");
        }
        // FeedUrlFor maps a local build to its feed. Builds 2026112303 and 2026112601 get their
        // own from-<build> URLs, while 2026113001 and the fresh base 2026120901 both use the
        // stable URL.
        Check(Patcher.FeedUrlFor(2026112303L) == "https://download.chronicle.example/updates/windows/from-2026112303/manifest.json",
            "2026112303 routes through from-2026112303 feed");
        Check(Patcher.FeedUrlFor(2026112601L) == "https://download.chronicle.example/updates/windows/from-2026112601/manifest.json",
            "2026112601 routes through from-2026112601 feed");
        Check(Patcher.FeedUrlFor(2026113001L) == "https://download.chronicle.example/updates/windows/stable/manifest.json",
            "2026113001 routes through canonical stable feed");
        Check(Patcher.FeedUrlFor(2026120901L) == "https://download.chronicle.example/updates/windows/stable/manifest.json",
            "fresh 2026120901 base install routes through canonical stable feed");

        // Three payload paths the patcher must accept: one under Engine/Plugins, one under the
        // Content UI images and one under a Content effects folder.
        Check(Patcher.IsAllowedPayloadPath("Engine/Plugins/NNE/NNERuntimeORT/Binaries/ThirdParty/Onnxruntime/Win64/onnxruntime.dll"), "allow UE 5.9 NNE onnxruntime.dll");
        Check(Patcher.IsAllowedPayloadPath("PRO_C/Content/PRO_C/UI/Images/BookPages/book_seal_codex_p1.png"), "allow BookPages png payload");
        Check(Patcher.IsAllowedPayloadPath("PRO_C/Content/Chronicle/Effects/AgheelCameraSurface.json"), "allow Chronicle/Effects json payload");

        // The model path contains a braced GUID directory and several dotted segments. Both it and
        // an old runtime dll must be deletable. The game executable, the install manifest and a
        // path whose .. segment resolves to the executable must not be.
        string nvigiModel = "PRO_C/Plugins/NvAudio2FaceClaire/ThirdParty/Nvigi/Models/nvaim.plugin.a2f.trt/{7F8DCBB0-3CD4-402C-AC9E-D4954B21C270}/data/network.trt";
        string obsoleteRuntime = "PRO_C/Binaries/Win64/nvacl.dll";
        Check(Patcher.IsAllowedDeletePath(nvigiModel) && Patcher.IsAllowedDeletePath(obsoleteRuntime),
            "allow obsolete Audio2Face GUID path and nvacl.dll deletion");
        Check(!Patcher.IsAllowedDeletePath("PRO_C.exe") && !Patcher.IsAllowedDeletePath("install-manifest.json")
            && !Patcher.IsAllowedDeletePath("PRO_C/Plugins/../PRO_C.exe"), "reject unsafe delete paths");
        // delete-face-game is a build-2026120901 install that still holds the model and the dll,
        // both listed in its manifest, so one update below can add a file and delete these two.
        string gameDel = Path.Combine(root, "delete-face-game");
        Directory.CreateDirectory(Path.Combine(gameDel, "PRO_C/Binaries/Win64"));
        Directory.CreateDirectory(Path.Combine(gameDel, "PRO_C/Content/MobileTerminal"));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(gameDel, nvigiModel)));
        byte[] modelData = Encoding.UTF8.GetBytes("fake-audio2face-trt-model");
        byte[] nvaclData = Encoding.UTF8.GetBytes("fake-nvacl-dll");
        byte[] onnxData = Encoding.UTF8.GetBytes("fake-onnxruntime-dll");
        File.WriteAllBytes(Path.Combine(gameDel, "PRO_C.exe"), body);
        File.WriteAllBytes(Path.Combine(gameDel, "PRO_C/Binaries/Win64/PRO_C-Win64-Shipping.exe"), body);
        File.WriteAllBytes(Path.Combine(gameDel, "PRO_C/Content/MobileTerminal/index.html"), body);
        File.WriteAllBytes(Path.Combine(gameDel, nvigiModel), modelData);
        File.WriteAllBytes(Path.Combine(gameDel, obsoleteRuntime), nvaclData);
        byte[] markerDel = Patcher.BuildMarkerBytes("stable", 2026120901L, "0.1.4.20261209");
        File.WriteAllBytes(Path.Combine(gameDel, "client-build.json"), markerDel);
        InstallManifest manDel = new InstallManifest
        {
            schema = 1, product_id = "LANSANOR-Chronicle-Windows", platform = "Win64", channel = "stable",
            version = "0.1.4.20261209", build = 2026120901L, distribution = "limgrave",
            files = new List<FileRecord>
            {
                new FileRecord { path = "PRO_C.exe", bytes = body.Length, sha256 = Installer.HashBytes(body) },
                new FileRecord { path = "PRO_C/Binaries/Win64/PRO_C-Win64-Shipping.exe", bytes = body.Length, sha256 = Installer.HashBytes(body) },
                new FileRecord { path = "PRO_C/Content/MobileTerminal/index.html", bytes = body.Length, sha256 = Installer.HashBytes(body) },
                new FileRecord { path = nvigiModel, bytes = modelData.Length, sha256 = Installer.HashBytes(modelData) },
                new FileRecord { path = obsoleteRuntime, bytes = nvaclData.Length, sha256 = Installer.HashBytes(nvaclData) },
                new FileRecord { path = "client-build.json", bytes = markerDel.Length, sha256 = Installer.HashBytes(markerDel) }
            }
        };
        File.WriteAllBytes(Path.Combine(gameDel, "install-manifest.json"), Serialize(manDel));

        // The new file lands under Engine/, a directory this fixture never created, so Update has
        // to create its parent directories.
        string onnxPathLimgrave = "Engine/Plugins/NNE/NNERuntimeORT/Binaries/ThirdParty/Onnxruntime/Win64/onnxruntime.dll";
        string onnxUrl = "https://download.chronicle.example/updates/windows/2026120902/onnxruntime.dll";
        // Second feed: build 2026120902 on base 2026120901, with one added file and a delete_files
        // list naming the two obsolete paths.
        string deleteFeed = Release.Json.Serialize(new Dictionary<string, object>
        {
            { "schema", 1 },
            { "product_id", "LANSANOR-Chronicle-Windows" },
            { "platform", "Win64" },
            { "channel", "stable" },
            { "version", "0.1.4.20261209.2" },
            { "build", 2026120902L },
            { "base_build", 2026120901L },
            { "files", new Dictionary<string, object>[]
                { new Dictionary<string, object> { { "path", onnxPathLimgrave }, { "url", onnxUrl }, { "sha256", Installer.HashBytes(onnxData) }, { "bytes", onnxData.Length } } } },
            { "delete_files", new string[] { nvigiModel, obsoleteRuntime } }
        });
        UpdatePlan planDel = Patcher.ParseFeed(deleteFeed, "https://download.chronicle.example/updates/windows/stable/manifest.json", 2026120901L, "stable");
        Check(planDel.delete_files.Count == 2, "parse delete_files list");
        RouteHandler deleteHandler = new RouteHandler();
        deleteHandler.Routes["https://download.chronicle.example/updates/windows/stable/manifest.json"] =
            Encoding.UTF8.GetBytes(deleteFeed);
        deleteHandler.Routes[onnxUrl] = onnxData;
        using (HttpClient deleteClient = Installer.Client(deleteHandler))
        {
            string markerBeforeLocked = Path.Combine(gameDel, "client-build.json");
            // Windows only: Mono elsewhere does not enforce FileShare.None.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // Same failure injection as before, but now with deletions pending. After the aborted
                // commit, both files that were to be deleted must be back in place.
                using (FileStream locked = new FileStream(markerBeforeLocked, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    bool lockFail = false;
                    try { Patcher.Update(deleteClient, gameDel, planDel, new QuietProgress(), CancellationToken.None).GetAwaiter().GetResult(); }
                    catch (IOException) { lockFail = true; }
                    catch (UnauthorizedAccessException) { lockFail = true; }
                    Check(lockFail, "locked marker aborts delete_files update");
                }
                Check(File.Exists(Path.Combine(gameDel, nvigiModel)) && File.Exists(Path.Combine(gameDel, obsoleteRuntime)),
                    "rollback restores deleted obsolete face model files");
            }
            // Mono outside Windows does not enforce FileShare.None, so here the commit is failed
            // by a progress sink that throws once the onnxruntime.dll swap is done and the
            // deletions are reported. Payload, held deletions, manifest and marker must be back.
            byte[] manifestBeforeDelete = File.ReadAllBytes(Path.Combine(gameDel, "install-manifest.json"));
            RelayProgress failAfterSwap = new RelayProgress(p => { if (p.Text.StartsWith("正在清理", StringComparison.Ordinal)) throw new IOException("injected commit failure"); });
            Reject(() => { Patcher.Update(deleteClient, gameDel, planDel, failAfterSwap, CancellationToken.None).GetAwaiter().GetResult(); }, "failed commit aborts delete_files update");
            Check(!File.Exists(Path.Combine(gameDel, onnxPathLimgrave)) && File.Exists(Path.Combine(gameDel, nvigiModel))
                  && File.Exists(Path.Combine(gameDel, obsoleteRuntime))
                  && File.ReadAllBytes(Path.Combine(gameDel, "install-manifest.json")).SequenceEqual(manifestBeforeDelete)
                  && File.ReadAllBytes(Path.Combine(gameDel, "client-build.json")).SequenceEqual(markerDel),
                "rollback after failed commit restores payload, deletions, manifest and marker");

            // A successful run must remove the two files, prune the plugin directory they leave
            // empty, drop the deleted-hold folder from the backup, install the new dll and advance
            // the build. Verify reporting nothing missing shows the manifest no longer lists the
            // deleted files.
            string backupDel = Patcher.Update(deleteClient, gameDel, planDel, new QuietProgress(), CancellationToken.None).GetAwaiter().GetResult();
            Check(!File.Exists(Path.Combine(gameDel, nvigiModel)) && !File.Exists(Path.Combine(gameDel, obsoleteRuntime)),
                "commit deletes obsolete face model files");
            Check(!Directory.Exists(Path.Combine(gameDel, "PRO_C/Plugins/NvAudio2FaceClaire")),
                "commit prunes empty obsolete plugin directory");
            Check(!Directory.Exists(Path.Combine(backupDel, "deleted-hold")),
                "commit frees disk space in deleted-hold");
            Check(File.ReadAllBytes(Path.Combine(gameDel, onnxPathLimgrave)).SequenceEqual(onnxData),
                "commit installs onnxruntime.dll");
            Check(Patcher.CurrentBuild(gameDel) == 2026120902L, "delete_files update advances build cleanly");
            Check(Repairer.Verify(gameDel, new QuietProgress(), CancellationToken.None).Count == 0,
                "repair verify passes with 0 missing after deleting face models");
        }

        // Repair: corrupt one managed file, verify finds it, repair fetches only that
        // file by HTTP range, and verification passes afterwards.
        string repairSource = Path.Combine(root, "repair-src.zip");
        // The repair source holds only the two files named here, under the "Windows/" prefix,
        // which is also the prefix handed to RepairFromArchive.
        FixtureZip(repairSource, new Dictionary<string, byte[]> { { "PRO_C.exe", body }, { "PRO_C/Content/MobileTerminal/index.html", body } });
        // Sixteen zero bytes replace the 131072-byte executable in patch-game, so both its size
        // and its hash differ. Verify must return exactly that one record.
        File.WriteAllBytes(Path.Combine(game, "PRO_C.exe"), new byte[16]);
        IReadOnlyList<FileRecord> damaged = Repairer.Verify(game, new QuietProgress(), CancellationToken.None);
        Check(damaged.Count == 1 && damaged[0].path == "PRO_C.exe", "verify finds exact damaged file");
        // An archive whose PRO_C.exe has the recorded size but other bytes fails the hash check, so
        // repair refuses it and the damaged file keeps its sixteen zero bytes.
        string badSource = Path.Combine(root, "repair-bad.zip");
        FixtureZip(badSource, new Dictionary<string, byte[]> { { "PRO_C.exe", body.Reverse().ToArray() } });
        using (FileStream bad = File.OpenRead(badSource))
            Reject(() => Repairer.RepairFromArchive(bad, game, damaged, "Windows/", new QuietProgress(), CancellationToken.None), "repair refuses archive entry that does not match installed record");
        Check(File.ReadAllBytes(Path.Combine(game, "PRO_C.exe")).SequenceEqual(new byte[16]), "refused repair leaves damaged file as it was");
        RouteHandler repairHandler = new RouteHandler();
        byte[] sourceBytes = File.ReadAllBytes(repairSource);
        // The zip bytes are registered under the release archive URL. HttpRangeStream is given the
        // total length up front, reads that URL through the client in ranges, and counts its calls
        // in Requests.
        repairHandler.Routes["https://download.chronicle.example/windows/releases/2026120901/Chronicle-Limgrave-Win64-2026120901.zip"] = sourceBytes;
        using (HttpClient repairClient = Installer.Client(repairHandler))
        using (HttpRangeStream stream = new HttpRangeStream(repairClient, "https://download.chronicle.example/windows/releases/2026120901/Chronicle-Limgrave-Win64-2026120901.zip", sourceBytes.Length, CancellationToken.None))
        {
            // RepairFromArchive takes the open range stream, the game folder, the damaged records
            // from a fresh Verify, the entry prefix, progress and token. The stream must have made
            // at least one request, and a final Verify must find nothing damaged.
            Repairer.RepairFromArchive(stream, game, Repairer.Verify(game, new QuietProgress(), CancellationToken.None), "Windows/", new QuietProgress(), CancellationToken.None);
            Check(stream.Requests > 0, "repair used ranged HTTP reads");
        }
        Check(Repairer.Verify(game, new QuietProgress(), CancellationToken.None).Count == 0, "repaired file passes verify");

        // Two items: one on the news host and one pointing at another host. The parser must turn a
        // yyyy-MM-dd date into MM/dd, map the category keys notice and event to the display labels
        // the check expects, keep the same-origin URL and null out the off-origin one.
        IReadOnlyList<NewsItem> news = News.Parse("{\"items\":[{\"category\":\"notice\",\"date\":\"2026-11-24\",\"title\":\"测试公告\",\"url\":\"https://chronicle.example/news\"},{\"category\":\"event\",\"date\":\"2026-11-23\",\"title\":\"外链过滤\",\"url\":\"https://evil.example/x\"}]}");
        Check(news.Count == 2 && news[0].date == "11/24" && news[0].category == "公告" && news[0].url == "https://chronicle.example/news" && news[1].category == "活动" && news[1].url == null,
            "news parser normalizes dates/categories and strips off-origin URLs");
        // BuiltIn must supply at least four fallback items.
        Check(News.BuiltIn().Count >= 4, "built-in fallback news exists");

        // Multi-hop: a legacy 2026112303 install is rebased onto 2026120901 and then
        // patched twice through the stable feed.
        string multihop = Path.Combine(root, "multihop-game");
        // multihop-game starts as a build-2026112303 install. The shipping executable takes three
        // distinct contents (body, body reversed, body XOR 90) and game-api.js three short texts,
        // so the result of each hop can be told apart by hash.
        Directory.CreateDirectory(Path.Combine(multihop, "PRO_C/Binaries/Win64"));
        Directory.CreateDirectory(Path.Combine(multihop, "PRO_C/Content/MobileTerminal"));
        Directory.CreateDirectory(Path.Combine(multihop, "PRO_C/Content/Paks"));
        byte[] shippingBase = body;
        byte[] shippingHop1 = body.Reverse().ToArray();
        byte[] shippingHop2 = body.Select(b => (byte)(b ^ 90)).ToArray();
        byte[] api1123 = Encoding.UTF8.GetBytes("/*1123*/");
        byte[] api1126 = Encoding.UTF8.GetBytes("/*1126*/");
        byte[] api1130 = Encoding.UTF8.GetBytes("/*1130*/");
        byte[] index1126 = Encoding.UTF8.GetBytes("<html>1126</html>");
        byte[] pak1130 = Encoding.UTF8.GetBytes("PAK_1130");
        byte[] cameraSurface = Encoding.UTF8.GetBytes("{\"surface\":\"agheel\"}");
        byte[] waterSurface = Encoding.UTF8.GetBytes("{\"water\":true}");
        File.WriteAllBytes(Path.Combine(multihop, "PRO_C.exe"), body);
        File.WriteAllBytes(Path.Combine(multihop, "PRO_C/Binaries/Win64/PRO_C-Win64-Shipping.exe"), shippingBase);
        File.WriteAllBytes(Path.Combine(multihop, "PRO_C/Content/MobileTerminal/index.html"), body);
        File.WriteAllBytes(Path.Combine(multihop, "PRO_C/Content/MobileTerminal/game-api.js"), api1123);
        byte[] multihopMarker = Patcher.BuildMarkerBytes("stable", 2026112303L, "0.1.4.20261123");
        File.WriteAllBytes(Path.Combine(multihop, "client-build.json"), multihopMarker);
        InstallManifest multihopManifest = new InstallManifest
        {
            schema = 1, product_id = "LANSANOR-Chronicle-Windows", platform = "Win64", channel = "stable",
            version = "0.1.4.20261123", build = 2026112303L, distribution = "limgrave",
            files = new List<FileRecord>
            {
                new FileRecord { path = "PRO_C.exe", bytes = body.Length, sha256 = Installer.HashBytes(body) },
                new FileRecord { path = "PRO_C/Binaries/Win64/PRO_C-Win64-Shipping.exe", bytes = shippingBase.Length, sha256 = Installer.HashBytes(shippingBase) },
                new FileRecord { path = "PRO_C/Content/MobileTerminal/index.html", bytes = body.Length, sha256 = Installer.HashBytes(body) },
                new FileRecord { path = "PRO_C/Content/MobileTerminal/game-api.js", bytes = api1123.Length, sha256 = Installer.HashBytes(api1123) },
                new FileRecord { path = "client-build.json", bytes = multihopMarker.Length, sha256 = Installer.HashBytes(multihopMarker) }
            }
        };
        File.WriteAllBytes(Path.Combine(multihop, "install-manifest.json"), Serialize(multihopManifest));
        // Build 2026112303 is read back but IsInstalled is false, so this install is handled as
        // legacy until it is rebased further down.
        Check(!Installer.IsInstalled(multihop) && Installer.InstalledBuild(multihop) == 2026112303L,
            "legacy 2026112303 install enters clean-replace legacy mode");

        {
            // Clean replace of a legacy install from a staged slim build keeps user
            // data and the running launcher while dropping obsolete files.
            string legGame = Path.Combine(root, "legacy-replace-game");
            // The stage folder is named <game>.<build>.installing and sits beside the game folder.
            // Its .chronicle-stage file holds "<product id>:<build>".
            string legStage = legGame + "." + 2026120901L + ".installing";
            Directory.CreateDirectory(Path.Combine(legGame, "PRO_C/Binaries/Win64"));
            Directory.CreateDirectory(Path.Combine(legGame, "PRO_C/Content/MobileTerminal"));
            Directory.CreateDirectory(Path.Combine(legGame, "PRO_C/Content/Paks"));
            // A plugin model tree, an old dll and an unlisted pak are the obsolete content. The
            // save slot, the ini and the launcher's exe and config next to the game are the
            // content that must be kept.
            Directory.CreateDirectory(Path.Combine(legGame, "PRO_C/Plugins/NvAudio2FaceClaire/ThirdParty/Nvigi/Models/data"));
            Directory.CreateDirectory(Path.Combine(legGame, "PRO_C/Saved/SaveGames"));
            Directory.CreateDirectory(Path.Combine(legGame, "PRO_C/Config"));
            byte[] oldExe = Encoding.UTF8.GetBytes("OLD_1130_EXE");
            byte[] oldModel = Encoding.UTF8.GetBytes("OLD_6GB_FACE_MODEL");
            byte[] saveSlot = Encoding.UTF8.GetBytes("PLAYER_SAVE_SLOT_1_KEEP");
            byte[] runningLauncher = Encoding.UTF8.GetBytes("RUNNING_LAUNCHER_KEEP");
            string legIni = "[Chronicle.Update]\r\nManifestUrl=\"https://download.chronicle.example/updates/windows/stable/manifest.json\"\r\nChannel=stable\r\nAllowUnpublishedFeed=False\r\n";
            File.WriteAllBytes(Path.Combine(legGame, "PRO_C.exe"), oldExe);
            File.WriteAllBytes(Path.Combine(legGame, "PRO_C/Binaries/Win64/PRO_C-Win64-Shipping.exe"), oldExe);
            File.WriteAllBytes(Path.Combine(legGame, "PRO_C/Binaries/Win64/nvacl.dll"), oldModel);
            File.WriteAllBytes(Path.Combine(legGame, "PRO_C/Content/MobileTerminal/index.html"), body);
            File.WriteAllBytes(Path.Combine(legGame, "PRO_C/Content/Paks/ObsoleteOld_P.ucas"), oldModel);
            File.WriteAllBytes(Path.Combine(legGame, "PRO_C/Plugins/NvAudio2FaceClaire/ThirdParty/Nvigi/Models/data/network.trt"), oldModel);
            File.WriteAllBytes(Path.Combine(legGame, "PRO_C/Saved/SaveGames/slot1.sav"), saveSlot);
            File.WriteAllText(Path.Combine(legGame, "PRO_C/Config/UserGame.ini"), legIni, new UTF8Encoding(false));
            File.WriteAllBytes(Path.Combine(legGame, "ChronicleLauncher.exe"), runningLauncher);
            File.WriteAllBytes(Path.Combine(legGame, "ChronicleLauncher.exe.config"), runningLauncher);
            // The legacy manifest is at build 2026113001. It lists the old dll and the plugin
            // model but not the pak under Paks, so the replace is tested on both listed and
            // unlisted obsolete files.
            InstallManifest legManifest = new InstallManifest
            {
                schema = 1, product_id = "LANSANOR-Chronicle-Windows", platform = "Win64", channel = "stable",
                version = "0.1.4.20261130", build = 2026113001L, distribution = "limgrave",
                files = new List<FileRecord>
                {
                    new FileRecord { path = "PRO_C.exe", bytes = oldExe.Length, sha256 = Installer.HashBytes(oldExe) },
                    new FileRecord { path = "PRO_C/Binaries/Win64/PRO_C-Win64-Shipping.exe", bytes = oldExe.Length, sha256 = Installer.HashBytes(oldExe) },
                    new FileRecord { path = "PRO_C/Binaries/Win64/nvacl.dll", bytes = oldModel.Length, sha256 = Installer.HashBytes(oldModel) },
                    new FileRecord { path = "PRO_C/Content/MobileTerminal/index.html", bytes = body.Length, sha256 = Installer.HashBytes(body) },
                    new FileRecord { path = "PRO_C/Plugins/NvAudio2FaceClaire/ThirdParty/Nvigi/Models/data/network.trt", bytes = oldModel.Length, sha256 = Installer.HashBytes(oldModel) }
                }
            };
            File.WriteAllBytes(Path.Combine(legGame, "install-manifest.json"), Serialize(legManifest));
            Check(!Installer.IsInstalled(legGame) && Installer.InstalledBuild(legGame) == 2026113001L,
                "legacy 2026113001 detected as legacy before clean replace");

            // The staged slim build 2026120901 lists only the two executables, index.html and the
            // marker.
            Directory.CreateDirectory(Path.Combine(legStage, "PRO_C/Binaries/Win64"));
            Directory.CreateDirectory(Path.Combine(legStage, "PRO_C/Content/MobileTerminal"));
            byte[] newExe = Encoding.UTF8.GetBytes("NEW_2026120901_EXE");
            byte[] newMarker = Patcher.BuildMarkerBytes("stable", 2026120901L, "0.1.4.20261209");
            File.WriteAllText(Path.Combine(legStage, ".chronicle-stage"), "LANSANOR-Chronicle-Windows:" + 2026120901L);
            File.WriteAllBytes(Path.Combine(legStage, "PRO_C.exe"), newExe);
            File.WriteAllBytes(Path.Combine(legStage, "PRO_C/Binaries/Win64/PRO_C-Win64-Shipping.exe"), newExe);
            File.WriteAllBytes(Path.Combine(legStage, "PRO_C/Content/MobileTerminal/index.html"), body);
            File.WriteAllBytes(Path.Combine(legStage, "client-build.json"), newMarker);
            InstallManifest newMan = new InstallManifest
            {
                schema = 1, product_id = "LANSANOR-Chronicle-Windows", platform = "Win64", channel = "stable",
                version = "0.1.4.20261209", build = 2026120901L, distribution = "limgrave",
                files = new List<FileRecord>
                {
                    new FileRecord { path = "PRO_C.exe", bytes = newExe.Length, sha256 = Installer.HashBytes(newExe) },
                    new FileRecord { path = "PRO_C/Binaries/Win64/PRO_C-Win64-Shipping.exe", bytes = newExe.Length, sha256 = Installer.HashBytes(newExe) },
                    new FileRecord { path = "PRO_C/Content/MobileTerminal/index.html", bytes = body.Length, sha256 = Installer.HashBytes(body) },
                    new FileRecord { path = "client-build.json", bytes = newMarker.Length, sha256 = Installer.HashBytes(newMarker) }
                }
            };
            File.WriteAllBytes(Path.Combine(legStage, "install-manifest.json"), Serialize(newMan));
            // Swaps the stage into legGame. The checks that follow pin down the outcome: current
            // build, user data kept, obsolete files and the stage folder gone, and full
            // verification clean.
            Installer.ReplaceLegacyFromStage(legGame, legStage);
            Check(Installer.IsInstalled(legGame) && Patcher.CurrentBuild(legGame) == 2026120901L,
                "clean-replaced install is now current slim build");
            Check(File.ReadAllBytes(Path.Combine(legGame, "PRO_C/Saved/SaveGames/slot1.sav")).SequenceEqual(saveSlot),
                "clean replace preserves player save games");
            Check(File.ReadAllText(Path.Combine(legGame, "PRO_C/Config/UserGame.ini")) == legIni,
                "clean replace preserves UserGame.ini");
            Check(File.ReadAllBytes(Path.Combine(legGame, "ChronicleLauncher.exe")).SequenceEqual(runningLauncher),
                "clean replace preserves running ChronicleLauncher.exe in game dir");
            Check(!File.Exists(Path.Combine(legGame, "PRO_C/Binaries/Win64/nvacl.dll")), "clean replace deletes legacy nvacl.dll");
            Check(!Directory.Exists(Path.Combine(legGame, "PRO_C/Plugins/NvAudio2FaceClaire")), "clean replace deletes obsolete Audio2Face plugin tree");
            Check(!File.Exists(Path.Combine(legGame, "PRO_C/Content/Paks/ObsoleteOld_P.ucas")), "clean replace removes unmanifested obsolete paks");
            Check(!Directory.Exists(legStage), "clean replace removes temporary stage dir");
            Check(Repairer.Verify(legGame, new QuietProgress(), CancellationToken.None).Count == 0,
                "clean-replaced install passes full SHA-256 verify");
            // Once the install is current, CleanLegacyInstall with its manifest must refuse.
            Reject(() => { Installer.CleanLegacyInstall(legGame, newMan); }, "refuse to clean an already up-to-date install");

            // A legacy update that cleared the old files for space and was then interrupted must
            // replace in place again on the next try, not be refused as an occupied folder.
            // Install runs with a cancelled token, so each try stops at the manifest download.
            string swapGame = Path.Combine(root, "legacy-swap-game");
            Directory.CreateDirectory(Path.Combine(swapGame, "PRO_C/Binaries/Win64"));
            Directory.CreateDirectory(Path.Combine(swapGame, "PRO_C/Saved/SaveGames"));
            File.WriteAllBytes(Path.Combine(swapGame, "PRO_C.exe"), oldExe);
            File.WriteAllBytes(Path.Combine(swapGame, "PRO_C/Binaries/Win64/PRO_C-Win64-Shipping.exe"), oldExe);
            File.WriteAllBytes(Path.Combine(swapGame, "PRO_C/Saved/SaveGames/slot1.sav"), saveSlot);
            File.WriteAllBytes(Path.Combine(swapGame, "install-manifest.json"), Serialize(legManifest));
            CancellationTokenSource interrupted = new CancellationTokenSource();
            interrupted.Cancel();
            Func<bool> tryUpdate = () =>
            {
                try { Installer.Install(swapGame, new QuietProgress(), interrupted.Token).GetAwaiter().GetResult(); }
                catch (OperationCanceledException) { return true; }
                catch (IOException) { }
                return false;
            };
            Check(tryUpdate(), "legacy update starts in place");
            Installer.CleanLegacyInstall(swapGame, legManifest);
            Check(tryUpdate() && File.ReadAllBytes(Path.Combine(swapGame, "PRO_C/Saved/SaveGames/slot1.sav")).SequenceEqual(saveSlot),
                "legacy update resumes in place after its old files were cleared");
        }

        // Rebases multihop-game onto 2026120901 by rewriting the marker and the manifest's build,
        // version and marker record in place. The other records, including game-api.js at its
        // first content, are left unchanged.
        byte[] multihopBaseMarker = Patcher.BuildMarkerBytes("stable", 2026120901L, "0.1.4.20261209");
        File.WriteAllBytes(Path.Combine(multihop, "client-build.json"), multihopBaseMarker);
        multihopManifest.build = 2026120901L;
        multihopManifest.version = "0.1.4.20261209";
        multihopManifest.files.Single(f => f.path == "client-build.json").bytes = multihopBaseMarker.Length;
        multihopManifest.files.Single(f => f.path == "client-build.json").sha256 = Installer.HashBytes(multihopBaseMarker);
        File.WriteAllBytes(Path.Combine(multihop, "install-manifest.json"), Serialize(multihopManifest));

        // Two chained feeds. hop1 moves 2026120901 to 2026120902 with three files. hop2 has
        // hop1Build as its base_build and moves on to 2026120903 with five files, two of them
        // under ClientData, a directory the fixture never created.
        long hop1Build = 2026120902L;
        long hop2Build = 2026120903L;
        string hop1Feed = Release.Json.Serialize(new Dictionary<string, object>
        {
            {"schema", 1}, {"product_id", "LANSANOR-Chronicle-Windows"}, {"platform", "Win64"}, {"channel", "stable"},
            {"version", "0.1.4.20261210"}, {"build", hop1Build}, {"base_build", 2026120901L},
            {"files", new Dictionary<string, object>[]
            {
                new Dictionary<string, object> { {"path", "PRO_C/Binaries/Win64/PRO_C-Win64-Shipping.exe"}, {"url", "https://download.chronicle.example/updates/windows/2026121001/PRO_C-Win64-Shipping.exe"}, {"sha256", Installer.HashBytes(shippingHop1)}, {"bytes", shippingHop1.Length} },
                new Dictionary<string, object> { {"path", "PRO_C/Content/MobileTerminal/index.html"}, {"url", "https://download.chronicle.example/updates/windows/2026121001/index.html"}, {"sha256", Installer.HashBytes(index1126)}, {"bytes", index1126.Length} },
                new Dictionary<string, object> { {"path", "PRO_C/Content/MobileTerminal/game-api.js"}, {"url", "https://download.chronicle.example/updates/windows/2026121001/game-api.js"}, {"sha256", Installer.HashBytes(api1126)}, {"bytes", api1126.Length} }
            }}
        });
        string hop2Feed = Release.Json.Serialize(new Dictionary<string, object>
        {
            {"schema", 1}, {"product_id", "LANSANOR-Chronicle-Windows"}, {"platform", "Win64"}, {"channel", "stable"},
            {"version", "0.1.4.20261211"}, {"build", hop2Build}, {"base_build", hop1Build},
            {"files", new Dictionary<string, object>[]
            {
                new Dictionary<string, object> { {"path", "PRO_C/Binaries/Win64/PRO_C-Win64-Shipping.exe"}, {"url", "https://download.chronicle.example/updates/windows/2026121101/PRO_C-Win64-Shipping.exe"}, {"sha256", Installer.HashBytes(shippingHop2)}, {"bytes", shippingHop2.Length} },
                new Dictionary<string, object> { {"path", "PRO_C/Content/MobileTerminal/game-api.js"}, {"url", "https://download.chronicle.example/updates/windows/2026121101/game-api.js"}, {"sha256", Installer.HashBytes(api1130)}, {"bytes", api1130.Length} },
                new Dictionary<string, object> { {"path", "PRO_C/Content/Paks/AgheelArrival_P.pak"}, {"url", "https://download.chronicle.example/updates/windows/2026121101/AgheelArrival_P.pak"}, {"sha256", Installer.HashBytes(pak1130)}, {"bytes", pak1130.Length} },
                new Dictionary<string, object> { {"path", "PRO_C/Content/ClientData/AgheelCameraSurface.json"}, {"url", "https://download.chronicle.example/updates/windows/2026121101/AgheelCameraSurface.json"}, {"sha256", Installer.HashBytes(cameraSurface)}, {"bytes", cameraSurface.Length} },
                new Dictionary<string, object> { {"path", "PRO_C/Content/ClientData/LimgraveWaterSurfaces.json"}, {"url", "https://download.chronicle.example/updates/windows/2026121101/LimgraveWaterSurfaces.json"}, {"sha256", Installer.HashBytes(waterSurface)}, {"bytes", waterSurface.Length} }
            }}
        });
        // Both feeds are served from the single stable URL. After hop1 is applied the route is
        // switched to hop2Feed, so each Check sees the feed whose base matches the current build.
        RouteHandler hopHandler = new RouteHandler();
        hopHandler.Routes["https://download.chronicle.example/updates/windows/stable/manifest.json"] = Encoding.UTF8.GetBytes(hop1Feed);
        hopHandler.Routes["https://download.chronicle.example/updates/windows/2026121001/PRO_C-Win64-Shipping.exe"] = shippingHop1;
        hopHandler.Routes["https://download.chronicle.example/updates/windows/2026121001/index.html"] = index1126;
        hopHandler.Routes["https://download.chronicle.example/updates/windows/2026121001/game-api.js"] = api1126;
        hopHandler.Routes["https://download.chronicle.example/updates/windows/2026121101/PRO_C-Win64-Shipping.exe"] = shippingHop2;
        hopHandler.Routes["https://download.chronicle.example/updates/windows/2026121101/game-api.js"] = api1130;
        hopHandler.Routes["https://download.chronicle.example/updates/windows/2026121101/AgheelArrival_P.pak"] = pak1130;
        hopHandler.Routes["https://download.chronicle.example/updates/windows/2026121101/AgheelCameraSurface.json"] = cameraSurface;
        hopHandler.Routes["https://download.chronicle.example/updates/windows/2026121101/LimgraveWaterSurfaces.json"] = waterSurface;
        using (HttpClient hopClient = Installer.Client(hopHandler))
        {
            // Each hop is a Check followed by Update with the returned plan. FeedUrl must stay the
            // stable URL for both hops, and CurrentBuild must go up by one each time.
            FeedResult hop1 = Patcher.Check(hopClient, multihop, CancellationToken.None).GetAwaiter().GetResult();
            Check(hop1.Status == FeedStatus.Available && hop1.FeedUrl == "https://download.chronicle.example/updates/windows/stable/manifest.json"
                  && hop1.Plan.build == hop1Build,
                "current base build selects hop1 feed");
            Patcher.Update(hopClient, multihop, hop1.Plan, new QuietProgress(), CancellationToken.None).GetAwaiter().GetResult();
            Check(Patcher.CurrentBuild(multihop) == hop1Build, "hop1 advances build to +1");

            hopHandler.Routes["https://download.chronicle.example/updates/windows/stable/manifest.json"] = Encoding.UTF8.GetBytes(hop2Feed);
            FeedResult hop2 = Patcher.Check(hopClient, multihop, CancellationToken.None).GetAwaiter().GetResult();
            Check(hop2.Status == FeedStatus.Available && hop2.FeedUrl == "https://download.chronicle.example/updates/windows/stable/manifest.json"
                  && hop2.Plan.build == hop2Build,
                "build +1 selects hop2 feed");
            Patcher.Update(hopClient, multihop, hop2.Plan, new QuietProgress(), CancellationToken.None).GetAwaiter().GetResult();
            Check(Patcher.CurrentBuild(multihop) == hop2Build, "hop2 advances build to +2");
            // After hop2 the install must still launch, hold the new ClientData json and pak, and
            // pass verification. With the route still serving hop2Feed, whose build equals the
            // local one, Check must report UpToDate with CurrentBuild equal to hop2Build.
            Installer.VerifyLaunch(multihop);
            Check(File.ReadAllBytes(Path.Combine(multihop, "PRO_C/Content/ClientData/AgheelCameraSurface.json")).SequenceEqual(cameraSurface),
                "hop2 installs new ClientData JSON");
            Check(File.ReadAllBytes(Path.Combine(multihop, "PRO_C/Content/Paks/AgheelArrival_P.pak")).SequenceEqual(pak1130),
                "hop2 installs new _P pak");
            Check(Repairer.Verify(multihop, new QuietProgress(), CancellationToken.None).Count == 0,
                "multi-hop patched install passes full SHA-256 verify");
            FeedResult settled = Patcher.Check(hopClient, multihop, CancellationToken.None).GetAwaiter().GetResult();
            Check(settled.Status == FeedStatus.UpToDate && settled.CurrentBuild == hop2Build, "after hop2 client is up to date");

            // A feed whose build equals its base_build and whose files array is empty must parse
            // into a plan with no files rather than be refused.
            string emptyFeed = Release.Json.Serialize(new Dictionary<string, object>
            {
                {"schema", 1}, {"product_id", "LANSANOR-Chronicle-Windows"}, {"platform", "Win64"}, {"channel", "stable"},
                {"version", "0.1.4.20261209"}, {"build", 2026120901L}, {"base_build", 2026120901L}, {"files", new object[0]}
            });
            UpdatePlan emptyPlan = Patcher.ParseFeed(emptyFeed, "https://download.chronicle.example/updates/windows/stable/manifest.json", 2026120901L, "stable");
            Check(emptyPlan.build == 2026120901L && emptyPlan.files.Count == 0, "0-file up-to-date stable manifest parses cleanly");
        }

        // A from-2026112303 URL in the ini is normalised to the stable feed when the ini is
        // processed for build 2026112601.
        string fromFeedIni = "[Chronicle.Update]\r\nManifestUrl=\"https://download.chronicle.example/updates/windows/from-2026112303/manifest.json\"\r\nChannel=stable\r\n";
        Check(Installer.UpdateFeedIni(fromFeedIni, 2026112601L).Contains("ManifestUrl=\"https://download.chronicle.example/updates/windows/stable/manifest.json\""),
            "UpdateFeedIni normalizes from-2026112303 feed to canonical stable feed");

        // Account vault and encrypted launch handoff.
        string authDir = Path.Combine(root, "auth");
        // An account with a session token. SaveAccount stores it together with the password in
        // authDir, and account.json must contain neither in plain text.
        AccountState account = new AccountState
        {
            Uid = "694641", PlayerName = "观星者", SessionToken = "secret-session-token-999",
            ApiBase = "https://chronicle.example", RememberPassword = true
        };
        LauncherAuth.SaveAccount(account, "pass123456", authDir);
        string metadata = File.ReadAllText(Path.Combine(authDir, "account.json"), Encoding.UTF8);
        Check(!metadata.Contains("pass123456") && !metadata.Contains("secret-session-token-999"),
            "account metadata stores no plaintext password or token");
        string rememberedPassword;
        // LoadSaved returns the account and, through the out parameter, the remembered password;
        // every field must come back unchanged.
        AccountState loaded = LauncherAuth.LoadSaved(out rememberedPassword, authDir);
        Check(loaded.IsSignedIn && loaded.Uid == "694641" && loaded.PlayerName == "观星者"
              && loaded.SessionToken == "secret-session-token-999" && rememberedPassword == "pass123456",
            "DPAPI vault round-trips account and remembered password");
        string handoff = Path.Combine(authDir, "launch-handoff.dat");
        // The launch handoff file must not contain the token as plain UTF-8.
        // ReadLaunchHandoffForTest must still return its fields under the keys uid, sessionToken
        // and apiBase.
        LauncherAuth.WriteLaunchHandoff(account, handoff, null);
        Check(!Encoding.UTF8.GetString(File.ReadAllBytes(handoff)).Contains("secret-session-token-999"),
            "launch handoff is encrypted on disk");
        Dictionary<string, object> decrypted = LauncherAuth.ReadLaunchHandoffForTest(handoff);
        Check(decrypted != null && Json.String(decrypted, "uid") == "694641"
              && Json.String(decrypted, "sessionToken") == "secret-session-token-999"
              && Json.String(decrypted, "apiBase") == "https://chronicle.example",
            "launch handoff decrypts cleanly");
        // SignOut with true must clear the signed-in state but keep the UID, and delete both the
        // handoff file and account.vault from authDir.
        LauncherAuth.SignOut(loaded, true, authDir);
        Check(!loaded.IsSignedIn && loaded.Uid == "694641" && !File.Exists(handoff)
              && !File.Exists(Path.Combine(authDir, "account.vault")),
            "sign out clears vault and handoff while keeping UID");
    }

    /// <summary>
    /// Sign in, register and news against an in-memory host: the answers LauncherAuth and News
    /// take from it, a refusal with an error body, and the field checks that refuse before any
    /// request is sent.
    /// </summary>
    private static void TestSignInAndNews()
    {
        RouteHandler routes = new RouteHandler();
        routes.Routes["https://chronicle.example/api/ue/auth"] = Encoding.UTF8.GetBytes("{\"uid\":\"694641\",\"sessionToken\":\"token-1\"}");
        routes.Routes["https://chronicle.example/api/ue/profile"] = Encoding.UTF8.GetBytes("{\"profile\":{\"playerName\":\"观星者\"}}");
        using (HttpClient client = Installer.Client(routes))
        {
            AuthResponse login = LauncherAuth.LoginAsync(client, "694641", "pass123456", Release.Build, "https://chronicle.example", CancellationToken.None).GetAwaiter().GetResult();
            Check(login.Ok && login.Uid == "694641" && login.SessionToken == "token-1" && login.ApiBase == "https://chronicle.example" && login.PlayerName == "观星者",
                "sign in gives uid, token, answering base and profile name");
            AuthResponse registered = LauncherAuth.RegisterAsync(client, "pass123456", "pass123456", Release.Build, "https://chronicle.example", CancellationToken.None).GetAwaiter().GetResult();
            Check(registered.Ok && registered.Uid == "694641" && registered.NewRegistration, "register gives the server's uid as a new registration");
            int sent = routes.Requests;
            Check(!LauncherAuth.LoginAsync(client, "694641", "", Release.Build, "https://chronicle.example", CancellationToken.None).GetAwaiter().GetResult().Ok
                  && !LauncherAuth.RegisterAsync(client, "pass123456", "pass654321", Release.Build, "https://chronicle.example", CancellationToken.None).GetAwaiter().GetResult().Ok
                  && routes.Requests == sent,
                "empty password and mismatched confirmation are refused before any request");
            routes.Routes["https://chronicle.example/api/ue/auth"] = Encoding.UTF8.GetBytes("{\"error\":\"密码错误。\"}");
            routes.Statuses["https://chronicle.example/api/ue/auth"] = System.Net.HttpStatusCode.Unauthorized;
            AuthResponse refused = LauncherAuth.LoginAsync(client, "694641", "wrong-pass", Release.Build, "https://chronicle.example", CancellationToken.None).GetAwaiter().GetResult();
            Check(!refused.Ok && refused.Error == "密码错误。", "wrong password gives the server's error");
            // A base that hangs until the client's own timeout, with the caller's token never
            // cancelled, is passed over like a failed one, and the fallback base signs in.
            routes.Routes["https://chronicle.example/api/ue/auth"] = null;
            routes.Routes[LauncherAuth.FallbackApiBase + "/api/ue/auth"] = Encoding.UTF8.GetBytes("{\"uid\":\"694641\",\"sessionToken\":\"token-2\"}");
            using (HttpClient hanging = Installer.Client(routes))
            {
                hanging.Timeout = TimeSpan.FromSeconds(1);
                AuthResponse fallback = LauncherAuth.LoginAsync(hanging, "694641", "pass123456", Release.Build, "https://chronicle.example", CancellationToken.None).GetAwaiter().GetResult();
                Check(fallback.Ok && fallback.ApiBase == LauncherAuth.FallbackApiBase, "sign in falls back past a base that times out");
            }

            routes.Routes[News.Url] = Encoding.UTF8.GetBytes("[{\"category\":\"event\",\"date\":\"2026-12-01\",\"title\":\"服务器公告\"}]");
            List<NewsItem> served = News.Load(client, CancellationToken.None, false).GetAwaiter().GetResult();
            Check(served != null && served.Count == 1 && served[0].title == "服务器公告" && served[0].date == "12/01", "news loads the served feed");
            routes.Routes.Remove(News.Url);
            Check(News.Load(client, CancellationToken.None, false).GetAwaiter().GetResult() == null, "news gives null on 404");
        }
    }

    /// <summary>
    /// Entry point for every test mode. args[0] names the mode, and args[1], when present, is the
    /// output path, defaulting to launcher-test-result.json in the current directory. Each mode
    /// returns 0 when it finishes.
    /// </summary>
    internal static int Run(string[] args)
    {
        string output = args.Length > 1 ? Path.GetFullPath(args[1]) : Path.GetFullPath("launcher-test-result.json");

        // Preview mode: args[2] is the view state (default ready) and args[3] is the page (default
        // home). The rendered PNG goes to the output path.
        if (args[0] == "--render-preview")
        {
            Application.EnableVisualStyles();
            string state = args.Length > 2 ? args[2] : "ready";
            string page = args.Length > 3 ? args[3] : "home";
            // The two login-modal states read args[3] as a scale rather than a page. Scales are
            // parsed with the invariant culture, so "1.5" works on any locale. Anything
            // unparsable, or not above 0.2, falls back to 1; for example "0.1" renders at 1x.
            if (state == "login-modal" || state == "login-modal-register")
            {
                float modalScale = 1f;
                float parsedModal;
                if (args.Length > 3 && float.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out parsedModal) && parsedModal > 0.2f)
                    modalScale = parsedModal;
                AccountState previewAccount = new AccountState { Uid = "601314", PlayerName = "观测者", RememberPassword = true };
                using (LoginModalForm modal = new LoginModalForm(previewAccount, "123456", Release.Build, true, modalScale, null))
                {
                    if (state == "login-modal-register")
                        modal.SetRegisterMode(true);
                    using (Bitmap image = modal.RenderForTest())
                        image.Save(output, ImageFormat.Png);
                }
                return 0;
            }
            // For the main window the scale comes from args[4], with the same parsing and the same
            // 0.2 floor.
            float scale = 1f;
            float parsedScale;
            if (args.Length > 4 && float.TryParse(args[4], NumberStyles.Float, CultureInfo.InvariantCulture, out parsedScale) && parsedScale > 0.2f)
                scale = parsedScale;
            using (LauncherForm form = new LauncherForm(state, page, null, scale))
            {
                List<RectangleF> targets;
                // A preview does not need the hit targets that RenderForTest returns.
                using (Bitmap image = form.RenderForTest(out targets))
                    image.Save(output, ImageFormat.Png);
            }
            return 0;
        }

        // Archive verification: output (args[1]) is the archive, args[2] is its manifest and
        // args[3] is the report path. The manifest is read with the flag set to true, and
        // WalkArchive runs with a null stage. The report records zero extraction writes and sets
        // files to the manifest's file count plus one.
        if (args[0] == "--verify-archive")
        {
            string manifestPath = args[2];
            Stopwatch watch = Stopwatch.StartNew();
            InstallManifest archiveManifest = Installer.ReadManifest(File.ReadAllBytes(manifestPath), true);
            // The last argument is the pinned release manifest hash, passed in the position where
            // the self-test passes manifestHash.
            Installer.WalkArchive(output, archiveManifest, null, new QuietProgress(), CancellationToken.None, Release.ManifestHash);
            File.WriteAllText(args[3], Release.Json.Serialize(new
            {
                success = true,
                files = archiveManifest.files.Count + 1,
                elapsed_seconds = watch.Elapsed.TotalSeconds,
                archive = output,
                extraction_writes = 0
            }));
            return 0;
        }

        // CDN probe: output is the report path that Probe writes.
        if (args[0] == "--probe-cdn")
        {
            Probe(output).GetAwaiter().GetResult();
            return 0;
        }

        // Any other mode name fails here, before any temp directory is created.
        Installer.Require(args[0] == "--self-test", "Unknown option");
        // Every fixture lives in a fresh temp folder named CLT- plus the first 12 hex digits of a
        // new GUID. The folder must not already exist, so the recursive delete in finally only
        // removes what this run created.
        string root = Path.Combine(Path.GetTempPath(), "CLT-" + Guid.NewGuid().ToString("N").Substring(0, 12));
        Installer.Require(!Directory.Exists(root), "Test fixture directory already exists");
        Directory.CreateDirectory(root);
        try
        {
            // Paths SafePath must refuse: parent segments, rooted and drive-qualified forms, empty
            // segments, backslashes, colons, Windows reserved device names with or without an
            // extension (NUL, COM1, aux), and segments ending in a dot or a space. An ordinary
            // nested path must resolve under root.
            string[] hostilePaths = new string[] { "../escape", "/absolute", "a/../b", "a//b", "a\\b", "C:/a", "a:b", "NUL.txt", "a/COM1", "a/aux.bin", "a./b", "a /b" };
            foreach (string path in hostilePaths)
                Reject(() => { Installer.SafePath(root, path); }, "reject path " + path);
            Check(Installer.SafePath(root, "PRO_C/Content/Paks/test.ucas").StartsWith(root), "valid nested path");
            // NormalizeRoot must refuse a bare drive root as an install folder; this platform's
            // root is taken, since "C:\\" is no root outside Windows.
            Reject(() => { Installer.NormalizeRoot(Path.GetPathRoot(Path.GetTempPath())); }, "reject disk root");

            // The 131072-byte body counts 0 to 250 and repeats. That prime period never lines up
            // with the 32768-byte resume point, so resuming from the wrong offset writes wrong
            // bytes: offset 32768 holds 32768 % 251 = 138, while offset 0 holds 0.
            byte[] body = Enumerable.Range(0, 131072).Select(i => (byte)(i % 251)).ToArray();
            TestExistingInstallMigration(root, body);

            // Download, resume and hostile range responses.
            string cache = Path.Combine(root, "download.part");
            // FixtureHandler serves Body and records the offset of the last range request in
            // LastOffset. IgnoreRange and BadRange make it answer without honouring the range, or
            // with a wrong content range.
            FixtureHandler downloads = new FixtureHandler { Body = body };
            using (HttpClient client = Installer.Client(downloads))
            {
                // Download fills cache up to the expected length. When a 32768-byte partial is
                // already on disk, it must resume at exactly that offset and finish with the full
                // body.
                Installer.Download(client, cache, body.Length, new QuietProgress(), CancellationToken.None).GetAwaiter().GetResult();
                Check(File.ReadAllBytes(cache).SequenceEqual(body), "fresh download bytes");
                File.WriteAllBytes(cache, body.Take(32768).ToArray());
                Installer.Download(client, cache, body.Length, new QuietProgress(), CancellationToken.None).GetAwaiter().GetResult();
                Check(downloads.LastOffset == 32768L && File.ReadAllBytes(cache).SequenceEqual(body), "resume exact offset and bytes");
                // A 200 answer to a resume request must be refused without touching the partial.
                // The partial stays at 32768 bytes and is reused for the wrong-content-range case.
                File.WriteAllBytes(cache, body.Take(32768).ToArray());
                downloads.IgnoreRange = true;
                Action resume = () => { Installer.Download(client, cache, body.Length, new QuietProgress(), CancellationToken.None).GetAwaiter().GetResult(); };
                Reject(resume, "reject 200 on resume");
                Check(new FileInfo(cache).Length == 32768L, "bad response preserves partial");
                downloads.IgnoreRange = false;
                downloads.BadRange = true;
                Reject(resume, "reject wrong content range");
            }

            // Archive extraction, staged repair, traversal, corruption and cancellation.
            InstallManifest m = new InstallManifest
            {
                schema = 1, product_id = "LANSANOR-Chronicle-Windows", platform = "Win64", channel = "stable",
                build = 2026120901L, version = "test",
                files = new List<FileRecord> { new FileRecord { path = "PRO_C/test.bin", bytes = body.Length, sha256 = Installer.HashBytes(body) } }
            };
            // The manifest bytes go into the zip, and their hash is the last argument of every
            // WalkArchive call below.
            byte[] manifestBytes = Serialize(m);
            string manifestHash = Installer.HashBytes(manifestBytes);
            Dictionary<string, byte[]> zipFiles = new Dictionary<string, byte[]> { { "PRO_C/test.bin", body }, { "install-manifest.json", manifestBytes } };
            string goodZip = Path.Combine(root, "good.zip");
            string stage = Path.Combine(root, "stage");
            Directory.CreateDirectory(stage);
            FixtureZip(goodZip, zipFiles);
            // With a stage directory WalkArchive extracts and checks each listed file. The
            // unwrapped archive, whose entries lack the Windows/ prefix, must be refused; it is
            // walked with a null stage.
            Installer.WalkArchive(goodZip, m, stage, new QuietProgress(), CancellationToken.None, manifestHash);
            Check(File.ReadAllBytes(Path.Combine(stage, "PRO_C/test.bin")).SequenceEqual(body), "extract correct bytes");
            string unwrappedZip = Path.Combine(root, "unwrapped.zip");
            FixtureZip(unwrappedZip, zipFiles, "");
            Reject(() => { Installer.WalkArchive(unwrappedZip, m, null, new QuietProgress(), CancellationToken.None, manifestHash); },
                "reject payload outside the pinned archive directory");
            // A second walk over an already-complete stage must succeed. After the staged file is
            // zeroed, a third walk must restore the correct bytes.
            Installer.WalkArchive(goodZip, m, stage, new QuietProgress(), CancellationToken.None, manifestHash);
            Check(true, "resume verified extracted files");
            File.WriteAllBytes(Path.Combine(stage, "PRO_C/test.bin"), new byte[body.Length]);
            Installer.WalkArchive(goodZip, m, stage, new QuietProgress(), CancellationToken.None, manifestHash);
            Check(File.ReadAllBytes(Path.Combine(stage, "PRO_C/test.bin")).SequenceEqual(body), "repair corrupt staged file");
            // The traversal entry is named Windows/../escaped.bin. The walk must fail, and root,
            // the parent of stage, must not gain escaped.bin.
            zipFiles["../escaped.bin"] = body;
            string badZip = Path.Combine(root, "bad.zip");
            FixtureZip(badZip, zipFiles);
            Reject(() => { Installer.WalkArchive(badZip, m, stage, new QuietProgress(), CancellationToken.None, manifestHash); }, "reject zip traversal");
            Check(!File.Exists(Path.Combine(root, "escaped.bin")), "no writes outside staging");
            zipFiles.Remove("../escaped.bin");
            // Zero bytes of the right length give the entry its listed size but the wrong hash.
            zipFiles["PRO_C/test.bin"] = new byte[body.Length];
            string corruptZip = Path.Combine(root, "corrupt.zip");
            FixtureZip(corruptZip, zipFiles);
            Reject(() => { Installer.WalkArchive(corruptZip, m, null, new QuietProgress(), CancellationToken.None, manifestHash); }, "reject corrupted archive entry");
            // A token cancelled before the call must surface as OperationCanceledException, the
            // base type that TaskCanceledException also derives from.
            CancellationTokenSource cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            bool wasCancelled = false;
            try { Installer.WalkArchive(goodZip, m, stage, new QuietProgress(), cancelled.Token, manifestHash); }
            catch (OperationCanceledException) { wasCancelled = true; }
            Check(wasCancelled, "cancel extraction");
            // Reading these fixture manifest bytes with the flag set to true must be refused, and
            // the partly filled stage must not count as an install.
            Reject(() => { Installer.ReadManifest(manifestBytes, true); }, "reject unpinned install manifest");
            Check(!Installer.IsInstalled(stage), "incomplete install cannot launch");
            // An archive that holds the manifest but not the listed payload must be refused.
            zipFiles.Remove("PRO_C/test.bin");
            string missingZip = Path.Combine(root, "missing.zip");
            FixtureZip(missingZip, zipFiles);
            Reject(() => { Installer.WalkArchive(missingZip, m, null, new QuietProgress(), CancellationToken.None, manifestHash); }, "reject missing payload");
            // Install must refuse a folder that already holds unrelated files. It receives no HTTP
            // client, so the refusal happens before any network use, and keep.txt must be left
            // untouched.
            string occupied = Path.Combine(root, "occupied");
            Directory.CreateDirectory(occupied);
            string keep = Path.Combine(occupied, "keep.txt");
            File.WriteAllText(keep, "user data");
            Reject(() => { Installer.Install(occupied, new QuietProgress(), CancellationToken.None).GetAwaiter().GetResult(); },
                "refuse occupied install folder before network");
            Check(File.ReadAllText(keep) == "user data", "occupied folder preserved");

            // Runs the hotpatch, repair, news, legacy replace, multi-hop and vault tests inside
            // the same root.
            TestPatchRepairAndNews(root, body);
            TestSignInAndNews();

            // Adaptive scaling across common working areas and DPI settings.
            Tuple<string, Rectangle, float>[] screens = new Tuple<string, Rectangle, float>[]
            {
                Tuple.Create("640x480@100%", new Rectangle(0, 0, 640, 440), 1f),
                Tuple.Create("800x600@100%", new Rectangle(0, 0, 800, 560), 1f),
                Tuple.Create("1024x768@100%", new Rectangle(0, 0, 1024, 728), 1f),
                Tuple.Create("1280x720@100%", new Rectangle(0, 0, 1280, 680), 1f),
                Tuple.Create("1366x768@100%", new Rectangle(0, 0, 1366, 728), 1f),
                Tuple.Create("1366x768@125%", new Rectangle(0, 0, 1366, 720), 1.25f),
                Tuple.Create("1920x1080@100%", new Rectangle(0, 0, 1920, 1032), 1f),
                Tuple.Create("1920x1080@125%", new Rectangle(0, 0, 1920, 1020), 1.25f),
                Tuple.Create("1920x1080@150%", new Rectangle(0, 0, 1920, 1008), 1.5f),
                Tuple.Create("2560x1440@100%", new Rectangle(0, 0, 2560, 1392), 1f),
                Tuple.Create("2560x1440@150%", new Rectangle(0, 0, 2560, 1368), 1.5f),
                Tuple.Create("3840x2160@100%", new Rectangle(0, 0, 3840, 2112), 1f),
                Tuple.Create("3840x2160@200%", new Rectangle(0, 0, 3840, 2064), 2f),
                Tuple.Create("720x1280@100%", new Rectangle(0, 0, 720, 1240), 1f)
            };
            // Each entry is a label, a working area smaller than the label's nominal resolution,
            // and a DPI factor. A scale passes if the rounded scaled size fits. For 1100x640 on
            // the 640x440 area, 640/1100 ≈ 0.582 bounds the width and 440/640 = 0.6875 bounds the
            // height, so the scale must be at most about 0.582.
            foreach (Tuple<string, Rectangle, float> screen in screens)
            {
                float launcherScale = DpiHelper.ComputeAdaptiveScale(1100, 640, screen.Item2, screen.Item3);
                float loginScale = DpiHelper.ComputeAdaptiveScale(460, 568, screen.Item2, screen.Item3);
                Check((int)Math.Round(1100f * launcherScale) <= screen.Item2.Width && (int)Math.Round(640f * launcherScale) <= screen.Item2.Height,
                    "launcher fits working area on " + screen.Item1);
                Check((int)Math.Round(460f * loginScale) <= screen.Item2.Width && (int)Math.Round(568f * loginScale) <= screen.Item2.Height,
                    "login modal fits working area on " + screen.Item1);
            }
            // Beyond fitting, the login modal's scale is pinned: about 1 at 1920x1032, above 1.3
            // at 2560x1392, above 1.95 at 3840x2112, and below 0.95 at 800x560, even though
            // 560/568 ≈ 0.986 would still fit.
            Check(Math.Abs(DpiHelper.ComputeAdaptiveScale(460, 568, new Rectangle(0, 0, 1920, 1032), 1f) - 1f) < 0.01f, "login modal stays 1.0x at 1080p 100%");
            Check(DpiHelper.ComputeAdaptiveScale(460, 568, new Rectangle(0, 0, 2560, 1392), 1f) > 1.3f, "login modal adapts up on 2K 100%");
            Check(DpiHelper.ComputeAdaptiveScale(460, 568, new Rectangle(0, 0, 3840, 2112), 1f) > 1.95f, "login modal adapts up on 4K 100%");
            Check(DpiHelper.ComputeAdaptiveScale(460, 568, new Rectangle(0, 0, 800, 560), 1f) < 0.95f, "login modal scales down cleanly on 800x600");
            // The owner rectangle at (1800, 900) runs past the 1920x1032 area. Centring a 460x568
            // box on it would give X = 1800 + 200 - 230 = 1770 and Y = 900 + 200 - 284 = 816,
            // whose far edges land at 2230 and 1384, so CenteredIn must clamp both.
            Point centered = DpiHelper.CenteredIn(new Size(460, 568), new Rectangle(1800, 900, 400, 400), new Rectangle(0, 0, 1920, 1032));
            Check(centered.X >= 0 && centered.Y >= 0 && centered.X + 460 <= 1920 && centered.Y + 568 <= 1032,
                "centered modal clamps strictly inside working area");

            // Login modal layout at every scale, in sign-in and register mode.
            Size maxTrack = SystemInformation.MaxWindowTrackSize;
            // For each scale and both modes, the bitmap must measure round(460 × scale) by
            // round(568 × scale), capped by the system's maximum window tracking size; at 0.75
            // that is 345x426.
            foreach (float scale in new float[] { 0.75f, 1f, 1.25f, 1.5f, 1.75f, 2f })
            {
                foreach (bool register in new bool[] { false, true })
                {
                    AccountState modalAccount = new AccountState { Uid = "601314", PlayerName = "观测者", RememberPassword = true };
                    using (LoginModalForm modal = new LoginModalForm(modalAccount, "123456", 2026120901L, true, scale, null))
                    {
                        if (register)
                            modal.SetRegisterMode(true);
                        List<Rectangle> controls;
                        using (Bitmap image = modal.RenderForTest(out controls))
                        {
                            int expectedWidth = Math.Min((int)Math.Round(460f * scale), maxTrack.Width);
                            int expectedHeight = Math.Min((int)Math.Round(568f * scale), maxTrack.Height);
                            Check(image.Width == expectedWidth && image.Height == expectedHeight,
                                "login modal renders exact scaled size " + scale + " reg=" + register);
                            // RenderForTest reports the visible control rectangles in rendered
                            // pixels. At least ten are expected, each must lie inside the bitmap,
                            // and no pair may intersect; every pair is checked.
                            Check(controls.Count >= 10,
                                "login modal has expected visible controls " + scale + " reg=" + register);
                            // LastChronicleBounds is the wordmark's drawn rectangle, which must
                            // stay within the band from 60 to 402 across and 92 to 176 down,
                            // scaled by the current factor.
                            RectangleF wordmark = modal.LastChronicleBounds;
                            Check(wordmark.Width > 0f && wordmark.Height > 0f && wordmark.Left >= 60f * scale && wordmark.Right <= 402f * scale
                                  && wordmark.Top >= 92f * scale && wordmark.Bottom <= 176f * scale,
                                "login modal CHRONICLE wordmark stays strictly inside title band at scale " + scale + " reg=" + register);
                            foreach (Rectangle control in controls)
                            {
                                Check(control.Left >= 0 && control.Top >= 0 && control.Right <= expectedWidth && control.Bottom <= expectedHeight,
                                    "login modal control inside bounds " + scale + " reg=" + register);
                            }
                            for (int first = 0; first < controls.Count; first++)
                            {
                                for (int second = first + 1; second < controls.Count; second++)
                                {
                                    Check(!controls[first].IntersectsWith(controls[second]),
                                        "login modal controls do not overlap " + scale + " reg=" + register);
                                }
                            }
                        }
                    }
                }
            }

            // Close-to-tray settings and behaviour.
            LauncherSettings legacySettings = Release.Json.Deserialize<LauncherSettings>("{\"install_root\":\"C:\\\\Game\",\"keep_open\":false}");
            // Settings JSON without close_to_tray must deserialize with CloseToTray set to true,
            // while an explicit false is kept.
            Check(legacySettings != null && legacySettings.CloseToTray, "legacy settings default close_to_tray to true");
            LauncherSettings explicitSettings = Release.Json.Deserialize<LauncherSettings>("{\"install_root\":\"C:\\\\Game\",\"keep_open\":false,\"close_to_tray\":false}");
            Check(explicitSettings != null && !explicitSettings.CloseToTray, "explicit close_to_tray=false is respected");
            // ShouldMinimizeToTrayOnClose decides per CloseReason. While close-to-tray is on, user
            // and programmatic closes go to the tray, but a Windows shutdown never does. Setting
            // the allow-exit flag, or turning close-to-tray off, lets a user close go through.
            using (LauncherForm settingsForm = new LauncherForm(null, "settings", null, 1f))
            {
                settingsForm.SetCloseToTrayForTest(true);
                Check(settingsForm.ShouldMinimizeToTrayOnClose(CloseReason.UserClosing), "closing launcher defaults to minimizing to tray");
                Check(settingsForm.ShouldMinimizeToTrayOnClose(CloseReason.None), "programmatic close without exit flag also minimizes to tray");
                Check(!settingsForm.ShouldMinimizeToTrayOnClose(CloseReason.WindowsShutDown), "OS shutdown is never blocked by close-to-tray");
                List<RectangleF> settingsTargets;
                using (Bitmap image = settingsForm.RenderForTest(out settingsTargets))
                    Check(image.Width == 1100, "live launcher rendered for close button test");
                // The point (1065, 31) is in logical 1100-wide coordinates near the top-right
                // corner. The click must hide the form to the tray without disposing it.
                settingsForm.HandleLogicalClickForTest(new PointF(1065f, 31f));
                Check(!settingsForm.IsDisposed && settingsForm.IsHiddenToTrayForTest,
                    "clicking top-right X button minimizes launcher directly to system tray without closing");
                settingsForm.SetAllowExitForTest(true);
                Check(!settingsForm.ShouldMinimizeToTrayOnClose(CloseReason.UserClosing), "explicit tray exit bypasses minimize-to-tray");
                settingsForm.SetAllowExitForTest(false);
                settingsForm.SetCloseToTrayForTest(false);
                Check(!settingsForm.ShouldMinimizeToTrayOnClose(CloseReason.UserClosing), "disabling close-to-tray allows direct close");
            }

            // News overlay click handling.
            using (LauncherForm newsForm = new LauncherForm("ready", "news", null, 1f))
            {
                List<RectangleF> newsTargets;
                using (Bitmap image = newsForm.RenderForTest(out newsTargets))
                    Check(image.Width == 1100, "news overlay rendered before click test");
                // The news page opens with the announcement card expanded. A click at (500, 560)
                // falls inside the card and keeps the page; a click at (920, 300) lies outside and
                // returns to Home.
                Check(newsForm.CurrentPageForTest == LauncherPage.News, "starts on expanded news page");
                newsForm.HandleLogicalClickForTest(new PointF(500f, 560f));
                Check(newsForm.CurrentPageForTest == LauncherPage.News, "clicking inside announcement card keeps news expanded");
                newsForm.HandleLogicalClickForTest(new PointF(920f, 300f));
                Check(newsForm.CurrentPageForTest == LauncherPage.Home, "clicking outside announcement card closes back to home");
            }

            // The cache-busted URL must be the base URL followed by ?t= and at least three more
            // characters, which is what the bound of base length + 5 works out to.
            string newsUrl = News.BuildCacheBustedUrl("https://download.chronicle.example/launcher/news.json");
            Check(newsUrl.StartsWith("https://download.chronicle.example/launcher/news.json?t=", StringComparison.Ordinal)
                  && newsUrl.Length > "https://download.chronicle.example/launcher/news.json".Length + 5,
                "news auto-fetch appends cache-busting timestamp");

            // Launcher self-update manifest, check, staging and apply script.
            byte[] launcherBody = Enumerable.Range(0, 65536).Select(i => (byte)(i * 31 % 251)).ToArray();
            byte[] launcherConfig = Encoding.UTF8.GetBytes("<configuration/>");
            string launcherManifestUrl = "https://download.chronicle.example/launcher/launcher-manifest.json";
            string exeUrl = "https://download.chronicle.example/launcher/ChronicleLauncher.exe";
            string configUrl = "https://download.chronicle.example/launcher/ChronicleLauncher.exe.config";
            // A launcher manifest announcing a newer launcher build, 2026120904, with exe and
            // config URLs on the manifest's host, each with a hash and size. The two refusals
            // change the exe host and the product id.
            string lManifest = Release.Json.Serialize(new Dictionary<string, object>
            {
                {"schema", 1}, {"product_id", "LANSANOR-Chronicle-Launcher-Windows"}, {"platform", "Win64"}, {"channel", "stable"},
                {"launcher_build", 2026120904L}, {"version", "2.2.0"}, {"url", exeUrl},
                {"sha256", Installer.HashBytes(launcherBody)}, {"bytes", launcherBody.Length},
                {"config_url", configUrl}, {"config_sha256", Installer.HashBytes(launcherConfig)}, {"config_bytes", launcherConfig.Length},
                {"notes", "测试启动器自检更新"}
            });
            LauncherRelease release = LauncherUpdater.ParseManifest(lManifest, launcherManifestUrl, "stable");
            Check(release.launcher_build == 2026120904L && release.version == "2.2.0" && release.bytes == launcherBody.Length,
                "parse valid launcher self-update manifest");
            Reject(() => { LauncherUpdater.ParseManifest(lManifest.Replace(exeUrl, "https://evil.example/ChronicleLauncher.exe"), launcherManifestUrl, "stable"); },
                "reject cross-origin launcher binary URL");
            Reject(() => { LauncherUpdater.ParseManifest(lManifest.Replace("LANSANOR-Chronicle-Launcher-Windows", "WrongProduct"), launcherManifestUrl, "stable"); },
                "reject wrong launcher product_id");
            RouteHandler launcherRoutes = new RouteHandler();
            launcherRoutes.Routes[launcherManifestUrl] = Encoding.UTF8.GetBytes(lManifest);
            launcherRoutes.Routes[exeUrl] = launcherBody;
            launcherRoutes.Routes[configUrl] = launcherConfig;
            using (HttpClient lClient = Installer.Client(launcherRoutes))
            {
                // CheckAsync compares the manifest's launcher_build with the build passed in:
                // 2026120903 yields Available and 2026120904 yields UpToDate.
                LauncherUpdateResult updRes = LauncherUpdater.CheckAsync(lClient, 2026120903L, CancellationToken.None, launcherManifestUrl, false).GetAwaiter().GetResult();
                Check(updRes.Status == LauncherUpdateStatus.Available && updRes.ReleaseInfo.launcher_build == 2026120904L,
                    "launcher self-update check detects newer launcher build");
                LauncherUpdateResult current = LauncherUpdater.CheckAsync(lClient, 2026120904L, CancellationToken.None, launcherManifestUrl, false).GetAwaiter().GetResult();
                Check(current.Status == LauncherUpdateStatus.UpToDate, "launcher self-update reports up-to-date when build matches");
                string launcherStage = Path.Combine(root, "launcher-stage");
                // DownloadAndStageAsync downloads both files into launcherStage and returns their
                // paths. Once the route serves reversed exe bytes, a fresh stage must be refused
                // because the hash no longer matches.
                StagedLauncherUpdate staged = LauncherUpdater.DownloadAndStageAsync(lClient, updRes.ReleaseInfo, launcherStage, new QuietProgress(), CancellationToken.None).GetAwaiter().GetResult();
                Check(File.ReadAllBytes(staged.ExePath).SequenceEqual(launcherBody) && File.ReadAllBytes(staged.ConfigPath).SequenceEqual(launcherConfig),
                    "launcher self-update downloads and verifies exe and config");
                launcherRoutes.Routes[exeUrl] = launcherBody.Reverse().ToArray();
                string badStage = Path.Combine(root, "launcher-stage-bad");
                Reject(() => { LauncherUpdater.DownloadAndStageAsync(lClient, updRes.ReleaseInfo, badStage, new QuietProgress(), CancellationToken.None).GetAwaiter().GetResult(); },
                    "launcher self-update rejects SHA-256 mismatch");
                // BuildApplyScript takes a process id and several paths, one of them with
                // non-ASCII characters. The script must mention Replace-Atomic, the id and the
                // launcher file name.
                string script = LauncherUpdater.BuildApplyScript(12345, "C:\\用户\\测试\\ChronicleLauncher.exe", staged.ExePath, staged.ConfigPath, "D:\\LANSANOR\\ChronicleLauncher.exe");
                Check(script.Contains("Replace-Atomic") && script.Contains("12345") && script.Contains("ChronicleLauncher.exe"),
                    "launcher self-update generates atomic PowerShell swap script with Unicode path support");
            }

            // Custom UI render size and hit targets across DPI scales.
            foreach (float scale in new float[] { 1f, 1.5f, 2f })
            {
                // Nine state/page pairs, each rendered at scales 1, 1.5 and 2.
                Tuple<string, string>[] views = new Tuple<string, string>[]
                {
                    Tuple.Create("not-installed", "home"),
                    Tuple.Create("downloading", "home"),
                    Tuple.Create("update", "home"),
                    Tuple.Create("ready", "home"),
                    Tuple.Create("signed-in", "home"),
                    Tuple.Create("account-menu", "home"),
                    Tuple.Create("menu", "home"),
                    Tuple.Create("ready", "news"),
                    Tuple.Create("ready", "settings")
                };
                foreach (Tuple<string, string> view in views)
                {
                    using (LauncherForm viewForm = new LauncherForm(view.Item1, view.Item2, null, scale))
                    {
                        List<RectangleF> hitTargets;
                        using (Bitmap image = viewForm.RenderForTest(out hitTargets))
                        {
                            // The bitmap grows with the scale, for example 1650x960 at 1.5. Hit
                            // targets are compared against the unscaled 1100x640 bounds plus half
                            // a pixel, so RenderForTest must report them in logical coordinates.
                            Check(image.Width == (int)Math.Round(1100f * scale) && image.Height == (int)Math.Round(640f * scale),
                                "launcher renders exact scaled size " + scale + " " + view.Item1);
                            bool targetsFit = hitTargets.Count > 0
                                && hitTargets.All(r => r.Left >= 0f && r.Top >= 0f && r.Right <= 1100.5f && r.Bottom <= 640.5f);
                            Check(targetsFit,
                                "launcher hit targets fit at DPI scale " + scale + " " + view.Item1 + "/" + view.Item2);
                        }
                    }
                }
            }

            // The report lists the check count and the temp root path; the finally block deletes
            // that root right after.
            File.WriteAllText(output, Release.Json.Serialize(new
            {
                success = true,
                checks = count,
                tests = "download, resume, hostile ranges, extraction, staged repair, traversal, corruption, cancellation, pinned manifest, existing 2302/2303/2304 migration, hotpatch feed/apply/rollback, ranged HTTP repair, news parser, adaptive resolution/DPI scaling & non-overlapping login modal layout, custom UI render & hit bounds across DPI scales",
                temporary_root = root
            }));
            return 0;
        }
        finally
        {
            // Cleanup runs on both success and failure, but only after confirming,
            // case-insensitively, that root lies under the temp directory; a root elsewhere stops
            // the run instead of being deleted recursively. StagedBytes is called on root before
            // the delete.
            Installer.Require(root.StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase), "Unsafe test cleanup");
            Installer.StagedBytes(root);
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Makes three real HTTPS requests through Installer.Client with no custom handler. First it
    /// fetches the install manifest and reads it with the flag set to true, then it fetches two
    /// consecutive 262144-byte ranges of the release archive. Each range response goes through
    /// ValidateResponse with its start, end and an expected total length, and must hold exactly
    /// 262144 bytes. The ranges are written to report + ".range" and a JSON summary to report.
    /// </summary>
    private static async Task Probe(string report)
    {
        long bytesRead = 0;
        using (HttpClient client = Installer.Client(null))
        {
            byte[] manifest = await Installer.GetManifest(client, CancellationToken.None);
            Installer.ReadManifest(manifest, true);
            bytesRead += manifest.Length;
            using (MemoryStream ranges = new MemoryStream())
            {
                for (int chunkIndex = 0; chunkIndex < 2; chunkIndex++)
                {
                    // Chunk 0 requests bytes 0-262143 and chunk 1 requests 262144-524287. HTTP
                    // ranges are inclusive, so each chunk is 262144 bytes and range_bytes totals
                    // 524288.
                    long start = chunkIndex * 262144L;
                    long end = start + 262143L;
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, Release.ArchiveUrl))
                    {
                        request.Headers.Range = new RangeHeaderValue(start, end);
                        // ResponseHeadersRead lets the status and headers be validated before the
                        // body is read.
                        using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                        {
                            Installer.ValidateResponse(response, start, Release.ArchiveBytes, end);
                            byte[] chunk = await response.Content.ReadAsByteArrayAsync();
                            Check(chunk.Length == 262144, "bounded CDN range");
                            ranges.Write(chunk, 0, chunk.Length);
                            bytesRead += chunk.Length;
                        }
                    }
                }
                File.WriteAllBytes(report + ".range", ranges.ToArray());
                // https_requests is fixed at 3: the manifest plus the two ranges.
                File.WriteAllText(report, Release.Json.Serialize(new
                {
                    success = true,
                    https_requests = 3,
                    bytes_read = bytesRead,
                    range_bytes = ranges.Length,
                    range_sha256 = Installer.HashBytes(ranges.ToArray()),
                    full_archive_downloaded = false
                }));
            }
        }
    }
}
