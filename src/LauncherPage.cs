/// <summary>
/// Three pages numbered 0 to 2; an unassigned value reads as Home.
/// </summary>
internal enum LauncherPage
{
    Home,
    News,
    Settings
}
