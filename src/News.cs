/*
 * Fetches launcher news from a fixed HTTPS address, validates it and turns it into a bounded list
 * of display items, and declares the data shapes used by the launcher self-update. Load builds the
 * request, reads a size-capped body and passes the decoded text to Parse, which normalizes each
 * entry. Any failure in Load yields null rather than an exception, so callers can switch to
 * BuiltIn. The release and result classes only carry data between the update steps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal static class News
{
    internal const string Url = Release.Origin + "/launcher/news.json";

    internal static List<NewsItem> BuiltIn()
    {
        return new List<NewsItem>
        {
            new NewsItem { category = "公告", date = "11/30", title = "【源】版本更新（build 2026113001）：迪迦奥特曼、林谷矿洞重做与巨龙镜头优化", url = "https://game-portal.example/official/news/update-20261130.html" },
            new NewsItem { category = "公告", date = "11/30", title = "迪迦奥特曼动作光影与哉佩利敖光线升级；林谷矿洞、要塞篝火与唐百合焕新", url = "https://game-portal.example/official/news/tiga-20261130.html" },
            new NewsItem { category = "公告", date = "11/30", title = "林谷原野巡逻守卫新增古语交流与独立记忆；战斗手感与画面优化细则", url = "https://game-portal.example/official/news/fixes-20261126.html" },
            new NewsItem { category = "活动", date = "11/30", title = "「飞龙亚基尔」强化盘踞龙息浅滩，击杀掉落稀缺战利品「龙之心」", url = "https://game-portal.example/official/news/agheel-event.html" },
            new NewsItem { category = "公告", date = "11/26", title = "远端通讯上线：电脑端桌面三栏适配，随时与唐百合及同行观测者联络", url = "https://game-portal.example/mobile/" },
            new NewsItem { category = "公告", date = "11/26", title = "【源】版本开放联机（build 2026112601）：林谷原野、石炉营地与全服同步实装", url = "https://game-portal.example/official/news/update-20261126.html" },
        };
    }

    /// <summary>
    /// Accepts either an object with an "items" array or a bare array; a top-level string is
    /// excluded because a string also enumerates as characters.
    /// </summary>
    internal static List<NewsItem> Parse(string text)
    {
        var root = Release.Json.DeserializeObject(text.TrimStart('\uFEFF'));
        var dict = root as Dictionary<string, object>;
        IEnumerable<object> rows = dict != null
            ? Json.Array(dict, "items")
            : root is System.Collections.IEnumerable && !(root is string) ? ((System.Collections.IEnumerable)root).Cast<object>() : null;
        Installer.Require(rows != null, "公告格式无效。");

        var items = new List<NewsItem>();
        // Only the first 30 rows are read, and rows without a usable title are skipped without
        // replacing them, so fewer than 30 items may result.
        foreach (var row in rows.Take(30))
        {
            var item = row as Dictionary<string, object>;
            var title = Json.String(item, "title");
            if (string.IsNullOrWhiteSpace(title) || title.Length > 120) continue;

            var date = Json.String(item, "date") ?? "";
            // An ISO-style prefix such as "2026-03-07T…" becomes "03/07"; any other text is kept
            // but cut to 10 characters.
            var m = System.Text.RegularExpressions.Regex.Match(date, @"^\d{4}-(\d{2})-(\d{2})");
            if (m.Success) date = m.Groups[1].Value + "/" + m.Groups[2].Value;
            if (date.Length > 10) date = date.Substring(0, 10);

            // Falls back to the "type" key when "category" is absent; every unrecognized value,
            // including an empty one, maps to the third, general label.
            var category = (Json.String(item, "category") ?? Json.String(item, "type") ?? "").Trim().ToLowerInvariant();
            if (category == "公告" || category == "notice" || category == "announcement") category = "公告";
            else if (category == "活动" || category == "event") category = "活动";
            else category = "新闻";

            var url = Json.String(item, "url");
            if (url != null)
            {
                Uri parsed;
                // A link survives only if it is absolute, uses HTTPS and its host is the portal
                // domain or one of its subdomains. The leading dot in the suffix check stops a
                // host such as "xchronicle.example" from passing; rejected links become null
                // rather than dropping the item.
                if (!Uri.TryCreate(url, UriKind.Absolute, out parsed) ||
                    parsed.Scheme != Uri.UriSchemeHttps ||
                    (!parsed.Host.Equals("chronicle.example", StringComparison.OrdinalIgnoreCase) &&
                     !parsed.Host.EndsWith(".chronicle.example", StringComparison.OrdinalIgnoreCase)))
                    url = null;
            }

            items.Add(new NewsItem { title = title.Trim(), date = date, category = category, url = url });
        }
        // A feed whose rows were all rejected counts as invalid, just like a malformed one.
        Installer.Require(items.Count > 0, "公告为空。");
        return items;
    }

    internal static string BuildCacheBustedUrl(string url)
    {
        // Whole seconds since the Unix epoch; with 1234 seconds, a URL without "?" becomes
        // "…news.json?t=1234", and one that already has a query gets "&t=1234".
        long seconds = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        return url + (url.Contains("?") ? "&t=" : "?t=") + seconds.ToString(CultureInfo.InvariantCulture);
    }

    internal static async Task<List<NewsItem>> Load(HttpClient client, CancellationToken token, bool cacheBust = true)
    {
        try
        {
            string requestUrl = cacheBust ? BuildCacheBustedUrl(Url) : Url;
            using (var request = new HttpRequestMessage(HttpMethod.Get, requestUrl))
            {
                request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
                request.Headers.Pragma.ParseAdd("no-cache");
                // Reading headers first lets the body be pulled through the 256 KiB cap instead of
                // being buffered whole.
                using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK) return null;
                    // Throws on invalid UTF-8 rather than substituting characters, so a corrupt
                    // body falls into the catch and returns null.
                    var utf8 = new System.Text.UTF8Encoding(false, true);
                    return Parse(utf8.GetString(await Patcher.ReadLimited(response, 256 * 1024, token).ConfigureAwait(false)));
                }
            }
        }
        catch { return null; }
    }
}

/// <summary>
/// One news entry as News.Parse and News.BuiltIn give it; url is null when the link was refused.
/// </summary>
public sealed class NewsItem
{
    public string category;
    public string date;
    public string title;
    public string url;
}

public sealed class LauncherRelease
{
    public long launcher_build;
    public string version;
    public string channel;
    public string url;
    public string sha256;
    public long bytes;
    public string config_url;
    public string config_sha256;
    public long config_bytes;
    public string notes;
}

/// <summary>
/// Pairs the checked release with the build number currently running, so callers can compare the
/// two.
/// </summary>
internal sealed class LauncherUpdateResult
{
    internal LauncherUpdateStatus Status;
    internal LauncherRelease ReleaseInfo;
    internal long CurrentLauncherBuild;
}

internal sealed class StagedLauncherUpdate
{
    internal string ExePath;
    internal string ConfigPath;
    internal string StagingDirectory;
}
