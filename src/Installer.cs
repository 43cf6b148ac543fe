/*
 * Downloads, verifies and installs one pinned game release into a local folder, and keeps an
 * existing install launchable. Install drives the flow: it checks whether the folder is empty or
 * holds an older build, fetches and pins the release manifest, resumes the archive into a cache
 * beside the root, and has WalkArchive hash every entry into a staging folder before moving or
 * merging it into place. Every path built from manifest or archive data goes through SafePath and
 * NoReparse, and every failed check raises IOException through Require. VerifyLaunch,
 * ConfigureUpdateFeed and InstallRuntime reread the installed manifest to check executables,
 * rewrite the update feed and run the bundled runtime installer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

internal static class Installer
{
    /// <summary>
    /// Characters the file system rejects in a name; ValidateRelativePath refuses any segment that
    /// contains one.
    /// </summary>
    private static readonly char[] InvalidNameChars = Path.GetInvalidFileNameChars();
    /// <summary>
    /// Matches a Windows device name as a whole segment or followed by an extension, so both "CON"
    /// and "com1.txt" are refused; IgnoreCase makes "nul" match too.
    /// </summary>
    private static readonly Regex ReservedNameRegex = new Regex(
        "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(?:\\.|$)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Exactly 64 lowercase hex digits, the form Hash produces, so manifest digests can be compared
    /// with plain string equality.
    /// </summary>
    private static readonly Regex Sha256HexRegex = new Regex("^[a-f0-9]{64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Every validation failure in this class becomes an IOException carrying a user-facing
    /// message; InstalledManifest catches these to mean "nothing usable installed".
    /// </summary>
    internal static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new IOException(message);
        }
    }

    /// <summary>
    /// Reads the stream in 1 MiB blocks and returns lowercase hex with no separators, so digest
    /// bytes 0xAB,0x01 become "ab01". Cancellation is checked once per block, so a cancel takes
    /// effect only after the current read returns.
    /// </summary>
    internal static string Hash(Stream stream, CancellationToken token)
    {
        using (var sha = SHA256.Create())
        {
            var buffer = new byte[1024 * 1024];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                token.ThrowIfCancellationRequested();
                sha.TransformBlock(buffer, 0, read, null, 0);
            }
            // The final block must be processed before sha.Hash is read; reading Hash without it
            // throws.
            sha.TransformFinalBlock(new byte[0], 0, 0);
            return BitConverter.ToString(sha.Hash).Replace("-", String.Empty).ToLowerInvariant();
        }
    }

    internal static string HashFile(string file, CancellationToken token)
    {
        using (var stream = File.OpenRead(file))
        {
            return Hash(stream, token);
        }
    }

    /// <summary>
    /// Used for manifests already held in memory; these hashes cannot be cancelled.
    /// </summary>
    internal static string HashBytes(byte[] bytes)
    {
        using (var stream = new MemoryStream(bytes))
        {
            return Hash(stream, CancellationToken.None);
        }
    }

    /// <summary>
    /// Accepts only forward-slash relative paths, as manifest and archive entries use; a backslash
    /// or a length of 230 or more fails. Each segment must be non-empty (so no leading, trailing or
    /// doubled slash), not "." or "..", not end in a dot or space, contain no invalid character or
    /// colon, and not be a device name. For example "PRO_C/Saved/" fails on its empty last segment
    /// and "a/b:c" on the colon.
    /// </summary>
    internal static void ValidateRelativePath(string relative)
    {
        Require(!string.IsNullOrWhiteSpace(relative) && relative.Length < 230 && !relative.Contains('\\'), "安装包路径无效。");
        foreach (var segment in relative.Split('/'))
        {
            Require(segment.Length > 0 && segment != "." && segment != ".." && !segment.EndsWith(".") && !segment.EndsWith(" ")
                && segment.IndexOfAny(InvalidNameChars) < 0 && !segment.Contains(':'), "安装包含有不安全路径。");
            Require(!ReservedNameRegex.IsMatch(segment), "安装包路径使用保留名称。");
        }
    }

    /// <summary>
    /// Returns an absolute path under root for a validated relative path, and fails if any existing
    /// component of it is a reparse point.
    /// </summary>
    internal static string SafePath(string root, string relative)
    {
        ValidateRelativePath(relative);
        // Ending the root with exactly one separator makes the prefix test exact: without it, root
        // "C:\Games" would also accept "C:\GamesOther\x".
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // Case is ignored in the prefix test because NTFS path comparison ignores case.
        Require(path.StartsWith(root, StringComparison.OrdinalIgnoreCase), "安装路径越界。");
        NoReparse(path);
        return path;
    }

    /// <summary>
    /// Walks from the path up to the drive root, testing every component that already exists;
    /// components not yet created are skipped, so this can run before a file or directory is
    /// created. The loop ends when GetDirectoryName returns null above the drive root.
    /// </summary>
    internal static void NoReparse(string path)
    {
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if (File.Exists(current) || Directory.Exists(current))
            {
                // Refuses symbolic links and junctions anywhere in the chain, so writes and
                // deletes cannot be redirected outside the chosen folder.
                Require((File.GetAttributes(current) & FileAttributes.ReparsePoint) == 0, "安装目录不能使用符号链接或目录联接。");
            }
        }
    }

    /// <summary>
    /// Returns the full path without a trailing backslash; callers append suffixes such as
    /// ".download-cache" and "." plus build plus ".installing" to it, so this form must stay
    /// stable.
    /// </summary>
    internal static string NormalizeRoot(string root)
    {
        Require(!string.IsNullOrWhiteSpace(root), "请选择游戏安装位置。");
        root = Path.GetFullPath(root).TrimEnd('\\');
        // Rejects UNC paths and bare drive roots: "D:\" trims to "D:", length 2, and fails, while
        // "D:\G" has length 4 and passes. Paths over 70 characters are refused.
        Require(!root.StartsWith("\\\\") && root.Length > 3 && root.Length <= 70, "请选择本机磁盘上的游戏文件夹（路径不超过 70 个字符）。");
        NoReparse(root);
        return root;
    }

    /// <summary>
    /// With pinned true (a freshly downloaded manifest) the raw bytes must match a fixed digest and
    /// the fields must match the expected release; with pinned false (an installed manifest) only
    /// the structural checks apply, so older builds can still be read and cleaned.
    /// </summary>
    internal static InstallManifest ReadManifest(byte[] bytes, bool pinned)
    {
        if (pinned)
        {
            Require(HashBytes(bytes) == Release.ManifestHash, "安装清单校验失败，请稍后重试。");
        }
        // Leading U+FEFF is stripped because UTF-8 decoding keeps the byte-order mark as a
        // character in front of the JSON.
        var manifest = Release.Json.Deserialize<InstallManifest>(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
        Require(manifest != null && manifest.schema == 1 && manifest.product_id == Release.Product && manifest.platform == "Win64"
            && manifest.channel == "stable" && manifest.files != null && manifest.files.Count > 0 && manifest.files.Count <= 12000,
            "游戏安装清单无效。");
        if (pinned)
        {
            // The listed file sizes plus the manifest's own length must equal the same fixed total
            // that Install uses as its extraction requirement.
            Require(manifest.build == Release.Build && manifest.distribution == "limgrave" && manifest.files.Count == Release.ManifestFiles
                && manifest.files.Sum(f => f.bytes) + bytes.Length == Release.InstallBytes, "安装版本不匹配。");
        }
        // Case-insensitive because Windows names are: "a.txt" and "A.txt" would land on one file,
        // so the second is rejected as a duplicate.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.files)
        {
            ValidateRelativePath(file.path);
            // Each file is capped at 16 GiB; `sha256 ?? ""` turns a missing digest into a regex
            // mismatch instead of a null exception.
            Require(file.bytes >= 0L && file.bytes <= 16L * 1024 * 1024 * 1024 && Sha256HexRegex.IsMatch(file.sha256 ?? "") && paths.Add(file.path),
                "清单文件无效或重复。");
        }
        return manifest;
    }

    /// <summary>
    /// Returns the manifest of an install in root, or null if anything fails: a bad root, a missing
    /// or invalid manifest, a non-positive build, or either executable missing. Swallowing every
    /// exception lets callers treat null as "nothing installed".
    /// </summary>
    private static InstallManifest InstalledManifest(string root)
    {
        try
        {
            root = NormalizeRoot(root);
            var manifest = ReadManifest(File.ReadAllBytes(SafePath(root, "install-manifest.json")), false);
            return manifest.build > 0L
                && File.Exists(SafePath(root, "PRO_C.exe"))
                && File.Exists(SafePath(root, "PRO_C/Binaries/Win64/PRO_C-Win64-Shipping.exe"))
                ? manifest
                : null;
        }
        catch
        {
            return null;
        }
    }

    internal static long InstalledBuild(string root)
    {
        var manifest = InstalledManifest(root);
        return manifest != null ? manifest.build : 0L;
    }

    /// <summary>
    /// One manifest read feeds both outputs, so the build and the installed flag always describe
    /// the same file.
    /// </summary>
    internal static void Inspect(string root, out long build, out bool installed)
    {
        var manifest = InstalledManifest(root);
        build = manifest == null ? 0L : manifest.build;
        installed = IsLimgrave(manifest);
    }

    /// <summary>
    /// True only for a build at or above the pinned build, the expected distribution string and a
    /// specific content file listed; every other manifest counts as a legacy install to replace.
    /// </summary>
    private static bool IsLimgrave(InstallManifest manifest)
    {
        return manifest != null
            && manifest.build >= Release.Build
            && manifest.distribution == "limgrave"
            && manifest.files.Any(file => file.path == "PRO_C/Content/MobileTerminal/index.html");
    }

    internal static bool IsInstalled(string root)
    {
        return IsLimgrave(InstalledManifest(root));
    }

    internal static string InstallDestination(string root)
    {
        return NormalizeRoot(root);
    }

    /// <summary>
    /// Redirects are off, so bytes come only from the requested URL; identity encoding with no
    /// automatic decompression keeps received byte counts equal to file sizes, which
    /// ValidateResponse and resume offsets depend on. The caller owns and disposes the client.
    /// </summary>
    internal static HttpClient Client(HttpMessageHandler handler = null)
    {
        var client = new HttpClient(handler ?? new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None
        });
        // With ResponseHeadersRead this timeout covers the request only until headers arrive; body
        // reads are guarded separately by ReadWithTimeout.
        client.Timeout = TimeSpan.FromSeconds(45);
        client.DefaultRequestHeaders.UserAgent.ParseAdd("ChronicleLauncher/1.0 Windows");
        client.DefaultRequestHeaders.AcceptEncoding.ParseAdd("identity");
        return client;
    }

    /// <summary>
    /// A fresh request (offset 0, no end) may get a full 200 whose length equals total; anything
    /// else must be a 206 whose Content-Range matches exactly. Resuming at 1000 of 5000 needs
    /// "bytes 1000-4999/5000" and a Content-Length of 4000.
    /// </summary>
    internal static void ValidateResponse(HttpResponseMessage response, long offset, long total, long? end = null)
    {
        if (offset == 0L && !end.HasValue && response.StatusCode == HttpStatusCode.OK)
        {
            Require(response.Content.Headers.ContentLength == total, "下载服务器返回的文件大小不匹配。");
        }
        else
        {
            Require(response.StatusCode == HttpStatusCode.PartialContent, "下载服务器未正确响应续传请求，请稍后重试。");
            var range = response.Content.Headers.ContentRange;
            var last = end ?? total - 1L;
            Require(range != null && range.Unit == "bytes" && range.From == offset && range.To == last && range.Length == total
                && response.Content.Headers.ContentLength == last - offset + 1L, "下载续传范围不匹配。");
        }
        // Any Content-Encoding would make body bytes differ from file bytes, breaking offsets and
        // hashes.
        Require(response.Content.Headers.ContentEncoding.Count == 0, "下载服务器返回了不支持的文件编码。");
    }

    /// <summary>
    /// Loads the manifest into memory, capped at 2 MiB both by declared length and by bytes
    /// actually received, so a body longer than its header claims still stops at the cap.
    /// </summary>
    internal static async Task<byte[]> GetManifest(HttpClient client, CancellationToken token)
    {
        using (var response = await client.GetAsync(Release.ManifestUrl, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            var contentLength = response.Content.Headers.ContentLength;
            // A missing Content-Length also fails, because comparing a null nullable with <=
            // yields false.
            Require(contentLength <= 2L * 1024 * 1024 && contentLength.HasValue, "安装清单过大。");
            using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var output = new MemoryStream())
            {
                var buffer = new byte[16 * 1024];
                int read;
                while ((read = await ReadWithTimeout(input, buffer, token).ConfigureAwait(false)) > 0)
                {
                    Require(output.Length + read <= 2L * 1024 * 1024, "安装清单过大。");
                    output.Write(buffer, 0, read);
                }
                return output.ToArray();
            }
        }
    }

    /// <summary>
    /// Races one read against a 45-second delay. The linked source only cancels the delay once the
    /// read wins, so it does not keep running. When the delay wins, a user cancel is reported as
    /// cancellation, anything else as an IOException asking the user to resume.
    /// </summary>
    internal static async Task<int> ReadWithTimeout(Stream input, byte[] buffer, CancellationToken token)
    {
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            var read = input.ReadAsync(buffer, 0, buffer.Length, token);
            var expired = Task.Delay(45000, timeout.Token);
            var completed = await Task.WhenAny(read, expired).ConfigureAwait(false);
            if (!ReferenceEquals(completed, read))
            {
                token.ThrowIfCancellationRequested();
                throw new IOException("下载连接超时，点击继续下载即可断点续传。");
            }
            timeout.Cancel();
            return await read.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Main archive download with a fixed URL, reporting in the 0–65% band of overall progress.
    /// </summary>
    internal static Task Download(HttpClient client, string path, long total, IProgress<ProgressInfo> progress, CancellationToken token)
    {
        return Download(
            client,
            Release.ArchiveUrl,
            path, total, progress, token, 0, 65,
            "正在下载");
    }

    /// <summary>
    /// Resumes into path: bytes already on disk are kept and only the rest is requested with an
    /// open-ended Range. A file already of total length returns without any request; a longer one
    /// fails. Content is not hashed here; Install hashes the whole file afterwards.
    /// </summary>
    internal static async Task Download(HttpClient client, string url, string path, long total, IProgress<ProgressInfo> progress, CancellationToken token,
        int percentFrom, int percentSpan, string label)
    {
        NoReparse(path);
        var existing = File.Exists(path) ? new FileInfo(path).Length : 0L;
        Require(existing <= total, "缓存文件大小异常，请通过启动器重新选择安装目录。");
        if (existing != total)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                if (existing > 0)
                {
                    request.Headers.Range = new RangeHeaderValue(existing, null);
                }
                using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    ValidateResponse(response, existing, total);
                    using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var output = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, 1024 * 1024, true))
                    {
                        // Rechecks the length after opening in case the file changed since it was
                        // measured; FileShare.Read stops other writers while it is open.
                        Require(output.Length == existing, "下载缓存正在被另一个启动器使用。");
                        output.Position = existing;
                        var buffer = new byte[1024 * 1024];
                        // sampleBytes and sampleTime mark the previous sample, so speed counts
                        // only bytes received in this session, not the resumed prefix.
                        long received = existing; long sampleBytes = existing; var clock = Stopwatch.StartNew();
                        double sampleTime = 0, smoothed = 0;
                        progress.Report(Transfer(label, received, total, 0, percentFrom, percentSpan));
                        int count;
                        while ((count = await ReadWithTimeout(input, buffer, token).ConfigureAwait(false)) > 0)
                        {
                            Require(received + count <= total, "下载内容超出声明大小。");
                            await output.WriteAsync(buffer, 0, count, token).ConfigureAwait(false); received += count;
                            // Samples at most every 0.25 s, plus once at the end. Speed is
                            // smoothed 80% old, 20% new: old 10 MB/s and new 20 MB/s give 12 MB/s;
                            // the first sample is taken as is.
                            if (clock.Elapsed.TotalSeconds - sampleTime >= 0.25 || received == total)
                            {
                                var now = clock.Elapsed.TotalSeconds;
                                var instant = (received - sampleBytes) / Math.Max(0.001, now - sampleTime);
                                smoothed = smoothed <= 0 ? instant : smoothed * 0.8 + instant * 0.2;
                                progress.Report(Transfer(label, received, total, smoothed, percentFrom, percentSpan)); sampleBytes = received; sampleTime = now;
                            }
                        }
                        // A stream that ends early leaves the partial file for the next call to
                        // resume from.
                        Require(received == total, "下载中断，已保留进度。请点击继续下载。");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Shows GB once total reaches 1 GiB, else MB. Percent is from + received*span/total,
    /// multiplied first in long so small fractions survive integer division: from 0, span 65, half
    /// received gives 32. Max(1, total) avoids dividing by zero.
    /// </summary>
    internal static ProgressInfo Transfer(string label, long received, long total, double speed, int percentFrom, int percentSpan)
    {
        var text = total >= 1073741824L
            ? $"{label}  {received / 1073741824.0:0.00} / {total / 1073741824.0:0.00} GB"
            : $"{label}  {received / 1048576.0:0.0} / {total / 1048576.0:0.0} MB";
        return new ProgressInfo(text, percentFrom + (int)(received * percentSpan / Math.Max(1L, total))) { Received = received, Total = total, BytesPerSecond = speed, Transfer = true };
    }

    /// <summary>
    /// Extracts or only verifies the archive against the manifest. With destination null, writes go
    /// to Stream.Null and paths resolve under a temp folder just for validation. Every entry must
    /// sit under "Windows/", appear once and match its record in size and SHA-256; the embedded
    /// manifest must match manifestHash; and at the end every record must have been seen.
    /// </summary>
    internal static void WalkArchive(string archive, InstallManifest manifest, string destination, IProgress<ProgressInfo> progress, CancellationToken token, string manifestHash = Release.ManifestHash)
    {
        var records = manifest.files.ToDictionary(f => f.path, StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long done = 0; var total = manifest.files.Sum(f => f.bytes);
        using (var zip = ZipFile.OpenRead(archive))
        {
            Require(zip.Entries.Count <= 15000, "压缩包文件数量异常。");
            foreach (var entry in zip.Entries)
            {
                token.ThrowIfCancellationRequested();
                Require(entry.FullName.StartsWith(Release.ArchivePrefix, StringComparison.Ordinal), "安装包目录与发布清单不符。");
                var relative = entry.FullName.Substring(Release.ArchivePrefix.Length);
                var output = SafePath(destination ?? Path.Combine(Path.GetTempPath(), "ChronicleArchiveValidation"), relative);
                // The upper 16 bits of a zip entry's external attributes hold the Unix mode; file
                // type 0xA000 marks a symbolic link.
                Require(((entry.ExternalAttributes >> 16) & 0xF000) != 0xA000, "安装包不能包含符号链接。");
                var isManifest = relative == "install-manifest.json";
                Require(seen.Add(relative), "压缩包存在重复文件。");
                if (isManifest)
                {
                    Require(entry.Length < 2097152L, "压缩包清单过大。");
                }
                else
                {
                    // Declared size is checked before reading so a mismatched entry fails early;
                    // bytes are still counted during the copy below.
                    Require(records.TryGetValue(relative, out FileRecord record) && record.bytes == entry.Length, "压缩包内容与安装清单不符：" + relative);
                }
                using (var input = entry.Open())
                {
                    if (isManifest)
                    {
                        using (var manifestBytes = new MemoryStream())
                        {
                            input.CopyTo(manifestBytes);
                            var bytes = manifestBytes.ToArray();
                            Require(HashBytes(bytes) == manifestHash, "压缩包内的安装清单校验失败。");
                            if (destination != null) File.WriteAllBytes(output, bytes);
                        }
                        continue;
                    }
                    var record = records[relative];
                    // Resume interrupted extractions instead of forcing multi-gigabyte
                    // content back to zero. Validate every skipped file's size and
                    // SHA-256 before counting progress.
                    if (destination != null && File.Exists(output) &&
                        new FileInfo(output).Length == record.bytes &&
                        HashFile(output, token) == record.sha256)
                    {
                        done += record.bytes;
                        continue;
                    }
                    if (destination != null)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(output));
                        // Content goes to a ".incoming" file and replaces the final name only
                        // after its hash passes, so a failed or cancelled entry never leaves a bad
                        // file under the real name.
                        NoReparse(output + ".incoming");
                    }
                    using (var sha = SHA256.Create())
                    using (var file = destination == null ? Stream.Null : new FileStream(output + ".incoming", FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[1024 * 1024]; long written = 0; int count;
                        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            token.ThrowIfCancellationRequested();
                            written += count;
                            Require(written <= record.bytes, "解压内容超出清单大小。");
                            file.Write(buffer, 0, count); sha.TransformBlock(buffer, 0, count, null, 0);
                            // Extraction fills the 75–99% band: done plus written at half of total
                            // gives 75 + 12 = 87.
                            progress.Report(new ProgressInfo("正在校验并安装游戏  " + relative, 75 + (int)((done + written) * 24L / total)));
                        }
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        Require(written == record.bytes && BitConverter.ToString(sha.Hash).Replace("-", String.Empty).ToLowerInvariant() == record.sha256, "文件校验失败：" + relative);
                    }
                    if (destination != null)
                    {
                        // Existing target is deleted first because File.Move does not overwrite.
                        if (File.Exists(output)) File.Delete(output);
                        File.Move(output + ".incoming", output);
                    }
                }
                // Progress advances by the manifest size after each verified entry; the embedded
                // manifest never reaches here because of its continue.
                done += records[relative].bytes;
            }
        }
        // The +1 is install-manifest.json, the only entry without a record; since non-manifest
        // entries must be records and seen holds no duplicates, this proves the archive held
        // exactly the manifest files plus the manifest.
        Require(seen.Count == records.Count + 1 && records.Keys.All(seen.Contains), "安装包缺少游戏文件。");
    }

    /// <summary>
    /// Paths that cleanup and merging never touch: saves, the user config, the launcher's own files
    /// and its settings. A blank path counts as protected, so nothing is deleted for it. Separators
    /// are normalized, so "\PRO_C\Saved\x" matches too.
    /// </summary>
    internal static bool IsProtectedLegacyPath(string relative)
    {
        if (string.IsNullOrWhiteSpace(relative)) return true;
        var normalized = relative.Replace('\\', '/').TrimStart('/');
        return normalized.Equals("PRO_C/Saved", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("PRO_C/Saved/", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("PRO_C/Config/UserGame.ini", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("ChronicleLauncher.exe", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("ChronicleLauncher.exe.config", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("ChronicleLauncher.exe.old-launcher", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("launcher-settings.json", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resets attributes so a read-only file can still be deleted; a failed reset is ignored and
    /// File.Delete reports any real failure.
    /// </summary>
    private static void DeleteFileSafe(string path)
    {
        if (!File.Exists(path)) return;
        NoReparse(path);
        try { File.SetAttributes(path, FileAttributes.Normal); } catch (Exception) { }
        File.Delete(path);
    }

    /// <summary>
    /// Deletes every non-protected file under the subtree and leaves directories to
    /// PruneEmptyDirsUnder. root must be normalized with no trailing separator for the substring to
    /// give the relative path.
    /// </summary>
    private static void DeleteManagedTreeFiles(string root, string relSubdir)
    {
        var directory = SafePath(root, relSubdir);
        if (!Directory.Exists(directory)) return;
        NoReparse(directory);
        foreach (var file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
        {
            var rel = file.Substring(root.Length + 1).Replace('\\', '/');
            if (!IsProtectedLegacyPath(rel)) DeleteFileSafe(file);
        }
    }

    /// <summary>
    /// Depth-first, so a chain of empty directories empties from the bottom and is removed in one
    /// pass. The protected directory and everything under it are skipped; delete failures are
    /// ignored.
    /// </summary>
    private static void PruneEmptyDirsUnder(string dir, string protectedPrefix)
    {
        if (!Directory.Exists(dir)) return;
        NoReparse(dir);
        foreach (var child in Directory.GetDirectories(dir))
        {
            if (protectedPrefix != null &&
                (child.Equals(protectedPrefix, StringComparison.OrdinalIgnoreCase) ||
                 child.StartsWith(protectedPrefix + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            PruneEmptyDirsUnder(child, protectedPrefix);
            try
            {
                if (!Directory.EnumerateFileSystemEntries(child).Any())
                    Directory.Delete(child, false);
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Removes an older version while keeping protected paths, and refuses when no legacy install
    /// is present. Order: files the old manifest lists, the manifest and build markers, then whole
    /// managed subtrees (catching files the old manifest did not list), then empty directories.
    /// </summary>
    internal static void CleanLegacyInstall(string root, InstallManifest existing)
    {
        root = NormalizeRoot(root);
        Require(existing != null && !IsLimgrave(existing), "仅允许清理旧版本客户端目录。");
        Patcher.RequireGameStopped(root);
        foreach (var file in existing.files)
        {
            if (IsProtectedLegacyPath(file.path)) continue;
            DeleteFileSafe(SafePath(root, file.path));
        }
        DeleteFileSafe(SafePath(root, "install-manifest.json"));
        DeleteFileSafe(SafePath(root, "client-build.json"));
        foreach (var rel in new[] { "Engine", "PRO_C/Binaries", "PRO_C/Content", "PRO_C/Plugins" })
        {
            DeleteManagedTreeFiles(root, rel);
        }
        // Made absolute so it compares equal to paths from Directory.GetDirectories, which are
        // absolute because top is built from the normalized root.
        var savedFull = Path.GetFullPath(Path.Combine(root, "PRO_C", "Saved"));
        foreach (var preservePrefix in new[] { "Engine", "PRO_C" })
        {
            var top = Path.Combine(root, preservePrefix);
            PruneEmptyDirsUnder(top, savedFull);
            try
            {
                if (Directory.Exists(top) && !Directory.EnumerateFileSystemEntries(top).Any())
                    Directory.Delete(top, false);
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Moves every staged file over root, overwriting, skipping protected paths and discarding the
    /// stage marker. The manifest moves last, so an interrupted merge never leaves a manifest
    /// describing files not yet in place, and the marker goes after it, so the next Install still
    /// recognizes the stage of an interrupted merge.
    /// </summary>
    internal static void MoveStagedIntoRoot(string stage, string root)
    {
        root = NormalizeRoot(root);
        var stageFull = Path.GetFullPath(stage).TrimEnd('\\');
        string incomingManifest = null;
        foreach (var file in Directory.GetFiles(stageFull, "*", SearchOption.AllDirectories))
        {
            var rel = file.Substring(stageFull.Length + 1).Replace('\\', '/');
            if (rel.Equals(".chronicle-stage", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (rel.Equals("install-manifest.json", StringComparison.OrdinalIgnoreCase))
            {
                incomingManifest = file;
                continue;
            }
            if (IsProtectedLegacyPath(rel)) continue;
            var dest = SafePath(root, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            NoReparse(dest);
            if (File.Exists(dest)) DeleteFileSafe(dest);
            File.Move(file, dest);
        }
        Require(incomingManifest != null && File.Exists(incomingManifest), "安装暂存目录缺少 install-manifest.json。");
        var manifestDest = SafePath(root, "install-manifest.json");
        if (File.Exists(manifestDest)) DeleteFileSafe(manifestDest);
        File.Move(incomingManifest, manifestDest);
        DeleteFileSafe(Path.Combine(stageFull, ".chronicle-stage"));
        // Removing the stage is best effort; leftover files do not fail the install.
        try { if (Directory.Exists(stageFull)) Directory.Delete(stageFull, true); } catch (Exception) { }
    }

    /// <summary>
    /// Cleans the old install, then merges a finished stage; CleanLegacyInstall throws when root
    /// holds no legacy install, so nothing is moved in that case.
    /// </summary>
    internal static void ReplaceLegacyFromStage(string root, string stage)
    {
        root = NormalizeRoot(root);
        var existing = InstalledManifest(root);
        CleanLegacyInstall(root, existing);
        MoveStagedIntoRoot(stage, root);
    }

    internal static async Task Install(string root, IProgress<ProgressInfo> progress, CancellationToken token)
    {
        root = NormalizeRoot(root);
        // A legacy replace keeps the old manifest in the download cache until the new files are in
        // place, so a retry after its old files were cleared still replaces in place.
        var legacyManifest = SafePath(root + ".download-cache", "legacy-install-manifest.json");
        var existing = InstalledManifest(root) ?? (File.Exists(legacyManifest) ? ReadManifest(File.ReadAllBytes(legacyManifest), false) : null);
        // legacyUnzip means root holds an older distribution to replace in place, keeping saves;
        // otherwise root must be absent or empty.
        var legacyUnzip = existing != null && !IsLimgrave(existing);
        if (legacyUnzip) Patcher.RequireGameStopped(root);
        else Require(!Directory.Exists(root) || !Directory.EnumerateFileSystemEntries(root).Any(),
            "安装目录已有文件，请选择一个空文件夹；现有游戏可直接选择其安装位置。");
        // Stage and cache are siblings of root, e.g. "D:\Game.<build>.installing", so they stay on
        // the same drive and the final Directory.Move is a rename.
        var stage = root + "." + Release.Build + ".installing";
        var download = root + ".download-cache";
        NoReparse(stage); NoReparse(download);
        var stageMarker = Path.Combine(stage, ".chronicle-stage");
        // An existing stage is reused only if its marker matches this product and build; any other
        // folder of that name is left alone.
        if (Directory.Exists(stage))
        {
            Require(File.Exists(stageMarker) && File.ReadAllText(stageMarker) == Release.Product + ":" + Release.Build,
                "临时安装目录已被其他文件占用。");
        }
        Directory.CreateDirectory(download);
        if (legacyUnzip) File.WriteAllText(legacyManifest, Release.Json.Serialize(existing));
        // Opened with FileShare.None, so a second launcher opening it gets an IOException and two
        // installs never share the cache.
        using (var archiveLock = new FileStream(Path.Combine(download, "install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        using (var client = Client())
        {
            progress.Report(new ProgressInfo("正在检查游戏安装清单…", 0)); var manifestBytes = await GetManifest(client, token).ConfigureAwait(false);
            var manifest = ReadManifest(manifestBytes, true);
            var path = SafePath(download, "Chronicle-" + Release.Build + ".zip.part");
            var downloaded = File.Exists(path) ? new FileInfo(path).Length : 0L;
            var existingBytes = Directory.Exists(stage) ? StagedBytes(stage) : 0L;
            // Needed space is the remaining download plus the remaining extraction plus a fixed
            // 512 MiB margin. Legacy installs leave extraction out here, because old files can be
            // cleared after the download.
            var remainingDownloadBytes = Math.Max(0L, Release.ArchiveBytes - downloaded);
            var remainingExtractionBytes = Math.Max(0L, Release.InstallBytes - existingBytes);
            var requiredBytes = legacyUnzip
                ? remainingDownloadBytes + 536870912L
                : remainingDownloadBytes + remainingExtractionBytes + 536870912L;
            Require(new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace >=
                requiredBytes,
                legacyUnzip
                    ? "磁盘空间不足。下载精简新版安装包至少需要预留 7 GB 可用空间；校验完成后将自动清理旧版本释放空间。"
                    : "磁盘空间不足。首次安装建议预留 " + Release.RequiredDiskGB + " GB；安装完成后会清理下载缓存。");
            await Download(client, path, Release.ArchiveBytes, progress, token).ConfigureAwait(false);
            progress.Report(new ProgressInfo("正在校验完整安装包，请稍候…", 66));
            // A bad archive is deleted, so the next attempt starts from zero instead of resuming
            // after a corrupt prefix.
            if (HashFile(path, token) != Release.ArchiveHash) { File.Delete(path); throw new IOException("下载文件校验失败，已移除损坏缓存。点击继续下载可重新下载。"); }
            var swappedToFreeSpace = false;
            // Old files are cleared before extraction only when space is short; otherwise the old
            // version stays playable until extraction succeeds.
            if (legacyUnzip && new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace < remainingExtractionBytes + 536870912L)
            {
                progress.Report(new ProgressInfo("正在清理旧版本游戏文件（已保留存档）…", 70));
                CleanLegacyInstall(root, existing);
                swappedToFreeSpace = true;
                Require(new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace >= remainingExtractionBytes + 536870912L,
                    "清理旧版本后磁盘空间仍不足，请至少腾出 7 GB 可用空间后点击继续。");
            }
            Directory.CreateDirectory(stage);
            // Written before extraction so an interrupted stage is recognized next time, and
            // WalkArchive then skips files that already verify.
            File.WriteAllText(stageMarker, Release.Product + ":" + Release.Build);
            WalkArchive(path, manifest, stage, progress, token);
            token.ThrowIfCancellationRequested();
            if (!legacyUnzip)
            {
                // Non-recursive delete only removes the empty root the earlier check required; the
                // stage then becomes the root.
                if (Directory.Exists(root)) Directory.Delete(root, false);
                Directory.Move(stage, root);
                File.Delete(Path.Combine(root, ".chronicle-stage"));
            }
            else
            {
                if (!swappedToFreeSpace)
                {
                    progress.Report(new ProgressInfo("正在清理旧版本游戏文件（已保留存档）…", 99));
                    CleanLegacyInstall(root, existing);
                }
                progress.Report(new ProgressInfo("正在切换到精简新版…", 99));
                MoveStagedIntoRoot(stage, root);
                File.Delete(legacyManifest);
            }
            // The cached archive is removed only after everything succeeded, so any earlier
            // failure can resume without downloading again.
            File.Delete(path);
        }
    }

    /// <summary>
    /// Size of the cached partial archive, or 0 when there is none or any check fails.
    /// </summary>
    internal static long CachedArchiveBytes(string root)
    {
        try
        {
            root = NormalizeRoot(root);
            var path = SafePath(root + ".download-cache", "Chronicle-" + Release.Build + ".zip.part");
            return File.Exists(path) ? new FileInfo(path).Length : 0L;
        }
        catch { return 0L; }
    }

    /// <summary>
    /// Sums file sizes recursively and fails on any reparse point, so the total never includes a
    /// linked tree outside the stage; Install uses it to estimate remaining extraction.
    /// </summary>
    internal static long StagedBytes(string root)
    {
        NoReparse(root);
        long total = 0;
        foreach (var file in Directory.EnumerateFiles(root))
        {
            NoReparse(file);
            total += new FileInfo(file).Length;
        }
        foreach (var directory in Directory.EnumerateDirectories(root))
        {
            total += StagedBytes(directory);
        }
        return total;
    }

    /// <summary>
    /// Before launch the install must pass IsInstalled and both executables must match their
    /// manifest records in size and SHA-256.
    /// </summary>
    internal static void VerifyLaunch(string root)
    {
        Require(IsInstalled(root), "请先安装【源】版本，再启动游戏。");
        var manifest = ReadManifest(File.ReadAllBytes(SafePath(root, "install-manifest.json")), false);
        foreach (var name in new[] { "PRO_C.exe", "PRO_C/Binaries/Win64/PRO_C-Win64-Shipping.exe" })
        {
            var record = manifest.files.SingleOrDefault(f => f.path == name); var path = SafePath(root, name);
            Require(record != null && new FileInfo(path).Length == record.bytes && HashFile(path, CancellationToken.None) == record.sha256,
                "游戏程序校验失败，请通过客户端修复或重新安装。");
        }
    }

    /// <summary>
    /// Points the ManifestUrl in the Chronicle.Update section at the official feed, keeping
    /// quoting, trailing comments and line endings. The build must reach a minimum. Exactly one
    /// such section and one ManifestUrl are required, and any value other than the known feeds is
    /// left unchanged and reported.
    /// </summary>
    internal static string UpdateFeedIni(string text, long build)
    {
        Require(build >= Release.MinimumInstalledBuild,
            "当前客户端过旧，请安装官网最新版启动器和游戏。");
        // Splitting after each "\n" keeps line endings inside each line, so Concat rebuilds the
        // file exactly: "a\r\nb" becomes "a\r\n" and "b".
        var lines = Regex.Split(text, @"(?<=\n)");
        var inUpdateSection = false; int found = 0, changed = 0;
        var section = new Regex(@"^[ \t]*\[(?<name>[^\]\r\n]+)\][ \t]*(?:;[^\r\n]*)?(?:\r?\n)?$",
            RegexOptions.CultureInvariant);
        var feed = new Regex(@"^(?<prefix>[ \t]*ManifestUrl[ \t]*=[ \t]*)(?<value>""[^""\r\n]*""|[^;\r\n]*?)(?<suffix>[ \t]*(?:;[^\r\n]*)?)(?<newline>\r?\n?)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        for (var index = 0; index < lines.Length; index++)
        {
            var sectionMatch = section.Match(lines[index]);
            if (sectionMatch.Success)
            {
                inUpdateSection = string.Equals(sectionMatch.Groups["name"].Value, "Chronicle.Update", StringComparison.OrdinalIgnoreCase);
                if (inUpdateSection) found++;
                continue;
            }
            // A line starting with "[" that is not a valid header fails instead of being taken
            // into the previous section.
            Require(!Regex.IsMatch(lines[index], @"^[ \t]*\["), "更新配置节格式无效，请检查 UserGame.ini。");
            if (inUpdateSection && Regex.IsMatch(lines[index], @"^[ \t]*ManifestUrl[ \t]*=", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                var match = feed.Match(lines[index]);
                Require(match.Success, "更新地址格式无效，请检查 UserGame.ini。");
                changed++;
                var oldValue = match.Groups["value"].Value;
                var unquoted = oldValue;
                // Quoting is recorded so the new value is written back in the same form: a quoted
                // "x" stays quoted.
                var quoted = oldValue.Length >= 2 && oldValue[0] == '"' && oldValue[oldValue.Length - 1] == '"';
                if (quoted) unquoted = oldValue.Substring(1, oldValue.Length - 2);
                Require(unquoted == Release.UpdateFeedUrl ||
                    unquoted == "https://chronicle.example/updates/windows/stable/manifest.json" ||
                    new[]
                    {
                        "https://download.chronicle.example/updates/windows/from-2026112303/",
                        "https://download.chronicle.example/updates/windows/from-2026112601/",
                        "https://download.chronicle.example/updates/windows/from-2026102302/",
                        "https://download.chronicle.example/updates/windows/from-2026102303/",
                        "https://download.chronicle.example/updates/windows/from-2026102503/"
                    }.Any(prefix => unquoted == prefix + "manifest.json"),
                    "当前游戏使用自定义更新地址，请先手动检查 UserGame.ini；启动器保留了该设置。");
                // For `ManifestUrl = "old" ; note` with CRLF, the prefix `ManifestUrl = `, the
                // quotes, ` ; note` and the CRLF all stay; only the URL changes.
                lines[index] = match.Groups["prefix"].Value + (quoted ? "\"" + Release.UpdateFeedUrl + "\"" : Release.UpdateFeedUrl) +
                    match.Groups["suffix"].Value + match.Groups["newline"].Value;
            }
        }
        // changed counts ManifestUrl lines across all matching sections, so a second section or a
        // second key both fail.
        Require(found == 1 && changed == 1, "更新配置缺失或重复，请检查 UserGame.ini。");
        return string.Concat(lines);
    }

    /// <summary>
    /// Reads UserGame.ini in its own encoding, rewrites the feed and swaps the file in. A missing
    /// file is allowed only for a new-distribution install whose manifest does not ship it; a
    /// default section is then written. Files over 128 KiB are refused.
    /// </summary>
    internal static void ConfigureUpdateFeed(string root)
    {
        root = NormalizeRoot(root);
        var manifest = ReadManifest(File.ReadAllBytes(SafePath(root, "install-manifest.json")), false);
        var path = SafePath(root, "PRO_C/Config/UserGame.ini");
        var exists = File.Exists(path);
        Require(exists ? new FileInfo(path).Length <= 128L * 1024 :
            IsLimgrave(manifest) && manifest.files.All(file => !string.Equals(file.path, "PRO_C/Config/UserGame.ini", StringComparison.OrdinalIgnoreCase)),
            "更新配置缺失或过大，请检查游戏安装。");
        var originalBytes = exists ? File.ReadAllBytes(path) : new byte[0];
        // Default is UTF-8 with no BOM and throwOnInvalid, so non-UTF-8 text fails instead of
        // being altered and saved back.
        Encoding encoding = new UTF8Encoding(false, true);
        var offset = 0;
        // The BOM is excluded from decoding and copied back byte for byte, so the file keeps its
        // original mark.
        if (originalBytes.Length >= 3 && originalBytes[0] == 0xef && originalBytes[1] == 0xbb && originalBytes[2] == 0xbf)
        {
            offset = 3;
        }
        else if (originalBytes.Length >= 2 && originalBytes[0] == 0xff && originalBytes[1] == 0xfe)
        {
            encoding = new UnicodeEncoding(false, false, true);
            offset = 2;
        }
        else if (originalBytes.Length >= 2 && originalBytes[0] == 0xfe && originalBytes[1] == 0xff)
        {
            encoding = new UnicodeEncoding(true, false, true);
            offset = 2;
        }
        var text = encoding.GetString(originalBytes, offset, originalBytes.Length - offset);
        var updated = exists ? UpdateFeedIni(text, manifest.build) :
            "[Chronicle.Update]\r\nManifestUrl=\"https://download.chronicle.example/updates/windows/stable/manifest.json\"\r\nChannel=stable\r\nAllowUnpublishedFeed=False\r\n";
        // Unchanged text means no write at all.
        if (updated == text) return;
        var encoded = encoding.GetBytes(updated);
        var replacement = new byte[offset + encoded.Length];
        Array.Copy(originalBytes, replacement, offset);
        Array.Copy(encoded, 0, replacement, offset, encoded.Length);
        // Unique temp name beside the target, so File.Replace stays on one volume; CreateNew fails
        // if the name exists.
        var temp = path + ".launcher-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            NoReparse(temp);
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(replacement, 0, replacement.Length);
                // Flush(true) forces the bytes to disk before the swap.
                output.Flush(true);
            }
            NoReparse(path);
            if (exists)
            {
                // Rereads right before replacing; if another program changed the file since it was
                // read, the write is aborted instead of overwriting that change.
                Require(File.ReadAllBytes(path).SequenceEqual(originalBytes), "更新配置同时被其他程序修改，请重试启动。");
                File.Replace(temp, path, null);
            }
            else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// A missing key, or Installed not equal to 1, means the runtime is needed.
    /// </summary>
    internal static bool NeedsRuntime()
    {
        using (var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\VisualStudio\\14.0\\VC\\Runtimes\\x64"))
        {
            return key == null || Convert.ToInt32(key.GetValue("Installed", 0)) != 1;
        }
    }

    /// <summary>
    /// Runs the bundled runtime installer only if its digest matches the installed manifest, waits
    /// for it, and throws for any exit code outside the accepted list. UseShellExecute lets Windows
    /// show its elevation prompt.
    /// </summary>
    internal static void InstallRuntime(string root)
    {
        var manifest = ReadManifest(File.ReadAllBytes(SafePath(root, "install-manifest.json")), false);
        var record = manifest.files.SingleOrDefault(f => f.path == "Engine/Extras/Redist/en-us/vc_redist.x64.exe");
        var installer = SafePath(root, "Engine/Extras/Redist/en-us/vc_redist.x64.exe");
        Require(record != null && HashFile(installer, CancellationToken.None) == record.sha256, "Microsoft 运行库安装程序校验失败。");
        using (var process = Process.Start(new ProcessStartInfo(installer, "/install /passive /norestart") { WorkingDirectory = root, UseShellExecute = true }))
        {
            process.WaitForExit();
            Require(new[] { 0, 1638, 3010 }.Contains(process.ExitCode),
                "Microsoft 运行库未安装完成，请允许 Windows 安装提示后重试。");
        }
    }
}
