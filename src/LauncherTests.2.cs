/*
 * Runs the launcher's command-line test modes: a PNG render of the launcher form, verification of
 * an archive against a pinned manifest hash, a live ranged probe of the public archive, and the
 * self-test suite. The self-test builds throwaway fixtures under a new temp folder and runs
 * Installer's path checks, existing-install feed migration, resumable download, archive extraction
 * and install guards against them, plus LauncherForm layout checks. Every assertion goes through
 * Check, which bumps the shared count reported at the end; Reject treats only an IOException as
 * the expected refusal. The temp folder is deleted in a finally block once its location under the
 * temp path is confirmed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Http;

internal static class LauncherTests {
	const string Product="PRO-C-Chronicle-Windows";
	const string GameExe="PRO_C/Binaries/Win64/PRO_C-Win64-Shipping.exe";
	const string ManifestFile="install-manifest.json";
	const string OfficialManifestUrl="https://files.example/updates/windows/stable/manifest.json";
	const string CompatibleFeedA="https://files.example/updates/windows/from-2026102302/manifest.json";
	const string CompatibleFeedB="https://files.example/updates/windows/from-2026102303/manifest.json";
	const string CurrentFeedA="https://files.example/updates/windows/from-2026102503/manifest.json";
	const string PublicArchiveUrl="https://files.example/windows/releases/2026112001/PRO-C_Chronicle_Competition_Win64_20261120.zip";
	/// <summary>
	/// Total archive length handed to ValidateResponse in Probe, so each ranged reply is checked
	/// against the full size rather than the slice size.
	/// </summary>
	const long ArchiveBytes=10580861620L;
	/// <summary>
	/// The migration test expects build A to map to CompatibleFeedA, B to CompatibleFeedB, and
	/// BaselineBuild to keep or restore the official feed; FreshBuild is the build of the self-test
	/// extraction manifest.
	/// </summary>
	const long CompatibleFeedBuildA=2026102302L, CompatibleFeedBuildB=2026102303L, BaselineBuild=2026102304L, FreshBuild=2026112001L;
	/// <summary>
	/// Number of checks that passed in this process, written into the self-test report; static, so
	/// it accumulates over every helper call in the run.
	/// </summary>
	static int count;
	/// <summary>
	/// count only increases after Installer.Require returns, so a failing check never adds to the
	/// total.
	/// </summary>
	static void Check(bool value, string name){ Installer.Require(value, "TEST FAILED: "+name); count++; }
	/// <summary>
	/// A normal return gives false to Check, and any exception other than IOException escapes and
	/// aborts the run instead of counting as a rejection.
	/// </summary>
	static void Reject(Action action, string name){ bool ok=false; try{ action(); } catch(IOException){ ok=true; } Check(ok,name); }
	/// <summary>
	/// The same bytes are both written to disk and hashed for the pin, so the pinned hash matches
	/// this exact serialization.
	/// </summary>
	static byte[] Serialize(InstallManifest manifest){ return System.Text.Encoding.UTF8.GetBytes(Release.Json.Serialize(manifest)); }
	/// <summary>
	/// Keys are used verbatim after the prefix, so a key like "../escaped.bin" yields a traversal
	/// entry; an empty prefix builds the unwrapped archive that must be refused.
	/// </summary>
	static void FixtureZip(string path, System.Collections.Generic.Dictionary<string,byte[]> files, string prefix="Windows/"){
		using(var zip=System.IO.Compression.ZipFile.Open(path,System.IO.Compression.ZipArchiveMode.Create)) foreach(var f in files) using(var s=zip.CreateEntry(prefix+f.Key).Open()) s.Write(f.Value,0,f.Value.Length);
	}
	/// <summary>
	/// Builds a fake existing install with both executables, a bundled config and a save file, then
	/// runs feed migration for each supported build and checks that nothing else changes.
	/// </summary>
	static void TestExistingInstallMigration(string root, byte[] body) {
		string game = Path.Combine(root, "existing-game");
		Directory.CreateDirectory(Path.Combine(game, "PRO_C/Binaries/Win64"));
		Directory.CreateDirectory(Path.Combine(game, "PRO_C/Config"));
		Directory.CreateDirectory(Path.Combine(game, "PRO_C/Saved"));
		File.WriteAllBytes(Path.Combine(game, "PRO_C.exe"), body);
		File.WriteAllBytes(Path.Combine(game, "PRO_C/Binaries/Win64/PRO_C-Win64-Shipping.exe"), body);
		string config = Path.Combine(game, "PRO_C/Config/UserGame.ini");
		string save = Path.Combine(game, "PRO_C/Saved/keep.json");
		File.WriteAllText(save, "private test save");
		// Has an unrelated ManifestUrl in [Other], a trailing comment after the quoted feed and a
		// later section, so any edit outside the feed value shows up as a mismatch.
		string original = "; preserve comment\r\n[Other]\r\nManifestUrl=custom-value\r\nFakeCredential=test-only\r\n\r\n[Chronicle.Update]\r\nManifestUrl=\"https://files.example/updates/windows/stable/manifest.json\" ; keep this\r\nChannel=stable\r\nAllowUnpublishedFeed=False\r\n[Last]\r\nQuality=2\r\n";
		// The config record carries the hash of the original text, which matches because the loop
		// rewrites the file as BOM-less UTF-8 before each migration.
		var manifest = new InstallManifest {
			schema = 1, product_id = Product, platform = "Win64", channel = "stable", version = "test",
			files = new System.Collections.Generic.List<FileRecord> {
				new FileRecord { path = "PRO_C.exe", bytes = body.Length, sha256 = Installer.HashBytes(body) },
				new FileRecord { path = GameExe, bytes = body.Length, sha256 = Installer.HashBytes(body) },
				new FileRecord { path = "PRO_C/Config/UserGame.ini", bytes = System.Text.Encoding.UTF8.GetByteCount(original), sha256 = Installer.HashBytes(System.Text.Encoding.UTF8.GetBytes(original)) }
			}
		};
		foreach (long build in new[] { CompatibleFeedBuildA, CompatibleFeedBuildB, BaselineBuild }) {
			manifest.build = build;
			var bytes = Serialize(manifest);
			File.WriteAllBytes(Path.Combine(game, "install-manifest.json"), bytes);
			// Restores the pristine config on every pass so the previous build's migration cannot
			// leak into the next comparison.
			File.WriteAllText(config, original, new System.Text.UTF8Encoding(false));
			Check(Installer.IsInstalled(game), "recognize existing build "+build+" independently of pinned fresh install");
			Installer.VerifyLaunch(game);
			Installer.ConfigureUpdateFeed(game);
			// Only the URL text is swapped, keeping quotes and the trailing comment; for example
			// build B expects the official URL replaced by CompatibleFeedB and every other byte
			// unchanged.
			string expectedIni = build == CompatibleFeedBuildA
				? original.Replace(OfficialManifestUrl, CompatibleFeedA)
				: build == CompatibleFeedBuildB
				? original.Replace(OfficialManifestUrl, CompatibleFeedB)
				: original;
			Check(File.ReadAllText(config) == expectedIni, "select exact compatible feed and preserve other INI settings for "+build);
			// A second run over already-migrated text must leave it identical.
			Installer.ConfigureUpdateFeed(game);
			Check(File.ReadAllText(config) == expectedIni, "feed migration is idempotent for "+build);
			Check(File.ReadAllBytes(Path.Combine(game, ManifestFile)).SequenceEqual(bytes), "migration preserves baseline manifest SHA for "+build);
			Check(File.ReadAllBytes(Path.Combine(game, "PRO_C.exe")).SequenceEqual(body) && File.ReadAllText(save)=="private test save", "migration preserves executable and save for "+build);
		}
		manifest.build = BaselineBuild;
		File.WriteAllBytes(Path.Combine(game, ManifestFile), Serialize(manifest));
		// With the manifest at the baseline build, each legacy feed, including CurrentFeedA, is
		// expected to be rewritten back to the official URL.
		foreach (string legacy in new[] { CompatibleFeedA, CompatibleFeedB, CurrentFeedA }) {
			string legacyIni = original.Replace(OfficialManifestUrl, legacy);
			// UTF-8, UTF-16 LE and UTF-16 BE, each with a BOM; WriteAllText emits the preamble, so
			// the expected bytes are the preamble followed by the encoded original text.
			foreach (var encoding in new System.Text.Encoding[] { new System.Text.UTF8Encoding(true, true), new System.Text.UnicodeEncoding(false, true, true), new System.Text.UnicodeEncoding(true, true, true) }) {
				File.WriteAllText(config, legacyIni, encoding);
				Installer.ConfigureUpdateFeed(game);
				var expected = encoding.GetPreamble().Concat(encoding.GetBytes(original)).ToArray();
				Check(File.ReadAllBytes(config).SequenceEqual(expected), "updated build restores canonical feed preserving BOM and encoding "+encoding.WebName);
			}
		}
		// A URL outside the known set must raise an IOException and leave the file byte-for-byte
		// as written.
		string custom = original.Replace(OfficialManifestUrl, "https://custom.example/manifest.json");
		File.WriteAllText(config, custom, new System.Text.UTF8Encoding(false));
		Reject(() => Installer.ConfigureUpdateFeed(game), "refuse to overwrite custom feed");
		Check(File.ReadAllText(config) == custom, "custom feed remains untouched after rejection");
		// The baseline manifest still lists the config, so removing it must make migration fail
		// rather than create one.
		File.Delete(config);
		Reject(() => Installer.ConfigureUpdateFeed(game), "older install still requires its bundled config");
		// Raising the build to the fresh value and dropping the config record (index 2) makes the
		// install look fresh, where a missing config is expected to be written with the official
		// quoted feed.
		manifest.build = 2026112001L;
		manifest.files.RemoveAt(2);
		File.WriteAllBytes(Path.Combine(game, ManifestFile), Serialize(manifest));
		Installer.VerifyLaunch(game);
		Installer.ConfigureUpdateFeed(game);
		string freshIni = File.ReadAllText(config);
		Check(freshIni.Contains("ManifestUrl=\"" + OfficialManifestUrl + "\""), "fresh install uses the official stable feed");
		Installer.ConfigureUpdateFeed(game);
		Check(File.ReadAllText(config) == freshIni, "fresh install update configuration is idempotent");
		// Direct text-level checks of UpdateFeedIni: a second update section, a second ManifestUrl
		// key in the section, no update section at all, and a query appended to the official URL
		// must each be refused.
		Reject(() => Installer.UpdateFeedIni(original + "[Chronicle.Update]\nManifestUrl=\"" + OfficialManifestUrl + "\"\n", CompatibleFeedBuildB), "reject duplicate update sections");
		Reject(() => Installer.UpdateFeedIni(original.Replace("Channel=stable", "ManifestUrl=\"" + OfficialManifestUrl + "\"\r\nChannel=stable"), CompatibleFeedBuildB), "reject duplicate feed keys");
		Reject(() => Installer.UpdateFeedIni("[Other]\nValue=1\n", CompatibleFeedBuildB), "reject missing official update config");
		Reject(() => Installer.UpdateFeedIni(original.Replace(OfficialManifestUrl, OfficialManifestUrl + "?redirect=https://other.example/"), CompatibleFeedBuildB), "reject altered query or origin in feed");
		// One below CompatibleFeedBuildA, so the install falls below every migrated build and must
		// not be reported as installed.
		manifest.build = 2026102301L;
		File.WriteAllBytes(Path.Combine(game, ManifestFile), Serialize(manifest));
		Check(!Installer.IsInstalled(game), "reject unsupported old install below migration baseline");
	}
	internal static int Run(string[] args) {
		// args[1] overrides the output path; each mode reuses it differently, as the PNG, the
		// verified archive, the probe report or the self-test report.
		string report = args.Length>1 ? Path.GetFullPath(args[1]) : Path.GetFullPath("launcher-test-result.json");
		if(args[0]=="--render-preview"){
			Application.EnableVisualStyles();
			using(var form=new LauncherForm())
			using(var bitmap=new Bitmap(form.Width,form.Height)){
				form.CreateControl();
				using(var graphics=Graphics.FromImage(bitmap)){
					graphics.Clear(form.BackColor);
					// Each child is drawn into its own bitmap and pasted at its position, since
					// the canvas has only been cleared to the form colour.
					foreach(Control child in form.Controls) using(var part=new Bitmap(child.Width,child.Height)){ child.CreateControl(); child.DrawToBitmap(part,new Rectangle(0,0,part.Width,part.Height)); graphics.DrawImageUnscaled(part,child.Left,child.Top); }
				}
				bitmap.Save(report,ImageFormat.Png);
			}
			return 0;
		}
		if(args[0]=="--verify-archive"){
			// args[2] names the archive whose manifest is read with pinning, and args[3] receives
			// the JSON result.
			string archive=args[2]; var timer=Stopwatch.StartNew();
			var manifest=Installer.ReadManifest(File.ReadAllBytes(archive),true);
			Installer.WalkArchive(report,manifest,null,new QuietProgress(),CancellationToken.None,"7fb7642428c0f61490ad47b15492e534e528d6bb5a98bae550fe7afd950c9ffe");
			File.WriteAllText(args[3],Release.Json.Serialize(new {passed=true,entries=manifest.files.Count+1,seconds=timer.Elapsed.TotalSeconds,destination=report,bytes=0}));
			return 0;
		}
		if(args[0]=="--probe-cdn"){ Probe(report).GetAwaiter().GetResult(); return 0; }
		Installer.Require(args[0]=="--self-test","Unknown option");
		// Twelve hex characters from a new GUID; requiring the folder to be absent keeps the
		// recursive delete in finally from touching existing data.
		string root=Path.Combine(Path.GetTempPath(),"CLT-"+Guid.NewGuid().ToString("N").Substring(0,12)); Installer.Require(!Directory.Exists(root),"Test fixture directory already exists"); Directory.CreateDirectory(root);
		try{
			// Each path mixes traversal, rooting, empty segments, backslashes, drive or colon
			// forms, reserved device names, or trailing dots or spaces, and every one must be
			// refused.
			foreach(var path in new[]{"../escape","/absolute","a/../b","a//b","a\\b","C:/a","a:b","NUL.txt","a/COM1","a/aux.bin","a./b","a /b"}) Reject(()=>Installer.SafePath(root,path),"reject path "+path);
			Check(Installer.SafePath(root,"PRO_C/Content/Paks/test.ucas").StartsWith(root),"valid nested path");
			Reject(()=>Installer.NormalizeRoot("C:\\"),"reject disk root");
			// 131072 bytes cycling 0 to 250; since 32768 mod 251 is 138, a resume from the wrong
			// offset produces visibly different bytes.
			byte[] body=Enumerable.Range(0,131072).Select(i=>(byte)(i%251)).ToArray();
			TestExistingInstallMigration(root,body);
			string cache=Path.Combine(root,"download.part"); var handler=new FixtureHandler{Body=body};
			Action resume=null; Action badResumeStatus=null;
			using(var client=Installer.Client(handler)){
				Installer.Download(client,cache,body.Length,new QuietProgress(),CancellationToken.None).GetAwaiter().GetResult();
				Check(File.ReadAllBytes(cache).SequenceEqual(body),"fresh download bytes");
				// Truncating the cache to 32768 bytes makes Download resume; the handler must
				// record that exact offset and the file must end equal to body.
				File.WriteAllBytes(cache,body.Take(32768).ToArray());
				Installer.Download(client,cache,body.Length,new QuietProgress(),CancellationToken.None).GetAwaiter().GetResult();
				Check(handler.LastOffset==32768 && File.ReadAllBytes(cache).SequenceEqual(body),"resume exact offset and bytes");
				// With the handler ignoring Range, the resumed request must fail and the
				// 32768-byte partial must remain untouched.
				File.WriteAllBytes(cache,body.Take(32768).ToArray()); handler.IgnoreRange=true; if(resume==null) resume=()=>Installer.Download(client,cache,body.Length,new QuietProgress(),CancellationToken.None).GetAwaiter().GetResult(); Reject(resume,"reject 200 on resume"); Check(new FileInfo(cache).Length==32768,"bad response preserves partial");
				// A mismatched content range must also be refused on resume.
				handler.IgnoreRange=false; handler.BadRange=true; if(badResumeStatus==null) badResumeStatus=()=>Installer.Download(client,cache,body.Length,new QuietProgress(),CancellationToken.None).GetAwaiter().GetResult(); Reject(badResumeStatus,"reject wrong content range");
			}
			var manifest=new InstallManifest{ schema=1,product_id=Product,platform="Win64",channel="stable",build=FreshBuild,version="test",files=new System.Collections.Generic.List<FileRecord>{new FileRecord{path="PRO_C/test.bin",bytes=body.Length,sha256=Installer.HashBytes(body)}}};
			var manifestBytes=Serialize(manifest);
			var manifestHash=Installer.HashBytes(manifestBytes);
			var files=new System.Collections.Generic.Dictionary<string,byte[]>{{"PRO_C/test.bin",body},{ManifestFile,manifestBytes}};
			string good=Path.Combine(root,"good.zip"); string stage=Path.Combine(root,"stage"); Directory.CreateDirectory(stage); FixtureZip(good,files);
			// Extracts the single payload into stage and compares it with body.
			Installer.WalkArchive(good,manifest,stage,new QuietProgress(),CancellationToken.None,manifestHash); Check(File.ReadAllBytes(Path.Combine(stage,"PRO_C/test.bin")).SequenceEqual(body),"extract correct bytes");
			string unwrappedZip=Path.Combine(root,"unwrapped.zip"); FixtureZip(unwrappedZip,files,"");
			// Entries lacking the default prefix must be refused even though names and contents
			// match the manifest.
			Reject(()=>Installer.WalkArchive(unwrappedZip,manifest,null,new QuietProgress(),CancellationToken.None,manifestHash),"reject payload outside the pinned archive directory");
			// Running again over already-extracted files must succeed without error.
			Installer.WalkArchive(good,manifest,stage,new QuietProgress(),CancellationToken.None,manifestHash); Check(true,"resume verified extracted files");
			// Zeroing the staged file and rerunning must restore the correct bytes.
			File.WriteAllBytes(Path.Combine(stage,"PRO_C/test.bin"),new byte[body.Length]); Installer.WalkArchive(good,manifest,stage,new QuietProgress(),CancellationToken.None,manifestHash); Check(File.ReadAllBytes(Path.Combine(stage,"PRO_C/test.bin")).SequenceEqual(body),"repair corrupt staged file");
			// The traversal entry must be refused and no file may appear beside stage under root.
			files["../escaped.bin"]=body; string bad=Path.Combine(root,"bad.zip"); FixtureZip(bad,files); Reject(()=>Installer.WalkArchive(bad,manifest,stage,new QuietProgress(),CancellationToken.None,manifestHash),"reject zip traversal"); Check(!File.Exists(Path.Combine(root,"escaped.bin")),"no writes outside staging");
			// Same manifest and hash, but the payload entry is all zeros, so only content
			// verification can catch it.
			files.Remove("../escaped.bin"); files["PRO_C/test.bin"]=new byte[body.Length]; string corrupt=Path.Combine(root,"corrupt.zip"); FixtureZip(corrupt,files);
			Reject(()=>Installer.WalkArchive(corrupt,manifest,null,new QuietProgress(),CancellationToken.None,manifestHash),"reject corrupted archive entry");
			// A token cancelled before the call must surface as OperationCanceledException.
			var cancel=new CancellationTokenSource(); cancel.Cancel(); bool cancelled=false; try{Installer.WalkArchive(good,manifest,stage,new QuietProgress(),cancel.Token,manifestHash);}catch(OperationCanceledException){cancelled=true;} Check(cancelled,"cancel extraction");
			// The fixture manifest is not a pinned one, so pinned reading must refuse it; stage
			// lacks the game executable, so it must not count as installed.
			Reject(()=>Installer.ReadManifest(manifestBytes,true),"reject unpinned install manifest"); Check(!Installer.IsInstalled(stage),"incomplete install cannot launch");
			files.Remove("PRO_C/test.bin"); string missing=Path.Combine(root,"missing.zip"); FixtureZip(missing,files); Reject(()=>Installer.WalkArchive(missing,manifest,null,new QuietProgress(),CancellationToken.None,manifestHash),"reject missing payload");
			// Install must refuse a non-empty folder and leave its contents as they were.
			string occupied=Path.Combine(root,"occupied"); Directory.CreateDirectory(occupied); string data=Path.Combine(occupied,"keep.txt"); File.WriteAllText(data,"user data"); Reject(()=>Installer.Install(occupied,new QuietProgress(),CancellationToken.None).GetAwaiter().GetResult(),"refuse occupied install folder before network"); Check(File.ReadAllText(data)=="user data","occupied folder preserved");
			// At scales 1, 1.5 and 2 every control must stay inside the client area.
			foreach(float scale in new float[]{1,1.5f,2}) using(var form=new LauncherForm()){ form.Scale(new SizeF(scale,scale)); Check(form.Controls.Cast<Control>().All(c=>c.Left>=0&&c.Top>=0&&c.Right<=form.ClientSize.Width&&c.Bottom<=form.ClientSize.Height),"launcher controls fit at DPI scale "+scale); }
			File.WriteAllText(report,Release.Json.Serialize(new{passed=true,tests=count,covered="download, resume, hostile ranges, extraction, staged repair, traversal, corruption, cancellation, pinned manifest, existing 2302/2303/2304 migration, three exact same-origin feeds, preserved user configuration and saves",root}));
			return 0;
		}finally{ Installer.Require(root.StartsWith(Path.GetFullPath(Path.GetTempPath()),StringComparison.OrdinalIgnoreCase),"Unsafe test cleanup"); Installer.StagedBytes(root); Directory.Delete(root,true); }
	}
	/// <summary>
	/// Fetches the manifest and reads it with pinning, then requests two 256 KiB ranges, bytes 0 to
	/// 262143 and 262144 to 524287, validating each reply against ArchiveBytes; redirects sums the
	/// manifest and range byte counts.
	/// </summary>
	static async Task Probe(string report){ long redirects=0; using(var client=Installer.Client(null))using(var guard=new MemoryStream()){ var data=await Installer.GetManifest(client,CancellationToken.None); Installer.ReadManifest(data,true); redirects+=data.Length;
		for(long i=0;i<2;i++){ long s=i*256*1024,e=s+256*1024-1; using(var req=new HttpRequestMessage(HttpMethod.Get,PublicArchiveUrl)){ req.Headers.Range=new System.Net.Http.Headers.RangeHeaderValue(s,e); using(var res=await client.SendAsync(req,HttpCompletionOption.ResponseHeadersRead)){ Installer.ValidateResponse(res,s,ArchiveBytes,e); var part=await res.Content.ReadAsByteArrayAsync(); Check(part.Length==262144,"bounded CDN range"); guard.Write(part,0,part.Length); redirects+=part.Length; } } }
		// Saves the two concatenated ranges beside the report as the .range file, whose hash is
		// also written into the report.
		File.WriteAllBytes(report+".range",guard.ToArray());
		File.WriteAllText(report,Release.Json.Serialize(new{passed=true,requests=3,redirects,guardedBytes=guard.Length,guardSha256=Installer.HashBytes(guard.ToArray()),modified=false}));} }
}
