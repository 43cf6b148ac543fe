/// <summary>
/// Three update-feed results numbered 0 to 2; default value is UpToDate.
/// </summary>
internal enum FeedStatus
{
    UpToDate,
    Available,
    NoFeed
}
