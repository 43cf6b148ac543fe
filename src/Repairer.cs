/*
 * Checks an installed game against its install manifest and repairs it. Verify reads the installed
 * manifest and lists every file that is missing or differs in size or SHA-256. ReconcileBuildMarker
 * makes client-build.json and its manifest record agree with the manifest's build again, since the
 * manifest is the authority and the marker is only written by updates. RepairFromArchive takes the
 * damaged files one by one from the release zip, verifies each against the installed manifest in a
 * ".incoming" file beside its target and only then swaps it in. Every path goes through SafePath,
 * and every failed check raises IOException through Installer.Require.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;

internal static class Repairer
{
    /// <summary>
    /// Returns, in manifest order, every record whose file is missing or differs in size or
    /// SHA-256. Size is compared first, so a file of the wrong length is reported without hashing
    /// it. Progress runs from 0 to 100 by bytes checked; the token is checked before each file and
    /// during hashing.
    /// </summary>
    internal static IReadOnlyList<FileRecord> Verify(string root, IProgress<ProgressInfo> progress, CancellationToken token)
    {
        root = Installer.NormalizeRoot(root);
        var manifest = Installer.ReadManifest(File.ReadAllBytes(Installer.SafePath(root, "install-manifest.json")), false);
        var damaged = new List<FileRecord>();
        long done = 0; var total = Math.Max(1L, manifest.files.Sum(f => f.bytes));
        foreach (var record in manifest.files)
        {
            token.ThrowIfCancellationRequested();
            progress.Report(new ProgressInfo("正在校验游戏文件  " + record.path, (int)(done * 100L / total)));
            var path = Installer.SafePath(root, record.path);
            if (!File.Exists(path) || new FileInfo(path).Length != record.bytes || Installer.HashFile(path, token) != record.sha256)
            {
                damaged.Add(record);
            }
            done += record.bytes;
        }
        progress.Report(new ProgressInfo(damaged.Count == 0 ? "游戏文件校验完成，未发现问题。" : "发现 " + damaged.Count + " 个文件需要修复。", 100));
        return damaged;
    }

    /// <summary>
    /// Rewrites client-build.json and the manifest's record for it from the manifest's channel,
    /// build and version when the marker is missing, unreadable or names another build, or when the
    /// record does not match the marker's size and SHA-256. The manifest's JSON is edited as
    /// ApplyStaged does, so every other field and record stays as it was; the marker record is
    /// replaced where it stood, or appended when there was none. Returns true when it wrote
    /// anything, false on a consistent install.
    /// </summary>
    internal static bool ReconcileBuildMarker(string root)
    {
        root = Installer.NormalizeRoot(root);
        var manifestPath = Installer.SafePath(root, "install-manifest.json");
        var markerPath = Installer.SafePath(root, "client-build.json");
        var manifestBytes = File.ReadAllBytes(manifestPath);
        var manifest = Installer.ReadManifest(manifestBytes, false);
        var record = manifest.files.SingleOrDefault(f => String.Equals(f.path, "client-build.json", StringComparison.OrdinalIgnoreCase));
        // Same size limit as CurrentBuild, so an oversized marker counts as unreadable without
        // being loaded.
        var markerBytes = File.Exists(markerPath) && new FileInfo(markerPath).Length <= 65536 ? File.ReadAllBytes(markerPath) : null;
        if (markerBytes != null && MarkerBuild(markerBytes) == manifest.build && record != null
            && record.bytes == markerBytes.Length && record.sha256 == Installer.HashBytes(markerBytes))
        {
            return false;
        }
        var buildBytes = Patcher.BuildMarkerBytes(manifest.channel, manifest.build, manifest.version);
        var markerRecord = new Dictionary<string, object> { { "path", "client-build.json" }, { "bytes", (long)buildBytes.Length }, { "sha256", Installer.HashBytes(buildBytes) } };
        var manifestJson = Json.Object(new UTF8Encoding(false, true).GetString(manifestBytes));
        var existingFiles = Json.Array(manifestJson, "files");
        Installer.Require(existingFiles != null, "当前安装清单无效。");
        var files = new List<object>();
        var listed = false;
        foreach (var item in existingFiles)
        {
            var o = item as Dictionary<string, object>;
            if (o != null && String.Equals(Json.String(o, "path"), "client-build.json", StringComparison.OrdinalIgnoreCase))
            {
                files.Add(markerRecord);
                listed = true;
            }
            else files.Add(item);
        }
        if (!listed) files.Add(markerRecord);
        manifestJson["files"] = files;
        var newManifest = Json.Bytes(manifestJson);
        // Parsed before writing, so an invalid result throws while the old manifest is on disk.
        Installer.ReadManifest(newManifest, false);
        Patcher.WriteAtomic(manifestPath, newManifest);
        Patcher.WriteAtomic(markerPath, buildBytes);
        return true;
    }

    /// <summary>
    /// The build a marker names, or 0 when it is not valid UTF-8 JSON of this product with a
    /// positive build, so every unreadable marker compares unequal to the manifest's build.
    /// </summary>
    private static long MarkerBuild(byte[] bytes)
    {
        try
        {
            var values = Json.Object(new UTF8Encoding(false, true).GetString(bytes));
            long build;
            return values != null && Json.String(values, "product_id") == "PRO-C-Chronicle-Windows"
                && Json.Integer(values, "build", out build) && build >= 1 ? build : 0L;
        }
        catch (Exception)
        {
            return 0L;
        }
    }

    /// <summary>
    /// Opens the release zip on a seekable stream and, for each damaged record, reads only the
    /// entry prefix + path. Its bytes go to a ".incoming" file beside the target and must match the
    /// installed manifest's size and SHA-256 before Patcher.ReplaceFile swaps them in; a missing
    /// entry or any mismatch throws and leaves the target as it was. The stream stays open for the
    /// caller. Progress runs from 0 to 100 by bytes repaired.
    /// </summary>
    internal static void RepairFromArchive(Stream archive, string root, IReadOnlyList<FileRecord> damaged, string prefix, IProgress<ProgressInfo> progress, CancellationToken token)
    {
        root = Installer.NormalizeRoot(root);
        Patcher.RequireGameStopped(root);
        var manifest = Installer.ReadManifest(File.ReadAllBytes(Installer.SafePath(root, "install-manifest.json")), false);
        var records = manifest.files.ToDictionary(f => f.path, StringComparer.OrdinalIgnoreCase);
        long done = 0; var total = Math.Max(1L, damaged.Sum(f => f.bytes));
        using (var zip = new ZipArchive(archive, ZipArchiveMode.Read, true))
        {
            foreach (var damagedRecord in damaged)
            {
                token.ThrowIfCancellationRequested();
                // The installed manifest's record is the reference, not the one passed in.
                Installer.Require(records.TryGetValue(damagedRecord.path, out FileRecord record), "待修复文件不在安装清单中：" + damagedRecord.path);
                var entry = zip.GetEntry(prefix + record.path);
                Installer.Require(entry != null && entry.Length == record.bytes, "安装包中缺少该文件或大小不符：" + record.path);
                var target = Installer.SafePath(root, record.path);
                var incoming = target + ".incoming";
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                Installer.NoReparse(incoming);
                try
                {
                    long written = 0;
                    using (var input = entry.Open())
                    using (var file = new FileStream(incoming, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[1024 * 1024]; int count;
                        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            token.ThrowIfCancellationRequested();
                            written += count;
                            Installer.Require(written <= record.bytes, "修复内容超出清单大小：" + record.path);
                            file.Write(buffer, 0, count);
                            progress.Report(new ProgressInfo("正在修复游戏文件  " + record.path, (int)((done + written) * 100L / total)));
                        }
                        file.Flush(true);
                    }
                    Installer.Require(written == record.bytes && Installer.HashFile(incoming, token) == record.sha256, "修复文件校验失败：" + record.path);
                    Patcher.ReplaceFile(incoming, target);
                }
                finally
                {
                    if (File.Exists(incoming)) File.Delete(incoming);
                }
                done += record.bytes;
            }
        }
        progress.Report(new ProgressInfo("游戏文件修复完成。", 100));
    }
}
