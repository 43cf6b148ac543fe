/*
 * Holds the fixed release numbers, byte counts, download and update addresses with their expected
 * hashes, and one shared JSON serializer, all as compile-time constants or static members that the
 * rest of the program reads. Everything is held in one static class, so nothing is set up at run
 * time.
 */
using System;
using System.Web.Script.Serialization;

internal static class Release
{
    internal const string Product = "LANSANOR-Chronicle-Windows";
    internal const string LauncherProduct = "LANSANOR-Chronicle-Launcher-Windows";
    /// <summary>
    /// Launcher build and version are kept apart from the game's Build below, so the two are
    /// released and compared independently.
    /// </summary>
    internal const long LauncherBuild = 2026120903;
    internal const string LauncherVersion = "2.2.2";
    internal const long Build = 2026120901;
    internal const long MinimumLimgraveBuild = 2026112303;
    internal const long MinimumInstalledBuild = 2026102302;
    internal const int ManifestFiles = 3417;
    internal const long ArchiveBytes = 5880103463;
    internal const long InstallBytes = 6485605768;
    /// <summary>
    /// Path prefix kept as its own constant beside the archive values.
    /// </summary>
    internal const string ArchivePrefix = "Windows/";
    internal const string Origin = "https://download.chronicle.example";
    internal const string LauncherFeedUrl = Origin + "/launcher/launcher-manifest.json";
    internal const string ArchiveUrl = Origin + "/windows/releases/2026120901/Chronicle-Limgrave-Win64-2026120901.zip";
    internal const string ArchiveHash = "c40d4198cda4bbff982e6636d7dee6cbfddf075502439b477b0690eb769a19ff";
    internal const string ManifestUrl = Origin + "/windows/releases/2026120901/windows-install-manifest.json";
    internal const string ManifestHash = "4aaeb4b99af7aff2b44575a41cb5bd0f0af27057227943330dfb0d720c5ae322";
    internal const string UpdateFeedUrl = Origin + "/updates/windows/stable/manifest.json";
    internal const string UpdateFeedFrom112303Url = Origin + "/updates/windows/from-2026112303/manifest.json";
    internal const string UpdateFeedFrom112601Url = Origin + "/updates/windows/from-2026112601/manifest.json";
    internal const string UpdateFeedFrom2302Url = Origin + "/updates/windows/from-2026102302/manifest.json";
    internal const string UpdateFeedFrom2303Url = Origin + "/updates/windows/from-2026102303/manifest.json";
    internal const string UpdateFeedFrom2503Url = Origin + "/updates/windows/from-2026102503/manifest.json";
    /// <summary>
    /// Decimal gigabytes, rounded up: 5880103463 × 2.2 = 12936227618.6 bytes, divided by 10^9 gives
    /// 12.94, and the ceiling is 13. Changing ArchiveBytes changes this result with it.
    /// </summary>
    internal static long RequiredDiskGB { get { return (long)Math.Ceiling(ArchiveBytes * 2.2d / 1000000000d); } }
    /// <summary>
    /// One shared instance caps JSON text at 4,194,304 characters (4 × 1024 × 1024), so any caller
    /// serializing or deserializing past that length fails.
    /// </summary>
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
}
