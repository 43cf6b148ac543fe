/*
 * Checks an update feed for the installed build, then downloads, verifies and installs a patch
 * that lifts the install from one build to the next. Check reads the build from the install
 * manifest and fetches the feed; ParseFeed turns it into an UpdatePlan whose paths, origins, sizes
 * and hashes are all checked. Update holds a lock in the download cache while DownloadPatch stages
 * each file into a per-build folder and ApplyStaged installs them. ApplyStaged first verifies the
 * staged files and the current files, then backs up, swaps files in, holds deleted files aside and
 * rewrites the manifest and build marker. If any of these steps throws, it restores the backup
 * before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

internal static class Patcher
{
    /// <summary>
    /// Limits on the feed document and plan: feed size in bytes, entry counts for payload and
    /// delete lists, and per-file and whole-plan byte caps, where the total cap is twice the
    /// per-file cap.
    /// </summary>
    internal const int MaxFeedBytes = 2097152;
    internal const int MaxPatchFiles = 512;
    internal const int MaxDeleteFiles = 512;
    internal const long MaxFileBytes = 17179869184L;
    internal const long MaxTotalBytes = 34359738368L;

    static void Require(bool condition, string message) { Installer.Require(condition, message); }

    /// <summary>
    /// Two listed installed builds get their own feed address; every other build uses the stable
    /// feed, which Check also falls back to when a dedicated feed returns 404.
    /// </summary>
    internal static string FeedUrlFor(long build)
    {
        if (build == 2026112303L) return Release.UpdateFeedFrom112303Url;
        if (build == 2026112601L) return Release.UpdateFeedFrom112601Url;
        return Release.UpdateFeedUrl;
    }

    /// <summary>
    /// Accepts only absolute HTTPS URLs without user info, backslashes, fragments, spaces or
    /// control characters, and outputs the lower-cased scheme plus authority, so origin compares
    /// ignore case.
    /// </summary>
    internal static bool SafeUrl(string? url, out string? origin)
    {
        origin = null;
        if (String.IsNullOrEmpty(url) || url.Length > 2048 || url.Contains("@") || url.Contains("\\") || url.Contains("#"))
            return false;
        foreach (char ch in url) if (ch <= ' ' || ch == '\u007f') return false;
        Uri? uri;
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || !Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps)
            return false;
        if (String.IsNullOrEmpty(uri.Host) || !String.IsNullOrEmpty(uri.UserInfo))
            return false;
        origin = uri.Scheme + "://" + uri.Authority;
        origin = origin.ToLowerInvariant();
        return true;
    }

    /// <summary>
    /// Both URLs must pass SafeUrl, so an unsafe URL never counts as same-origin, even when
    /// compared with itself.
    /// </summary>
    internal static bool SameOrigin(string? a, string? b)
    {
        string? ao, bo;
        return SafeUrl(a, out ao) && SafeUrl(b, out bo) && ao == bo;
    }

    /// <summary>
    /// Whitelists relative payload paths: forward slashes only, no empty, dotted or space-ended
    /// segments, ASCII letters, digits, '_', '-', '.' only, and no Windows device names. After
    /// that, the path must be one of two exact executables or match a folder and extension rule.
    /// </summary>
    internal static bool IsAllowedPayloadPath(string? path)
    {
        if (String.IsNullOrEmpty(path) || path.Length > 240 || path.StartsWith("/") || path.Contains("\\") || path.Contains(":") || path.Contains("%") || path.Contains(".."))
            return false;
        string[] parts = path.Split('/');
        foreach (var part in parts)
        {
            // An empty segment rejects "a//b", a leading or trailing slash, and an empty name.
            if (part.Length == 0 || part.StartsWith(".") || part.EndsWith(".") || part.EndsWith(" "))
                return false;
            foreach (var c in part)
                if (!(c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '_' || c == '-' || c == '.'))
                    return false;
            // The stem is taken before the first dot, so "nul.txt" and "COM3.tar.gz" are rejected
            // as device names too.
            int dot = part.IndexOf('.');
            string stem = (dot < 0 ? part : part.Substring(0, dot)).ToUpperInvariant();
            if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL" || (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && stem[3] >= '1' && stem[3] <= '9'))
                return false;
        }
        if (path == "PRO_C.exe" || path == "PRO_C/Binaries/Win64/PRO_C-Win64-Shipping.exe")
            return true;
        string name = parts[parts.Length - 1];
        int extDot = name.LastIndexOf('.');
        string ext = extDot < 0 ? "" : name.Substring(extDot + 1);
        // Extensions must already be lower case, so "x.DLL" is refused even under the DLL folders.
        if (ext != ext.ToLowerInvariant())
            return false;
        // Depth counts segments including the file name, so a DLL directly in the Binaries/Win64
        // folder has depth 4 and one in a subfolder there has depth 5 and is refused.
        int depth = parts.Length;
        if (depth == 4 && path.StartsWith("PRO_C/Binaries/Win64/", StringComparison.Ordinal) && ext == "dll")
            return true;
        if (depth == 9 && path.StartsWith("Engine/Plugins/NNE/NNERuntimeORT/Binaries/ThirdParty/Onnxruntime/Win64/", StringComparison.Ordinal) && ext == "dll")
            return true;
        if (depth == 4 && path.StartsWith("PRO_C/Content/Paks/", StringComparison.Ordinal))
            return ext == "pak" || ext == "utoc" || ext == "ucas";
        if (depth >= 4 && path.StartsWith("PRO_C/Content/Movies/", StringComparison.Ordinal))
            return ext == "mp4" || ext == "bk2" || ext == "webm";
        // These two audio prefixes have no depth check, so .wav files at any depth below them are
        // accepted.
        if (path.StartsWith("PRO_C/Content/Chronicle/Audio/Dialogue/", StringComparison.Ordinal) || path.StartsWith("PRO_C/Content/Chronicle/Audio/Player/", StringComparison.Ordinal))
            return ext == "wav";
        if (depth >= 4 && path.StartsWith("PRO_C/Content/Chronicle/Effects/", StringComparison.Ordinal))
            return ext == "json";
        if (depth >= 5 && path.StartsWith("PRO_C/Content/PRO_C/UI/Images/", StringComparison.Ordinal))
            return ext == "png" || ext == "jpg";
        if (depth >= 4 && path.StartsWith("PRO_C/Content/MobileTerminal/", StringComparison.Ordinal))
            return new string[] { "html", "css", "js", "svg", "png", "jpg", "ttf" }.Contains(ext);
        if (depth >= 4 && path.StartsWith("PRO_C/Content/ClientData/", StringComparison.Ordinal))
            return ext == "json";
        return false;
    }

    /// <summary>
    /// Uses the same segment and device-name checks as payload paths, with a 260-character limit
    /// and braces also allowed. Only one exact DLL and files at least four segments deep under four
    /// listed plugin folders may be deleted.
    /// </summary>
    internal static bool IsAllowedDeletePath(string? path)
    {
        if (String.IsNullOrEmpty(path) || path.Length > 260 || path.StartsWith("/") || path.Contains("\\") || path.Contains(":") || path.Contains("%") || path.Contains(".."))
            return false;
        string[] parts = path.Split('/');
        foreach (var part in parts)
        {
            if (part.Length == 0 || part.StartsWith(".") || part.EndsWith(".") || part.EndsWith(" "))
                return false;
            foreach (var c in part)
                if (!(c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '_' || c == '-' || c == '.' || c == '{' || c == '}'))
                    return false;
            int dot = part.IndexOf('.');
            string stem = (dot < 0 ? part : part.Substring(0, dot)).ToUpperInvariant();
            if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL" || (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && stem[3] >= '1' && stem[3] <= '9'))
                return false;
        }
        if (path == "PRO_C/Binaries/Win64/nvacl.dll")
            return true;
        if (parts.Length >= 4)
            return path.StartsWith("PRO_C/Plugins/NV_ACE_Reference/", StringComparison.Ordinal) ||
                   path.StartsWith("PRO_C/Plugins/NvAudio2FaceClaire/", StringComparison.Ordinal) ||
                   path.StartsWith("PRO_C/Plugins/NvAudio2FaceJames/", StringComparison.Ordinal) ||
                   path.StartsWith("PRO_C/Plugins/NvAudio2FaceMark/", StringComparison.Ordinal);
        return false;
    }

    /// <summary>
    /// Builds an UpdatePlan from feed text and rejects the whole feed on the first failed check,
    /// through Require. Every file URL must share the feed's origin, and delete paths may not
    /// repeat or overlap payload paths.
    /// </summary>
    internal static UpdatePlan ParseFeed(string text, string feed, long build, string channel)
    {
        string? feedOrigin;
        Require(SafeUrl(feed, out feedOrigin), "更新地址必须使用 HTTPS。");
        Require(text != null && text.Length <= MaxFeedBytes, "更新清单格式无效。");
        var root = Json.Object(text);
        Require(root != null, "更新清单格式无效。");
        long schema = 0, planBuild = 0, baseBuild = 0;
        string? version = Json.String(root, "version");
        // The channel must equal the one passed in, and base_build must lie between 1 and build,
        // so a plan never moves backwards.
        Require(Json.Integer(root, "schema", out schema) && schema == 1
            && Json.String(root, "product_id") == Release.Product
            && Json.String(root, "platform") == "Win64"
            && Json.String(root, "channel") == channel
            && !String.IsNullOrEmpty(version) && version!.Length <= 100
            && Json.Integer(root, "build", out planBuild) && planBuild >= 1
            && Json.Integer(root, "base_build", out baseBuild) && baseBuild >= 1 && baseBuild <= planBuild,
            "更新清单产品、平台、渠道或版本不匹配。");
        // A plan newer than the install must start from exactly the installed build. With build 10
        // installed, a plan 9→12 is rejected, while a plan whose build is 10 or lower passes and
        // is reported up to date.
        Require(planBuild <= build || baseBuild == build, "此补丁不适用于当前客户端，请使用完整安装包。");
        var filesValue = Json.Array(root, "files");
        Require(filesValue != null, "更新文件清单不完整或超过限制。");
        List<object?> filesArray = filesValue!.ToList();
        // An empty file list is accepted only when the plan does not upgrade the install.
        Require(filesArray.Count <= MaxPatchFiles && (planBuild <= build || filesArray.Count > 0), "更新文件清单不完整或超过限制。");

        // Case-insensitive set, so "Foo.pak" and "foo.pak" count as the same path on the Windows
        // file system and the second one fails paths.Add.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var files = new List<UpdateFile>();
        long total = 0;
        foreach (var item in filesArray)
        {
            var o = item as Dictionary<string, object?>;
            string? p = Json.String(o, "path");
            string? u = Json.String(o, "url");
            string? h = Json.String(o, "sha256");
            long b = 0;
            // The total check subtracts before adding, so the running sum cannot overflow: with
            // total already at the cap minus 5 bytes, a 6-byte file fails.
            Require(o != null && IsAllowedPayloadPath(p) && paths.Add(p!)
                && u != null && SameOrigin(feed, u)
                && h != null && Regex.IsMatch(h, "^[0-9a-fA-F]{64}$")
                && Json.Integer(o, "bytes", out b) && b >= 1 && b <= MaxFileBytes && total <= MaxTotalBytes - b,
                "更新文件路径、下载来源、大小或校验值无效。");
            total += b;
            // Hashes are stored in lower case so later string compares against computed hashes
            // match; ApplyStaged insists on lower-case hex.
            files.Add(new UpdateFile { path = p!, url = u!, sha256 = h!.ToLowerInvariant(), bytes = b });
        }

        var deletes = new List<string>();
        var deletesValue = Json.Array(root, "delete_files");
        if (deletesValue != null)
        {
            var deleteItems = deletesValue.ToList();
            Require(deleteItems.Count <= MaxDeleteFiles, "待清理文件清单超过限制。");
            var deleteSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in deleteItems)
            {
                string? deletePath = item as string;
                // A path listed both for install and for deletion, or listed twice for deletion
                // ignoring case, fails the whole feed.
                Require(deletePath != null && IsAllowedDeletePath(deletePath) && !paths.Contains(deletePath) && deleteSet.Add(deletePath),
                    "待清理文件路径无效或重复。");
                deletes.Add(deletePath!);
            }
        }
        return new UpdatePlan { build = planBuild, base_build = baseBuild, version = version!, channel = channel, files = files, delete_files = deletes };
    }


    /// <summary>
    /// The install manifest's build is the authority; the optional client-build.json marker must
    /// agree with it, or the install is treated as needing repair.
    /// </summary>
    internal static long CurrentBuild(string? root)
    {
        root = Installer.NormalizeRoot(root);
        var manifest = Installer.ReadManifest(File.ReadAllBytes(Installer.SafePath(root, "install-manifest.json")), false);
        Require(manifest.build > 0, "当前安装版本记录无效，请修复安装。");
        string marker = Installer.SafePath(root, "client-build.json");
        if (File.Exists(marker))
        {
            // The marker's size is checked before it is read, so an oversized file is refused
            // without loading it.
            Require(new FileInfo(marker).Length <= 65536, "当前安装版本记录无效，请修复安装。");
            var values = Json.Object(File.ReadAllText(marker, Encoding.UTF8));
            long b = 0;
            Require(values != null && Json.String(values, "product_id") == "PRO-C-Chronicle-Windows" &&
                Json.Integer(values, "build", out b) && b >= 1, "当前安装版本记录无效，请修复安装。");
            Require(b == manifest.build, "当前安装版本记录不一致，请修复安装。");
        }
        return manifest.build;
    }

    /// <summary>
    /// Reads a response body into memory up to limit bytes. A declared Content-Length over the
    /// limit fails at once, and the actual bytes are counted as well, since the header may be
    /// missing or wrong.
    /// </summary>
    internal static async Task<byte[]> ReadLimited(HttpResponseMessage response, int limit, CancellationToken token)
    {
        long? length = response.Content.Headers.ContentLength;
        Require(!length.HasValue || (length.HasValue && length.Value <= limit), "服务器返回的内容过大。");
        // Compressed transfer encodings are refused, so the byte limit applies to the same bytes
        // that are stored and hashed.
        Require(response.Content.Headers.ContentEncoding.Count == 0, "服务器返回了不支持的文件编码。");
        using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
        using (var output = new MemoryStream())
        {
            var buffer = new byte[16 * 1024];
            while (true)
            {
                int read = await Installer.ReadWithTimeout(input, buffer, token).ConfigureAwait(false);
                if (read <= 0)
                    break;
                Require(output.Length + read <= limit, "服务器返回的内容过大。");
                output.Write(buffer, 0, read);
            }
            return output.ToArray();
        }
    }

    /// <summary>
    /// Fetches one feed without cache. A 404 means the feed does not exist and is reported as
    /// NoFeed rather than an error; any other status except 200 fails.
    /// </summary>
    internal static async Task<FeedResult> CheckFeed(HttpClient client, long build, string feed, CancellationToken token)
    {
        using (var request = new HttpRequestMessage(HttpMethod.Get, feed))
        {
            request.Headers.Accept.ParseAdd("application/json");
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    return new FeedResult { Status = FeedStatus.NoFeed, CurrentBuild = build, FeedUrl = feed };
                Require(response.StatusCode == System.Net.HttpStatusCode.OK, "无法读取更新清单（HTTP " + (int)response.StatusCode + "）。");
                byte[] bytes = await ReadLimited(response, MaxFeedBytes, token).ConfigureAwait(false);
                // The decoder is strict, so invalid UTF-8 throws instead of being replaced. The
                // channel is always "stable" here.
                var plan = ParseFeed(new UTF8Encoding(false, true).GetString(bytes), feed, build, "stable");
                return new FeedResult { Status = plan.build > build ? FeedStatus.Available : FeedStatus.UpToDate, Plan = plan, CurrentBuild = build, FeedUrl = feed };
            }
        }
    }

    /// <summary>
    /// If the build's dedicated feed is missing, the stable feed is tried once; a missing stable
    /// feed is returned as NoFeed.
    /// </summary>
    internal static async Task<FeedResult> Check(HttpClient client, string? root, CancellationToken token)
    {
        long installed = CurrentBuild(root);
        string feed = FeedUrlFor(installed);
        FeedResult candidate = await CheckFeed(client, installed, feed, token).ConfigureAwait(false);
        if (candidate.Status == FeedStatus.NoFeed && feed != Release.UpdateFeedUrl)
            return await CheckFeed(client, installed, Release.UpdateFeedUrl, token).ConfigureAwait(false);
        return candidate;
    }

    /// <summary>
    /// The cache sits next to the install root (root plus ".download-cache"), and the folder is
    /// named from both builds, so a plan 5→7 stages into "patch-5-7" and a retried download reuses
    /// it.
    /// </summary>
    internal static string StageDirectory(string? root, UpdatePlan plan)
    {
        root = Installer.NormalizeRoot(root);
        string cache = root + ".download-cache";
        Installer.NoReparse(cache);
        return Installer.SafePath(cache, "patch-" + plan.base_build + "-" + plan.build);
    }

    /// <summary>
    /// Downloads each plan file into the staging Payload folder and returns the staging path. Files
    /// already there with the right size and hash are skipped, so an interrupted download resumes.
    /// </summary>
    internal static async Task<string> DownloadPatch(HttpClient client, string? root, UpdatePlan plan, IProgress<ProgressInfo>? progress, CancellationToken token)
    {
        string staging = StageDirectory(root, plan);
        long before = 0;
        long total = plan.TotalBytes;
        foreach (var file in plan.files)
        {
            token.ThrowIfCancellationRequested();
            string dest = Installer.SafePath(staging, "Payload/" + file.path);
            string part = dest + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            Installer.NoReparse(part);
            // This skip still adds the file's bytes to before, so progress starts at the share
            // already on disk.
            if (File.Exists(dest) && new FileInfo(dest).Length == file.bytes && Installer.HashFile(dest, token) == file.sha256)
            {
                before += file.bytes;
                continue;
            }
            if (File.Exists(dest))
                File.Delete(dest);
            // The running total is copied per file, because the progress callback runs during the
            // download and must not see later increments of before.
            long currentBefore = before;
            var relay = new RelayProgress(p => progress!.Report(Installer.Transfer("正在下载更新", currentBefore + p.Received, total, p.BytesPerSecond, 0, 90)));
            // Data lands in a ".part" file and is moved to its final name only after the hash
            // matches, so a file under its final name is always one that passed the check.
            await Installer.Download(client, file.url, part, file.bytes, relay, token, 0, 100, "").ConfigureAwait(false);
            if (Installer.HashFile(part, token) != file.sha256)
            {
                File.Delete(part);
                throw new IOException("补丁 SHA256 校验失败，未修改客户端。请重试更新。");
            }
            File.Move(part, dest);
            before += file.bytes;
        }
        return staging;
    }

    /// <summary>
    /// Blocks the update while a game process runs from inside root. A process whose executable
    /// path cannot be read also blocks, because it cannot be ruled out.
    /// </summary>
    internal static void RequireGameStopped(string? root)
    {
        // The trailing separator stops a root like "C:\Game" from matching a process under
        // "C:\Game2".
        root = Installer.NormalizeRoot(root) + Path.DirectorySeparatorChar;
        foreach (string name in new[] { "PRO_C-Win64-Shipping", "PRO_C" })
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                using (process)
                {
                    string? path = null;
                    try { path = process.MainModule.FileName; }
                    catch (Exception) { }
                    Require(path != null, "无法确认正在运行的 PRO-C 客户端位置，请先关闭所有游戏客户端。");
                    Require(!path!.StartsWith(root, StringComparison.OrdinalIgnoreCase), "游戏正在运行，请先关闭游戏。");
                }
            }
        }
    }

    /// <summary>
    /// Builds the content of client-build.json. A blank channel becomes "stable" and a null version
    /// an empty string, so the marker always has both fields.
    /// </summary>
    internal static byte[] BuildMarkerBytes(string channel, long build, string version)
    {
        var marker = new Dictionary<string, object?> {
            { "schema", 1 },
            { "product_id", "PRO-C-Chronicle-Windows" },
            { "platform", "Win64" },
            { "channel", String.IsNullOrWhiteSpace(channel) ? "stable" : channel },
            { "build", build },
            { "version", version ?? "" },
            { "distribution", "limgrave" },
            { "map", "ER_Limgrave_FirstStep_Fidelity" }
        };
        return Json.Bytes(marker);
    }

    /// <summary>
    /// Writes to a uniquely named temporary file, flushes it to disk, then swaps it in.
    /// File.Replace needs an existing target, hence the Move branch for a new file. The finally
    /// removes the temporary file if any step failed before the swap.
    /// </summary>
    internal static void WriteAtomic(string path, byte[] bytes)
    {
        string temporary = path + ".incoming-" + Guid.NewGuid().ToString("N");
        Installer.NoReparse(temporary);
        try
        {
            using (var writer = new System.IO.FileStream(temporary, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                writer.Write(bytes, 0, bytes.Length);
                writer.Flush(true);
            }
            Installer.NoReparse(path);
            if (File.Exists(path))
                File.Replace(temporary, path, null);
            else
                File.Move(temporary, path);
        }
        finally
        {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    /// <summary>
    /// Swaps a caller-made temporary file into place; unlike WriteAtomic it leaves cleanup of the
    /// temporary file to the caller.
    /// </summary>
    internal static void ReplaceFile(string temporary, string target)
    {
        Installer.NoReparse(target);
        if (File.Exists(target))
            File.Replace(temporary, target, null);
        else
            File.Move(temporary, target);
    }

    /// <summary>
    /// After a deletion, walks up from the deleted file's folder and removes folders that are now
    /// empty, stopping at the first non-empty one. The plugins folder itself is never removed. Any
    /// error just ends the walk.
    /// </summary>
    static void PruneEmptyPluginDirs(string root, string deletedRelative)
    {
        try
        {
            string pluginsRoot = Path.GetFullPath(Path.Combine(root, "PRO_C", "Plugins"));
            var dir = Path.GetDirectoryName(Installer.SafePath(root, deletedRelative));
            while (!String.IsNullOrEmpty(dir) && dir!.StartsWith(pluginsRoot, StringComparison.OrdinalIgnoreCase) && dir.Length > pluginsRoot.Length)
            {
                if (!Directory.Exists(dir) || Directory.EnumerateFileSystemEntries(dir!).Any())
                    break;
                Directory.Delete(dir!, false);
                dir = Path.GetDirectoryName(dir);
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Installs a staged plan and returns the backup folder. Nothing is changed until every staged
    /// file and every file about to be overwritten has been verified. After that, any failure
    /// restores the backup before the exception propagates.
    /// </summary>
    internal static string ApplyStaged(string? root, UpdatePlan? plan, string stage, IProgress<ProgressInfo>? progress, CancellationToken token)
    {
        root = Installer.NormalizeRoot(root);
        Require(plan != null && plan.build > plan.base_build && plan.files != null && plan.files.Count >= 1 && plan.files.Count <= MaxPatchFiles, "补丁计划必须升级到更新的版本。");
        var deletes = plan.delete_files ?? new List<string>();
        Require(deletes.Count <= MaxDeleteFiles, "待清理文件清单超过限制。");
        string manifestPath = Installer.SafePath(root, "install-manifest.json");
        string markerPath = Installer.SafePath(root, "client-build.json");
        Require(File.Exists(Installer.SafePath(root, "PRO_C/Binaries/Win64/PRO_C-Win64-Shipping.exe")), "游戏程序缺失，请修复安装。");
        // Checked before any file is touched, so a running game never has files swapped under it.
        RequireGameStopped(root);
        byte[] originalManifestBytes = File.ReadAllBytes(manifestPath);
        var installed = Installer.ReadManifest(originalManifestBytes, false);
        var manifestJson = Json.Object(new UTF8Encoding(false, true).GetString(originalManifestBytes));
        // The manifest bytes read here are kept; they are compared again under the lock and
        // written back on rollback.
        Require(manifestJson != null && installed.build == plan.base_build, "已安装版本与补丁基线不符，请重新检查更新。");
        byte[]? originalBuildBytes = File.Exists(markerPath) ? File.ReadAllBytes(markerPath) : null;
        if (originalBuildBytes != null)
        {
            var installedBuild = Json.Object(new UTF8Encoding(false, true).GetString(originalBuildBytes));
            long installedBuildNumber = 0;
            Require(installedBuild != null && Json.String(installedBuild, "product_id") == "PRO-C-Chronicle-Windows"
                && Json.Integer(installedBuild, "build", out installedBuildNumber) && installedBuildNumber == plan.base_build,
                "已安装版本标记与补丁基线不符，请修复安装。");
        }
        // ToDictionary throws if the installed manifest lists two paths equal ignoring case, which
        // stops the update before any change.
        var installedByPath = installed.files.ToDictionary(f => f.path, StringComparer.OrdinalIgnoreCase);
        var deleteSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int checks = 0;
        foreach (var file in plan.files)
        {
            token.ThrowIfCancellationRequested();
            bool pathAllowed = IsAllowedPayloadPath(file.path) && allowed.Add(file.path);
            // The allowed set rejects duplicate plan paths and is later used to drop the replaced
            // entries from the manifest.
            Require(pathAllowed && Regex.IsMatch(file.sha256 ?? "", "^[a-f0-9]{64}$") && file.bytes >= 1 && file.bytes <= MaxFileBytes, "补丁文件路径或校验值无效。");
            string source = Installer.SafePath(stage, "Payload/" + file.path);
            string target = Installer.SafePath(root, file.path);
            Require(File.Exists(source) && new FileInfo(source).Length == file.bytes && Installer.HashFile(source, token) == file.sha256, "补丁文件校验失败：" + file.path);
            // A file about to be overwritten must match its installed manifest hash, so local
            // edits or files missing from the manifest are never overwritten and lost.
            if (File.Exists(target))
            {
                FileRecord installedFile;
                Require(installedByPath.TryGetValue(file.path, out installedFile) && Installer.HashFile(target, token) == installedFile.sha256,
                    "本地文件已被修改或不在安装清单中：" + file.path + "。请先校验/修复游戏文件。");
            }
            // Verification reports 90 to 94 percent with integer division: for 3 files the steps
            // are 91, 92 and 94.
            progress!.Report(new ProgressInfo("正在校验补丁  " + file.path, 90 + (++checks * 4) / plan.files.Count));
        }
        foreach (var path in deletes)
        {
            token.ThrowIfCancellationRequested();
            Require(IsAllowedDeletePath(path) && !allowed.Contains(path) && deleteSet.Add(path), "待清理文件路径无效或重复：" + path);
        }

        // Opened with FileShare.None, so a second updater on the same root fails here. The lock is
        // held through the apply and any rollback.
        using (var installLock = new System.IO.FileStream(Installer.SafePath(root, ".client-update.lock"), System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None))
        {
            // The manifest is re-read under the lock, so a change made after validation stops the
            // update before any backup or write.
            Require(File.ReadAllBytes(manifestPath).SequenceEqual(originalManifestBytes), "安装清单在更新期间被修改，请重新检查更新。");
            // The GUID keeps repeated attempts at the same build from sharing a backup folder; the
            // folder is returned to the caller and not removed here.
            string backup = Installer.SafePath(root, "UpdateBackups/ClientUpdate-" + plan.build + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(backup);
            File.WriteAllBytes(Path.Combine(backup, "install-manifest.json"), originalManifestBytes);
            if (originalBuildBytes != null)
                File.WriteAllBytes(Path.Combine(backup, "client-build.json"), originalBuildBytes);
            var existedByPath = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in plan.files)
            {
                string target = Installer.SafePath(root, file.path);
                // Whether each target existed is recorded, so rollback knows whether to restore it
                // from backup or delete it.
                existedByPath[file.path] = File.Exists(target);
                if (existedByPath[file.path])
                {
                    string backupPath = Installer.SafePath(backup, file.path);
                    Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                    File.Copy(target, backupPath);
                }
            }

            var installedPaths = new List<string>();
            // Do not delete current content now; stage every deletion under the manifest backup until the manifest commit succeeds.
            var movedDeletes = new List<KeyValuePair<string, string>>();
            string holdDirectory = Path.Combine(backup, "deleted-hold");
            bool manifestWritten = false;
            int applied = 0;
            try
            {
                // From here on only cancellation-free hashing is used, so a cancel request cannot
                // stop the apply halfway; cancellation is honoured only during verification.
                foreach (var file in plan.files)
                {
                    string source = Installer.SafePath(stage, "Payload/" + file.path);
                    string target = Installer.SafePath(root, file.path);
                    string temporary = target + ".incoming-" + Guid.NewGuid().ToString("N");
                    progress!.Report(new ProgressInfo("正在安装更新  " + file.path, 94 + (++applied * 4) / plan.files.Count));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    Installer.NoReparse(temporary);
                    try
                    {
                        File.Copy(source, temporary);
                        Require(Installer.HashFile(temporary, CancellationToken.None) == file.sha256, "暂存补丁副本校验失败。");
                        // The path is recorded before the swap, so a failure inside ReplaceFile or
                        // the hash check after it is also rolled back.
                        installedPaths.Add(file.path);
                        ReplaceFile(temporary, target);
                        Require(Installer.HashFile(target, CancellationToken.None) == file.sha256, "已安装文件校验失败：" + file.path);
                    }
                    finally
                    {
                        if (File.Exists(temporary)) File.Delete(temporary);
                    }
                }
                // Obsolete files are moved into the backup's hold folder, not deleted, so rollback
                // can move them back.
                if (deletes.Count > 0)
                {
                    progress!.Report(new ProgressInfo("正在清理旧版冗余资源…", 98));
                    int holdIndex = 0;
                    foreach (var deletePath in deletes)
                    {
                        string old = Installer.SafePath(root, deletePath);
                        if (File.Exists(old))
                        {
                            Directory.CreateDirectory(holdDirectory);
                            // Held files get sequential names ("1.del", "2.del"), so same-named
                            // files from different folders cannot collide; movedDeletes maps each
                            // one back to its path.
                            string held = Path.Combine(holdDirectory, (++holdIndex).ToString(CultureInfo.InvariantCulture) + ".del");
                            File.Move(old, held);
                            movedDeletes.Add(new KeyValuePair<string, string>(deletePath, held));
                        }
                    }
                }

                byte[] buildBytes = BuildMarkerBytes(plan.channel, plan.build, plan.version);
                string buildHash = Installer.HashBytes(buildBytes);
                var files = new List<object?>();
                var existingFiles = Json.Array(manifestJson, "files");
                Require(existingFiles != null, "当前安装清单无效。");
                // Keeps every old entry except replaced paths, deleted paths and the old marker
                // entry; items that are not objects are carried over unchanged. New entries are
                // then appended, so each path appears once.
                foreach (var item in existingFiles)
                {
                    var o = item as Dictionary<string, object?>;
                    string p = o != null ? (Json.String(o, "path") ?? "") : "";
                    if (o == null || !allowed.Contains(p) && !deleteSet.Contains(p) &&
                        !String.Equals(p, "client-build.json", StringComparison.OrdinalIgnoreCase))
                        files.Add(item);
                }
                foreach (var file in plan.files)
                    files.Add(new Dictionary<string, object?> { { "path", file.path }, { "bytes", file.bytes }, { "sha256", file.sha256 } });
                files.Add(new Dictionary<string, object?> { { "path", "client-build.json" }, { "bytes", (long)buildBytes.Length }, { "sha256", buildHash } });
                manifestJson["files"] = files;
                manifestJson["version"] = plan.version;
                manifestJson["build"] = plan.build;
                manifestJson["channel"] = plan.channel;
                byte[] newManifest = Json.Bytes(manifestJson);
                // Parsing the new manifest before writing it means an invalid result throws while
                // the old manifest is still on disk.
                Installer.ReadManifest(newManifest, false);
                // Set before the writes, so a failure between the manifest and marker writes still
                // restores both originals.
                manifestWritten = true;
                WriteAtomic(manifestPath, newManifest);
                WriteAtomic(markerPath, buildBytes);
                // The clean manifest and current build marker are already committed. Remove only the private backup of old assets.
                if (Directory.Exists(holdDirectory))
                {
                    try
                    {
                        Directory.Delete(holdDirectory, true);
                    }
                    catch (Exception)
                    {
                        // A retained empty or locked backup is harmless.
                    }
                }
                // Runs only after the commit, and each call swallows its own errors, so a leftover
                // empty folder cannot trigger a rollback.
                foreach (var deletePath in deletes)
                    PruneEmptyPluginDirs(root, deletePath);
            }
            catch
            {
                // Held files are moved back in reverse order; each failure is ignored so the
                // remaining restores still run.
                for (int i = movedDeletes.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        string old = Installer.SafePath(root, movedDeletes[i].Key);
                        if (File.Exists(movedDeletes[i].Value))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(old)!);
                            File.Move(movedDeletes[i].Value, old);
                        }
                    }
                    catch (Exception) { }
                }
                // Files that existed are copied back from the backup; files the patch newly
                // created are removed.
                foreach (var path in installedPaths)
                {
                    string target = Installer.SafePath(root, path);
                    if (existedByPath[path])
                        File.Copy(Installer.SafePath(backup, path), target, true);
                    else if (File.Exists(target))
                        File.Delete(target);
                }
                // The original manifest is written back, and the marker is restored or removed to
                // match the state before the update.
                if (manifestWritten)
                {
                    WriteAtomic(manifestPath, originalManifestBytes);
                    if (originalBuildBytes != null)
                        WriteAtomic(markerPath, originalBuildBytes);
                    else if (File.Exists(markerPath))
                        File.Delete(markerPath);
                }
                throw;
            }
            return backup;
        }
    }

    /// <summary>
    /// Runs the whole update under a lock file in the download cache: it re-checks that the
    /// installed build is the plan's base, downloads, then applies. The installed build is checked
    /// before the lock is taken.
    /// </summary>
    internal static async Task<string> Update(HttpClient client, string? root, UpdatePlan? plan, IProgress<ProgressInfo>? progress, CancellationToken token)
    {
        root = Installer.NormalizeRoot(root);
        Require(Installer.IsInstalled(root) && CurrentBuild(root) == plan!.base_build, "已安装版本与补丁基线不符，请重新检查更新。");
        string cache = root + ".download-cache";
        Installer.NoReparse(cache);
        Directory.CreateDirectory(cache);
        using (var installLock = new System.IO.FileStream(Path.Combine(cache, "install.lock"), System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None))
        {
            string staging = await DownloadPatch(client, root, plan, progress, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // The same token is passed on, but ApplyStaged checks it only during its verification
            // phase.
            var backup = ApplyStaged(root, plan, staging, progress, token);
            // Staging cleanup is best-effort; a failure here leaves the update installed and still
            // returns the backup path.
            try
            {
                Installer.StagedBytes(staging);
                Directory.Delete(staging, true);
            }
            catch (Exception) { }
            return backup;
        }
    }
}
