/// <summary>
/// Same names and numbers as FeedStatus, but needs an explicit cast between them.
/// </summary>
internal enum LauncherUpdateStatus
{
    UpToDate,
    Available,
    NoFeed
}
