/*
 * Holds the fixed data for one downloadable build: where its archive and manifest live, their
 * expected 64-character hex hashes, sizes, file count, several update feed addresses and a shared
 * JSON serializer. The public classes with lowercase fields take the shape of JSON that
 * JavaScriptSerializer fills from matching keys. ProgressInfo pairs a status text with a
 * percentage.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

static class Release {
    internal const string Product = "LANSANOR-Chronicle-Windows";
    internal const long Build = 2026112001;
    internal const long MinimumInstalledBuild = 2026102302;
    internal const int ManifestFiles = 3064;
    internal const long ArchiveBytes = 10580861620;
    internal const long InstallBytes = 11278376988;
    internal const string ArchivePrefix = "Windows/";
    internal const string Origin = "https://download.launcher.example";
    internal const string ArchiveUrl = "https://download.launcher.example/windows/releases/2026112001/LANSANOR_Chronicle_Competition_Win64_20261120.zip";
    internal const string ArchiveHash = "25aded3254f4039861df202a18340c4529afc174b3400e97fb23c850d57a8c37";
    internal const string ManifestUrl = "https://download.launcher.example/windows/releases/2026112001/windows-install-manifest.json";
    internal const string ManifestHash = "7fb7642428c0f61490ad47b15492e534e528d6bb5a98bae550fe7afd950c9ffe";
    internal const string UpdateFeedUrl = "https://download.launcher.example/updates/windows/stable/manifest.json";
    internal const string UpdateFeedFrom2302Url = "https://download.launcher.example/updates/windows/from-2026102302/manifest.json";
    internal const string UpdateFeedFrom2303Url = "https://download.launcher.example/updates/windows/from-2026102303/manifest.json";
    internal const string UpdateFeedFrom2503Url = "https://download.launcher.example/updates/windows/from-2026102503/manifest.json";
    internal static long RequiredDiskGB {
        // Math.Ceiling rounds the fractional figure up, so 22.39610952 becomes 23, and the
        // reported requirement never falls below the exact value.
        get { return (long)Math.Ceiling(22.39610952); }
    }
    /// <summary>
    /// MaxJsonLength is 4 * 1024 * 1024 = 4,194,304 characters, and JavaScriptSerializer refuses
    /// longer input, so a larger manifest cannot be deserialized through this instance.
    /// </summary>
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
}

public sealed class FileRecord {
    /// <summary>
    /// Each entry gives a relative path, its byte size and its SHA-256 hash as text.
    /// </summary>
    public string path; public long bytes; public string sha256;
}
public sealed class InstallManifest {
    public int schema; public string product_id; public string platform; public string channel; public string version; public long build; public List<FileRecord> files;
}
public sealed class LauncherSettings {
    public string install_root;
}

internal sealed class ProgressInfo { internal string Text; internal int Percent; internal ProgressInfo(string text, int percent) { Text = text; Percent = percent; } }
