/*
 * Builds the WinForms window that installs, checks and starts the game, plus the program entry
 * point and two helpers for tests. Main allows one launcher per session through a named mutex,
 * then either hands any command-line arguments to LauncherTests.Run or shows LauncherForm. The
 * form picks an install folder, and its main button runs Act. Act either installs on a worker
 * thread with progress passed back to the UI, or verifies the game, installs the runtime if
 * needed, copies the launcher and starts the game. The fields busy, closing and cancellation are
 * shared by Act, the close handler and a second button click, which turn that click into pause.
 * QuietProgress and FixtureHandler stand in for progress and HTTP during tests.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class LauncherForm : Form
{
    /// <summary>
    /// Per-user settings path, read by LoadLocation and rewritten by SaveLocation on every run of
    /// Act.
    /// </summary>
    readonly string settingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ChronicleLauncher", "settings.json");
    TextBox location;
    Label status;
    ProgressBar progress;
    Button primary, browse;
    CheckBox shortcut;
    /// <summary>
    /// A new source is created at the start of each Act run and disposed in its finally block.
    /// </summary>
    CancellationTokenSource cancellation;
    /// <summary>
    /// busy is true while Act runs. closing records a close request that is held back until Act
    /// finishes.
    /// </summary>
    bool busy, closing;

    internal LauncherForm()
    {
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Chronicle · 启动器"; ClientSize = new Size(760, 470); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(19,24,28); ForeColor = Color.FromArgb(240,242,236); Font = new Font("Microsoft YaHei UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Controls.Add(new Label { Text = "CHRONICLE", Font = new Font("Bahnschrift", 34F, FontStyle.Bold), Location = new Point(35,28), Size = new Size(620,62) });
        Controls.Add(new Label { Text = "下载游戏，进入你的编年史。", Font = new Font("Microsoft YaHei UI", 15F), Location = new Point(38,94), Size = new Size(660,35) });
        // 1073741824 is 2^30, so the byte count is shown in GiB: 5368709120 bytes displays as 5.0.
        Controls.Add(new Label { Text = string.Format("Windows 64 位   ·   游戏下载约 {0:0.0} GB   ·   首次安装预留 {1} GB", Release.DownloadBytes / 1073741824.0, Release.RequiredDiskGB), ForeColor = Color.FromArgb(184,194,194), Location = new Point(39,142), Size = new Size(680,27) });
        Controls.Add(new Label { Text = "游戏安装位置", Location = new Point(39,197), Size = new Size(600,25) });
        location = new TextBox { Location = new Point(40,228), Size = new Size(565,30), BackColor = Color.FromArgb(36,43,47), ForeColor = ForeColor, BorderStyle = BorderStyle.FixedSingle };
        // Text is assigned before the handler is attached, so loading the saved path does not
        // raise RefreshAction.
        location.Text = LoadLocation(); location.TextChanged += delegate { RefreshAction(); }; Controls.Add(location);
        browse = Button("选择位置", new Rectangle(620,226,100,34), false); browse.Click += delegate { ChooseFolder(); };
        shortcut = new CheckBox { Text = "在桌面创建启动器快捷方式", Checked = true, Location = new Point(40,273), Size = new Size(600,28) }; Controls.Add(shortcut);
        status = new Label { Text = "支持暂停和断点续传，下载完成后自动校验并安装。", ForeColor = Color.FromArgb(194,204,201), Location = new Point(39,319), Size = new Size(680,39), AutoEllipsis = true };
        Controls.Add(status);
        progress = new ProgressBar { Location = new Point(40,365), Size = new Size(680,7), Maximum = 100 }; Controls.Add(progress);
        primary = Button("下载并安装", new Rectangle(500,397,220,43), true); primary.Click += async delegate { await Act(); };
        LinkLabel site = new LinkLabel { Text = "访问官网", Location = new Point(40,408), Size = new Size(140,28), LinkColor = Color.FromArgb(218,191,77), ActiveLinkColor = Color.White };
        site.LinkClicked += delegate { Process.Start(new ProcessStartInfo("https://game.example/") { UseShellExecute = true }); }; Controls.Add(site);
        // While busy, the close is refused and the run is cancelled. Act's finally then sees
        // closing and calls Close again, and this time busy is false, so the window closes.
        FormClosing += delegate (object sender, FormClosingEventArgs e) { if (busy) { closing = true; e.Cancel = true; cancellation.Cancel(); status.Text = "正在保存进度并关闭…"; } };
        RefreshAction();
    }
    /// <summary>
    /// Adds the button to the form itself and returns it for wiring. accent selects the gold
    /// primary style.
    /// </summary>
    Button Button(string text, Rectangle bounds, bool accent)
    {
        Button b = new Button { Text = text, Bounds = bounds, FlatStyle = FlatStyle.Flat, BackColor = accent ? Color.FromArgb(226,194,68) : Color.FromArgb(47,57,61), ForeColor = accent ? Color.FromArgb(22,27,30) : ForeColor, Cursor = Cursors.Hand };
        b.FlatAppearance.BorderSize = 0; Controls.Add(b); return b;
    }
    /// <summary>
    /// Precedence: the launcher's own folder if a game is installed there, then the saved
    /// install_root, then a default under LocalAppData.
    /// </summary>
    string LoadLocation()
    {
        // BaseDirectory ends with a separator, so it is trimmed to match the form NormalizeRoot
        // would produce.
        string current = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        if (Installer.IsInstalled(current)) return current;
        try
        {
            LauncherSettings settings = Release.Json.Deserialize<LauncherSettings>(File.ReadAllText(settingsFile));
            if (settings != null && !string.IsNullOrWhiteSpace(settings.install_root)) return settings.install_root;
        }
        catch { }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Chronicle", "Game");
    }
    void RefreshAction()
    {
        // While busy the button reads "暂停", so the label is left alone until Act's finally block.
        if (primary != null && !busy) primary.Text = Installer.IsInstalled(location.Text) ? "启动游戏" : "下载并安装";
    }
    void ChooseFolder()
    {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog())
        {
            dialog.Description = "选择游戏安装文件夹；首次安装请选择空文件夹。";
            // Falls back to the root of the system drive when the typed path does not exist.
            dialog.SelectedPath = Directory.Exists(location.Text) ? location.Text : Path.GetPathRoot(Environment.SystemDirectory);
            dialog.ShowNewFolderButton = true;
            if (dialog.ShowDialog(this) == DialogResult.OK) location.Text = dialog.SelectedPath;
        }
    }
    /// <summary>
    /// Writes to a .tmp file first, so a failed write leaves the earlier settings file in place
    /// until the delete-and-move step.
    /// </summary>
    void SaveLocation(string root)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(settingsFile));
        string temp = settingsFile + ".tmp";
        File.WriteAllText(temp, Release.Json.Serialize(new LauncherSettings { install_root = root }), new UTF8Encoding(false));
        if (File.Exists(settingsFile)) File.Delete(settingsFile);
        File.Move(temp, settingsFile);
    }
    void CopyLauncherAndShortcut(string root)
    {
        string source = Assembly.GetExecutingAssembly().Location;
        string destination = Path.Combine(root, "ChronicleLauncher.exe");
        // Full paths are compared case-insensitively, so a launcher already running from the
        // install folder is not copied onto itself.
        if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
        {
            Installer.NoReparse(destination); File.Copy(source, destination, true);
            if (File.Exists(source + ".config"))
            {
                Installer.NoReparse(destination + ".config");
                File.Copy(source + ".config", destination + ".config", true);
            }
        }
        if (!shortcut.Checked) return;
        object shell = null, link = null;
        try
        {
            // Late-bound WScript.Shell COM is used to write the .lnk. The finally block releases
            // both COM objects even if a call throws.
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            link = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Chronicle 启动器.lnk") });
            link.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { destination });
            link.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { root });
            link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
        }
        finally
        {
            if (link != null) Marshal.FinalReleaseComObject(link);
            if (shell != null) Marshal.FinalReleaseComObject(shell);
        }
    }
    async Task Act()
    {
        // A second click while busy only requests cancellation and disables the button. The
        // running pass then unwinds through the OperationCanceledException handler.
        if (busy) { cancellation.Cancel(); primary.Enabled = false; return; }
        busy = true; location.Enabled = browse.Enabled = shortcut.Enabled = false; cancellation = new CancellationTokenSource();
        primary.Text = "暂停";
        try
        {
            // The root is saved before any work starts, so a paused or failed install resumes in
            // the same folder.
            string root = Installer.NormalizeRoot(location.Text); SaveLocation(root);
            bool wasInstalled = Installer.IsInstalled(root);
            // The Progress is created on the UI thread, so callbacks run there. Percent is clamped
            // because ProgressBar.Value throws outside 0–100.
            Progress<ProgressInfo> reporter = new Progress<ProgressInfo>(delegate (ProgressInfo p) { status.Text = p.Text; progress.Value = Math.Max(0, Math.Min(100, p.Percent)); });
            if (!wasInstalled) await Task.Run(delegate { return Installer.Install(root, reporter, cancellation.Token); });
            // A fresh install stops here without launching. The next click finds the game
            // installed and takes the verify-and-launch path.
            if (!wasInstalled)
            {
                string message = "安装完成，点击“启动游戏”进入登录界面。";
                // A failed copy or shortcut only adds a note to the message. The install still
                // counts as complete.
                try { CopyLauncherAndShortcut(root); } catch { message += " 快捷方式创建失败，可从当前启动器启动。"; }
                progress.Value = 100; status.Text = message;
                return;
            }
            else
            {
                // Verification and runtime install get no token, so the button is disabled to keep
                // them from being paused.
                primary.Enabled = false;
                status.Text = "正在校验游戏程序…";
                await Task.Run(delegate { Installer.VerifyLaunch(root); });
                if (Installer.NeedsRuntime())
                {
                    status.Text = "正在安装游戏所需的 Microsoft 运行库，请允许 Windows 安装提示…";
                    await Task.Run(delegate { Installer.InstallRuntime(root); });
                }
            }
            // Reached only on the already-installed path.
            Installer.ConfigureUpdateFeed(root);
            string copyWarning = "";
            try { CopyLauncherAndShortcut(root); }
            catch { copyWarning = " 请继续使用本次下载的启动器，旧快捷方式未能更新。"; }
            // The game is started with fixed windowed 1280×720 arguments, from the install folder.
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(root, "PRO_C.exe"), "-windowed -ResX=1280 -ResY=720");
            start.WorkingDirectory = root; start.UseShellExecute = true; Process.Start(start);
            status.Text = "已启动游戏，客户端会在登录前检查更新。" + copyWarning;
        }
        catch (OperationCanceledException)
        {
            status.Text = "已暂停，下载和安装进度已保留。点击继续下载。";
        }
        catch (Exception ex)
        {
            // Any other failure is shown both in the status line and in a dialog.
            status.Text = ex.Message; MessageBox.Show(this, ex.Message, "Chronicle 启动器", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        finally
        {
            // Re-enables every control, including the button that the pause click or the verify
            // step disabled.
            cancellation.Dispose(); busy = false; location.Enabled = browse.Enabled = shortcut.Enabled = primary.Enabled = true;
            RefreshAction();
            // Overrides RefreshAction's label when the game is still not installed after a pause
            // or failure.
            if (!Installer.IsInstalled(location.Text)) primary.Text = "继续下载";
            if (closing) Close();
        }
    }
}
internal static class Program
{
    [STAThread] static int Main(string[] args)
    {
        // Forces TLS 1.2 for every ServicePointManager connection in the process before any
        // download.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        try
        {
            // Any argument switches to test mode: no window, and the return value becomes the exit
            // code.
            if (args.Length > 0) return LauncherTests.Run(args);
            // "Local\" scopes the mutex to the user session. created is false when another
            // launcher already owns it.
            bool created; using (Mutex mutex = new Mutex(true, "Local\\ChronicleStandaloneLauncher", out created))
            {
                if (!created) { MessageBox.Show("启动器已经打开。", "Chronicle"); return 0; }
                Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new LauncherForm());
            }
            return 0;
        }
        catch (Exception e) { Console.Error.WriteLine(e); return 1; }
    }
}
/// <summary>
/// Discards every report, for running Installer without a UI.
/// </summary>
internal sealed class QuietProgress : IProgress<ProgressInfo>
{
    public void Report(ProgressInfo p) { }
}
/// <summary>
/// Serves Body from memory as if from an HTTP server, to exercise resumed downloads.
/// </summary>
internal sealed class FixtureHandler : HttpMessageHandler
{
    internal byte[] Body; internal bool IgnoreRange, BadRange; internal long LastOffset;
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        // Reads the From value of the single Range entry. With no Range header, the offset is 0.
        long offset = request.Headers.Range == null ? 0 : request.Headers.Range.Ranges.Single().From.Value;
        // Recorded so tests can check which offset a resumed download asked for.
        LastOffset = offset;
        // Example with a 100-byte Body and Range 40-: the reply is 206 with bytes 40–99 (60
        // bytes). With IgnoreRange it is 200 with all 100 bytes. Offset 0 always gives 200.
        HttpResponseMessage response = new HttpResponseMessage(offset > 0 && !IgnoreRange ? HttpStatusCode.PartialContent : HttpStatusCode.OK);
        byte[] content = Body.Skip(IgnoreRange ? 0 : (int)offset).ToArray();
        response.Content = new ByteArrayContent(content); response.Content.Headers.ContentLength = content.Length;
        // BadRange moves the Content-Range start by one (41-99/100 in that example), so the range
        // no longer matches the request.
        if (response.StatusCode == HttpStatusCode.PartialContent) response.Content.Headers.ContentRange = new ContentRangeHeaderValue(BadRange ? offset + 1 : offset, Body.Length - 1, Body.Length);
        return Task.FromResult(response);
    }
}
