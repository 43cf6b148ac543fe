/// <summary>
/// Thirteen states numbered 0 to 12 in order; default value is Checking.
/// </summary>
internal enum LauncherState
{
    Checking,
    NotInstalled,
    Paused,
    Legacy,
    Downloading,
    Installing,
    UpdateAvailable,
    Updating,
    Ready,
    Verifying,
    Repairing,
    Launching,
    Running
}
