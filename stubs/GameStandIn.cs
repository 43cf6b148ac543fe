/*
 * Stand-in for the game and its VC++ runtime installer, for running the launcher here. One
 * program serves as PRO_C.exe, PRO_C/Binaries/Win64/PRO_C-Win64-Shipping.exe and
 * Engine/Extras/Redist/en-us/vc_redist.x64.exe. Each start appends its arguments, its working
 * directory and whether LauncherAuth's launch-handoff.dat exists to <its file name>.log beside
 * itself, stays up a few seconds (so the launcher shows Running), and exits 0. It reads nothing
 * else and does not decrypt the handoff.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

internal static class GameStandIn
{
    private static int Main(string[] args)
    {
        string exe = Assembly.GetExecutingAssembly().Location;
        string log = Path.Combine(Path.GetDirectoryName(exe), Path.GetFileName(exe) + ".log");
        // LauncherAuth.HandoffPath: LocalApplicationData/ChronicleLauncher/launch-handoff.dat.
        string handoff = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ChronicleLauncher", "launch-handoff.dat");
        StringBuilder entry = new StringBuilder();
        entry.AppendLine("started: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        entry.AppendLine("exe: " + exe);
        entry.AppendLine("arguments (" + args.Length + "): " + String.Join(" ", Array.ConvertAll(args, a => "[" + a + "]")));
        entry.AppendLine("working directory: " + Environment.CurrentDirectory);
        entry.AppendLine("handoff " + handoff + ": " + (File.Exists(handoff) ? "exists" : "absent"));
        File.AppendAllText(log, entry.ToString(), new UTF8Encoding(false));
        Thread.Sleep(TimeSpan.FromSeconds(5));
        return 0;
    }
}
