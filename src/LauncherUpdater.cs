/*
 * Finds, downloads and installs a newer build of this launcher, and also defines the signed-in
 * account state and the shape of a sign-in reply. CheckAsync fetches the JSON manifest and passes
 * it to ParseManifest, then compares build numbers. DownloadAndStageAsync takes the parsed release
 * and stores the hash-checked launcher, plus an optional config, in a staging folder for that
 * build. LaunchApplyScript then writes the script from BuildApplyScript and starts it without
 * waiting, and the caller is expected to exit. The script copies the files into place once this
 * process is gone and starts the new launcher.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

internal static class LauncherUpdater
{
    /// <summary>
    /// The manifest cap of 262,144 is applied twice: once to the raw response bytes and once to the
    /// decoded string, where it counts UTF-16 characters.
    /// </summary>
    internal const int MaxManifestBytes = 256 * 1024;
    /// <summary>
    /// A launcher download must be between 32,768 and 67,108,864 bytes, both limits inclusive.
    /// </summary>
    internal const long MinLauncherBytes = 32L * 1024;
    internal const long MaxLauncherBytes = 64L * 1024 * 1024;
    internal const long MaxConfigBytes = 64L * 1024;

    /// <summary>
    /// Every check in this class goes through this helper, so each failure carries its own message
    /// text.
    /// </summary>
    static void Require(bool condition, string message)
    {
        Installer.Require(condition, message);
    }

    /// <summary>
    /// All required fields are checked in one Require, so any single bad field gives the same
    /// message. Hashes are lowercased on return so the stored values always have one case.
    /// </summary>
    internal static LauncherRelease ParseManifest(string text, string feedUrl, string channel = "stable")
    {
        string discard;
        // Only the pass or fail result of SafeUrl is used; its out value is discarded.
        Require(Patcher.SafeUrl(feedUrl, out discard), "启动器更新地址必须使用 HTTPS。");
        Require(text != null && text.Length <= MaxManifestBytes, "启动器更新清单无效。");
        var data = Json.Object(text);
        Require(data != null, "启动器更新清单格式无效。");
        long schema = 0, build = 0, bytes = 0;
        string version = Json.String(data, "version");
        string url = Json.String(data, "url");
        string sha = Json.String(data, "sha256");
        // The order matters because && stops at the first false check: the schema value is read
        // only after Json.Integer succeeds, and version and url are null-checked before Length and
        // SameOrigin use them.
        Require(Json.Integer(data, "schema", out schema) && schema == 1 &&
                Json.String(data, "product_id") == Release.LauncherProduct &&
                Json.String(data, "platform") == "Win64" &&
                Json.String(data, "channel") == channel &&
                !string.IsNullOrWhiteSpace(version) && version.Length <= 64 &&
                Json.Integer(data, "launcher_build", out build) && build >= 1 &&
                url != null && Patcher.SameOrigin(feedUrl, url) &&
                sha != null && Regex.IsMatch(sha, "^[0-9a-fA-F]{64}$") &&
                Json.Integer(data, "bytes", out bytes) &&
                bytes >= MinLauncherBytes && bytes <= MaxLauncherBytes,
                "启动器更新清单字段、来源或校验值无效。");

        string configUrl = Json.String(data, "config_url");
        string configSha = Json.String(data, "config_sha256");
        long configBytes = 0;
        // The config is optional. When config_url is present, its hash and size must be valid and
        // it must come from the same origin as the feed.
        if (!string.IsNullOrWhiteSpace(configUrl))
        {
            Require(Patcher.SameOrigin(feedUrl, configUrl) &&
                    configSha != null && Regex.IsMatch(configSha, "^[0-9a-fA-F]{64}$") &&
                    Json.Integer(data, "config_bytes", out configBytes) &&
                    configBytes >= 1 && configBytes <= MaxConfigBytes,
                    "启动器配置文件清单无效。");
        }
        else
        {
            // A whitespace-only config_url is reset to null here, so DownloadAndStageAsync skips
            // the config step.
            configUrl = null;
            configSha = null;
            configBytes = 0;
        }

        var notes = Json.String(data, "notes") ?? "";
        // The notes are cut to 400 characters before Trim, so the stored notes can end up shorter
        // than 400.
        if (notes.Length > 400) notes = notes.Substring(0, 400);
        // The version is trimmed only after the 64-character check, so surrounding spaces count
        // toward that limit.
        return new LauncherRelease
        {
            launcher_build = build,
            version = version.Trim(),
            channel = channel,
            url = url,
            sha256 = sha.ToLowerInvariant(),
            bytes = bytes,
            config_url = configUrl,
            config_sha256 = configSha == null ? null : configSha.ToLowerInvariant(),
            config_bytes = configBytes,
            notes = notes.Trim()
        };
    }

    /// <summary>
    /// A 404 means no feed has been published and gives NoFeed instead of an error. Any other
    /// status except 200 fails. The result is UpdateAvailable only for a strictly higher build, so
    /// an equal or lower build is reported as UpToDate.
    /// </summary>
    internal static async Task<LauncherUpdateResult> CheckAsync(HttpClient client, long currentLauncherBuild, CancellationToken token, string feedUrl = "https://download.portal.example/launcher/launcher-manifest.json", bool cacheBust = true)
    {
        // Only the request uses the cache-busted URL. ParseManifest still gets the plain feedUrl,
        // so the added query plays no part in the origin checks.
        var url = cacheBust ? News.BuildCacheBustedUrl(feedUrl) : feedUrl;
        using (var request = new HttpRequestMessage(HttpMethod.Get, url))
        {
            request.Headers.Accept.ParseAdd("application/json");
            request.Headers.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true
            };
            request.Headers.Pragma.ParseAdd("no-cache");
            // ResponseHeadersRead leaves the body unread, so ReadLimited can apply its cap while
            // it reads.
            using (var response = await client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token)
                .ConfigureAwait(false))
            {
                if (response.StatusCode == HttpStatusCode.NotFound)
                    return new LauncherUpdateResult { Status = LauncherUpdateStatus.NoFeed, CurrentLauncherBuild = currentLauncherBuild };
                Require(response.StatusCode == HttpStatusCode.OK, "无法读取启动器更新清单（HTTP " + (int)response.StatusCode + "）。");
                var bytes = await Patcher.ReadLimited(response, MaxManifestBytes, token).ConfigureAwait(false);
                // The decoder throws on invalid UTF-8 instead of replacing the bad bytes.
                var release = ParseManifest(new UTF8Encoding(false, true).GetString(bytes), feedUrl);
                return new LauncherUpdateResult
                {
                    Status = release.launcher_build > currentLauncherBuild ? LauncherUpdateStatus.Available : LauncherUpdateStatus.UpToDate,
                    ReleaseInfo = release,
                    CurrentLauncherBuild = currentLauncherBuild
                };
            }
        }
    }

    /// <summary>
    /// The staging folder is named after the build number, so repeat calls for the same build reuse
    /// it. If a file there already has the expected length and hash, its download is skipped.
    /// </summary>
    internal static async Task<StagedLauncherUpdate> DownloadAndStageAsync(HttpClient client, LauncherRelease release, string stagingBaseDir, IProgress<ProgressInfo> progress, CancellationToken token)
    {
        Require(release != null && release.launcher_build >= 1 && !string.IsNullOrEmpty(release.url), "启动器更新信息无效。");
        var dir = Path.Combine(stagingBaseDir, "launcher-update-" + release.launcher_build.ToString(CultureInfo.InvariantCulture));
        Installer.NoReparse(dir);
        Directory.CreateDirectory(dir);
        var exePath = Path.Combine(dir, "ChronicleLauncher.exe");
        var partExe = exePath + ".part";
        Installer.NoReparse(partExe);
        // Checking the length first means a file of the wrong size is never hashed. For example, a
        // leftover 40,000-byte file against a release of 50,000 bytes is deleted and downloaded
        // again.
        if (!File.Exists(exePath) || new FileInfo(exePath).Length != release.bytes || Installer.HashFile(exePath, token) != release.sha256)
        {
            if (File.Exists(exePath)) File.Delete(exePath);
            if (File.Exists(partExe)) File.Delete(partExe);
            // A null progress is replaced by a RelayProgress that does nothing, so Download always
            // gets a sink.
            await Installer.Download(client, release.url, partExe, release.bytes, progress ?? new RelayProgress(_ => { }), token, 0, 90, "正在下载新版启动器").ConfigureAwait(false);
            // The download goes to a .part file and is hashed before ReplaceFile moves it into
            // place. This path therefore writes exePath only with a file whose hash matches.
            if (Installer.HashFile(partExe, token) != release.sha256)
            {
                File.Delete(partExe);
                throw new IOException("新版启动器 SHA-256 校验失败，已中止更新。");
            }
            Patcher.ReplaceFile(partExe, exePath);
        }

        string configPath = null;
        // configPath stays null when there is no config. BuildApplyScript turns that null into an
        // empty string, and the script then skips the config copy.
        if (!string.IsNullOrEmpty(release.config_url))
        {
            configPath = Path.Combine(dir, "ChronicleLauncher.exe.config");
            var partCfg = configPath + ".part";
            Installer.NoReparse(partCfg);
            if (!File.Exists(configPath) || new FileInfo(configPath).Length != release.config_bytes || Installer.HashFile(configPath, token) != release.config_sha256)
            {
                if (File.Exists(configPath)) File.Delete(configPath);
                if (File.Exists(partCfg)) File.Delete(partCfg);
                await Installer.Download(client, release.config_url, partCfg, release.config_bytes, progress ?? new RelayProgress(_ => { }), token, 90, 10, "正在下载启动器配置").ConfigureAwait(false);
                if (Installer.HashFile(partCfg, token) != release.config_sha256)
                {
                    File.Delete(partCfg);
                    throw new IOException("启动器配置文件 SHA-256 校验失败，已中止更新。");
                }
                Patcher.ReplaceFile(partCfg, configPath);
            }
        }

        return new StagedLauncherUpdate
        {
            ExePath = exePath,
            ConfigPath = configPath,
            StagingDirectory = dir
        };
    }

    /// <summary>
    /// Single-quoted PowerShell strings do not expand $ or backticks, and a quote inside one is
    /// written twice. For example, O'Neil becomes 'O''Neil', and null becomes ''.
    /// </summary>
    static string PsQuote(string value)
    {
        return "'" + (value ?? "").Replace("'", "''") + "'";
    }

    /// <summary>
    /// The script waits up to 75 × 200 ms = 15 s for the old process to exit, then goes on even if
    /// it is still running. If the primary replacement fails, the script stops and the launcher is
    /// not restarted. Failures on the secondary copy are ignored.
    /// </summary>
    internal static string BuildApplyScript(int currentPid, string currentExePath, string stagedExePath, string stagedConfigPath, string secondaryCopyPath)
    {
        var sb = new StringBuilder();
        // Stop turns cmdlet errors into terminating ones, which lets the try/catch in
        // Replace-Atomic catch them.
        sb.AppendLine("$ErrorActionPreference = 'Stop'");
        sb.AppendLine("$pidToWait = " + currentPid.ToString(CultureInfo.InvariantCulture));
        sb.AppendLine("$targetExe = " + PsQuote(currentExePath));
        sb.AppendLine("$stagedExe = " + PsQuote(stagedExePath));
        sb.AppendLine("$stagedCfg = " + PsQuote(stagedConfigPath ?? ""));
        sb.AppendLine("$secondaryExe = " + PsQuote(secondaryCopyPath ?? ""));
        sb.AppendLine("for ($i = 0; $i -lt 75; $i++) {");
        sb.AppendLine("    if (-not (Get-Process -Id $pidToWait -ErrorAction SilentlyContinue)) { break }");
        sb.AppendLine("    Start-Sleep -Milliseconds 200");
        sb.AppendLine("}");
        // Replace-Atomic moves the target to a .old-launcher backup and then copies the new file
        // in. It tries up to 15 times, 250 ms apart, before it throws.
        sb.AppendLine("function Replace-Atomic([string]$src, [string]$dst) {");
        sb.AppendLine("    $bak = $dst + '.old-launcher'");
        sb.AppendLine("    for ($attempt = 0; $attempt -lt 15; $attempt++) {");
        sb.AppendLine("        try {");
        sb.AppendLine("            if (Test-Path -LiteralPath $bak) { Remove-Item -LiteralPath $bak -Force -ErrorAction SilentlyContinue }");
        sb.AppendLine("            if (Test-Path -LiteralPath $dst) { Move-Item -LiteralPath $dst -Destination $bak -Force }");
        sb.AppendLine("            Copy-Item -LiteralPath $src -Destination $dst -Force");
        sb.AppendLine("            if (Test-Path -LiteralPath $bak) { Remove-Item -LiteralPath $bak -Force -ErrorAction SilentlyContinue }");
        sb.AppendLine("            return");
        sb.AppendLine("        } catch {");
        // The backup is moved back only when the target is missing, so a failed copy never leaves
        // the path empty while a retry is pending.
        sb.AppendLine("            if ((Test-Path -LiteralPath $bak) -and -not (Test-Path -LiteralPath $dst)) {");
        sb.AppendLine("                Move-Item -LiteralPath $bak -Destination $dst -Force -ErrorAction SilentlyContinue");
        sb.AppendLine("            }");
        sb.AppendLine("            Start-Sleep -Milliseconds 250");
        sb.AppendLine("        }");
        sb.AppendLine("    }");
        sb.AppendLine("    throw ('Failed to replace ' + $dst)");
        sb.AppendLine("}");
        sb.AppendLine("Replace-Atomic $stagedExe $targetExe");
        // The config is placed next to the target under the exe's own file name with .config
        // appended.
        sb.AppendLine("if ($stagedCfg -and (Test-Path -LiteralPath $stagedCfg)) { Replace-Atomic $stagedCfg ($targetExe + '.config') }");
        // The secondary copy is updated only when its path differs from the target, ignoring case,
        // and its parent folder still exists.
        sb.AppendLine("if ($secondaryExe -and ($secondaryExe -ine $targetExe) -and (Test-Path -LiteralPath (Split-Path -Parent $secondaryExe))) {");
        sb.AppendLine("    try { Replace-Atomic $stagedExe $secondaryExe } catch { }");
        sb.AppendLine("    if ($stagedCfg -and (Test-Path -LiteralPath $stagedCfg)) { try { Replace-Atomic $stagedCfg ($secondaryExe + '.config') } catch { } }");
        sb.AppendLine("}");
        sb.AppendLine("Start-Process -FilePath $targetExe -WorkingDirectory (Split-Path -Parent $targetExe)");
        // Removing the staging folder and then the script itself happens after the restart, and
        // errors there are ignored.
        sb.AppendLine("try { Remove-Item -LiteralPath (Split-Path -Parent $stagedExe) -Recurse -Force -ErrorAction SilentlyContinue } catch { }");
        sb.AppendLine("try { Remove-Item -LiteralPath $MyInvocation.MyCommand.Path -Force -ErrorAction SilentlyContinue } catch { }");
        return sb.ToString();
    }

    /// <summary>
    /// A ChronicleLauncher.exe in gameRoot becomes the secondary copy only if it exists and is not
    /// the exe that is running now.
    /// </summary>
    internal static void LaunchApplyScript(StagedLauncherUpdate staged, string currentExePath, string gameRoot)
    {
        Require(staged != null && File.Exists(staged.ExePath), "暂存的新版启动器缺失。");
        var currentFull = Path.GetFullPath(currentExePath);
        string secondary = null;
        if (!string.IsNullOrWhiteSpace(gameRoot) && Directory.Exists(gameRoot))
        {
            var gameExe = Path.GetFullPath(Path.Combine(gameRoot, "ChronicleLauncher.exe"));
            if (!string.Equals(gameExe, currentFull, StringComparison.OrdinalIgnoreCase) && File.Exists(gameExe))
                secondary = gameExe;
        }
        var scriptDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ChronicleLauncher");
        Directory.CreateDirectory(scriptDir);
        // A new GUID in the name means two pending updates never write to the same script file.
        var scriptPath = Path.Combine(scriptDir, "apply-launcher-update-" + Guid.NewGuid().ToString("N") + ".ps1");
        Installer.NoReparse(scriptPath);
        var script = BuildApplyScript(Process.GetCurrentProcess().Id, currentFull, staged.ExePath, staged.ConfigPath, secondary);
        // The file is written with a UTF-8 byte-order mark, because without one Windows PowerShell
        // reads a script in the system ANSI code page and would misread non-ASCII paths.
        File.WriteAllText(scriptPath, script, new UTF8Encoding(true));
        // The script path is wrapped in double quotes so spaces in the local app data path stay in
        // one argument. Process.Start returns without waiting for the script.
        Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + scriptPath + "\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = scriptDir
        });
    }
}

/// <summary>
/// Account fields held in plain data form; they include no password and no session token.
/// </summary>
public sealed class AccountMetadata
{
    public string uid;
    public string player_name;
    public string api_base;
    public bool remember_password;
}

internal sealed class AccountState
{
    internal string Uid = "";
    internal string PlayerName = "";
    internal string SessionToken = "";
    internal string ApiBase = "https://portal.example";
    internal bool RememberPassword;
    internal bool NewRegistration;
    /// <summary>
    /// Being signed in requires both a UID that LauncherAuth accepts and a non-empty session token.
    /// </summary>
    internal bool IsSignedIn
    {
        get { return LauncherAuth.IsValidUid(Uid) && !string.IsNullOrEmpty(SessionToken); }
    }
    /// <summary>
    /// If the user is not signed in, the label is the sign-in text. If the player name is blank or
    /// the fixed default name, the label falls back to the UID; for example, Uid 10001 with a blank
    /// name shows "UID 10001".
    /// </summary>
    internal string DisplayLabel
    {
        get
        {
            if (!IsSignedIn) return "登录";
            if (!string.IsNullOrWhiteSpace(PlayerName) && PlayerName != "观测者") return PlayerName;
            return "UID " + Uid;
        }
    }
}

/// <summary>
/// The reply fields match those in AccountState. Ok marks success, and Error holds the message
/// text.
/// </summary>
internal sealed class AuthResponse
{
    internal bool Ok;
    internal string Uid;
    internal string PlayerName;
    internal string SessionToken;
    internal string ApiBase;
    internal string Error;
    internal bool NewRegistration;
}
