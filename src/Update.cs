/*
 * Defines the shapes of an update plan and a feed check, along with the JSON helpers that read and
 * write them. Object parses text into a dictionary. Integer, String and Array then pull typed
 * fields from that dictionary, returning false or null instead of throwing when a field is missing
 * or has the wrong type. RelayProgress passes each progress report straight to its callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public sealed class UpdateFile {
    public string path;
    public string url;
    public string sha256;
    public long bytes;
}

public sealed class UpdatePlan {
    public long build;
    public long base_build;
    public string version;
    public string channel;
    public List<UpdateFile> files;
    public List<string> delete_files;

    internal long TotalBytes {
        // Returns 0 when files is null.
        get { return files == null ? 0 : files.Sum(f => f.bytes); }
    }
}

internal sealed class FeedResult {
    internal FeedStatus Status;
    internal UpdatePlan Plan;
    internal long CurrentBuild;
    internal string FeedUrl;
}

internal sealed class RelayProgress : IProgress<ProgressInfo> {
    private readonly Action<ProgressInfo> action;
    internal RelayProgress(Action<ProgressInfo> action) { this.action = action; }
    public void Report(ProgressInfo value) { action(value); }
}

internal static class Json {
    /// <summary>
    /// This is 2^53 − 1, the largest integer a double holds exactly.
    /// </summary>
    internal const long MaxExactInteger = 9007199254740991;

    internal static Dictionary<string, object> Object(string text) {
        try {
            // Removes a leading byte order mark. A top-level value that is not an object yields
            // null rather than an error.
            return Release.Json.DeserializeObject(text.TrimStart('\uFEFF')) as Dictionary<string, object>;
        } catch (Exception) {
            // Any parse failure comes out as IOException, so callers catch one type.
            throw new IOException("JSON 格式无效。");
        }
    }

    internal static bool Integer(Dictionary<string, object> json, string name, out long value) {
        value = 0;
        object item;
        if (json == null || !json.TryGetValue(name, out item) || item == null) return false;
        decimal number;
        if (item is int) number = (int)item;
        else if (item is long) number = (long)item;
        else if (item is decimal) number = (decimal)item;
        else if (item is double) {
            double raw = (double)item;
            // Checked before the cast, because NaN, infinity or a huge double would make the
            // decimal cast throw.
            if (double.IsNaN(raw) || double.IsInfinity(raw) || raw < 0 || raw > MaxExactInteger) return false;
            number = (decimal)raw;
        } else return false;
        // Rejects fractions: 3.0 gives 3, while 2.5 truncates to 2, which differs, so it returns
        // false.
        if (number < 0 || number > MaxExactInteger || decimal.Truncate(number) != number) return false;
        value = (long)number;
        return true;
    }

    internal static string String(Dictionary<string, object> json, string name) {
        object item;
        if (json == null || !json.TryGetValue(name, out item)) return null;
        return item as string;
    }

    internal static IEnumerable<object> Array(Dictionary<string, object> json, string name) {
        object item;
        // Strings are excluded because they are enumerable as chars and would otherwise pass as
        // arrays.
        if (json == null || !json.TryGetValue(name, out item) || item == null || item is string) return null;
        var enumerable = item as System.Collections.IEnumerable;
        return enumerable == null ? null : enumerable.Cast<object>();
    }

    /// <summary>
    /// Serialize and Deserialize pass through to the shared serializer Release.Json.
    /// </summary>
    internal static string Serialize(object value) { return Release.Json.Serialize(value); }
    internal static T Deserialize<T>(string text) { return Release.Json.Deserialize<T>(text); }

    /// <summary>
    /// The output has no byte order mark.
    /// </summary>
    internal static byte[] Bytes(object value) { return new UTF8Encoding(false).GetBytes(Release.Json.Serialize(value)); }
}
