/*
 * Data shapes that the JSON serializer reads and writes: an install manifest listing file records,
 * launcher settings, and a progress report passed to the interface.
 */
using System.Web.Script.Serialization;

public sealed class FileRecord
{
    public string path;
    public long bytes;
    public string sha256;
}

public sealed class InstallManifest
{
    public int schema;
    public string product_id;
    public string platform;
    public string channel;
    public string version;
    public long build;
    public string distribution;
    public System.Collections.Generic.List<FileRecord> files;
}

public sealed class LauncherSettings
{
    /// <summary>
    /// Field names match the JSON keys exactly, since the serializer maps public fields by name.
    /// </summary>
    public string install_root;
    public bool keep_open;
    public bool? close_to_tray;
    /// <summary>
    /// A missing value (null) counts as true, so only an explicit false turns closing to the tray
    /// off.
    /// </summary>
    internal bool CloseToTray { get { return close_to_tray == null || close_to_tray.Value; } }
}

internal sealed class ProgressInfo
{
    internal string Text;
    internal int Percent;
    internal long Received;
    internal long Total;
    internal double BytesPerSecond;
    internal bool Transfer;

    /// <summary>
    /// Only the text and percent are set here, so the byte counts and speed stay at zero and
    /// Transfer stays false until they are assigned.
    /// </summary>
    internal ProgressInfo(string text, int percent)
    {
        Text = text;
        Percent = percent;
    }
}
