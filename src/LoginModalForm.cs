/*
 * The sign-in and register dialog that the main window opens. It is a borderless dark window,
 * designed at 460x568 and laid out at the scale it is given, with the CHRONICLE wordmark painted in
 * its title band. Sign-in mode asks for the UID and password, register mode for a new password
 * twice; both share the remember-password box, the error line and the close button. The requests
 * and their input checks are LauncherAuth's: the dialog awaits LoginAsync or RegisterAsync on the
 * UI thread, shows the reply's error and stays open on failure, and on success copies the reply
 * into the account, saves it and ends with DialogResult.OK. After a registration it first shows
 * the UID the server assigned. RenderForTest draws the dialog into a bitmap for the self-test and
 * the preview mode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class LoginModalForm : Form
{
    /// <summary>The designed size; every bound below is in these logical pixels.</summary>
    private const int LogicalWidth = 460;
    private const int LogicalHeight = 568;
    /// <summary>The bottom edge of the title band.</summary>
    private const int BandBottom = 200;

    private static readonly Color Background = Color.FromArgb(19, 24, 28);
    private static readonly Color BandTop = Color.FromArgb(31, 39, 44);
    private static readonly Color TextColor = Color.FromArgb(240, 242, 236);
    private static readonly Color MutedText = Color.FromArgb(184, 194, 194);
    private static readonly Color Gold = Color.FromArgb(226, 194, 68);
    private static readonly Color GoldText = Color.FromArgb(22, 27, 30);
    private static readonly Color FieldBack = Color.FromArgb(36, 43, 47);
    private static readonly Color FieldBorder = Color.FromArgb(62, 73, 78);
    private static readonly Color ErrorText = Color.FromArgb(236, 120, 104);

    private readonly AccountState account;
    private readonly long clientBuild;
    private readonly HttpClient client;
    /// <summary>
    /// The layout factor: the requested scale, or less when the window was capped at
    /// SystemInformation.MaxWindowTrackSize, with offsetX and offsetY centring the layout.
    /// </summary>
    private readonly float layoutScale;
    private readonly float offsetX;
    private readonly float offsetY;

    private readonly Font labelFont;
    private readonly Font fieldFont;
    private readonly Font buttonFont;
    private readonly Font smallFont;
    private readonly Font kickerFont;

    private readonly Button closeButton;
    private readonly Label uidLabel;
    private readonly TextBox uidBox;
    private readonly Label passwordLabel;
    private readonly TextBox passwordBox;
    private readonly Label newPasswordLabel;
    private readonly TextBox newPasswordBox;
    private readonly Label confirmLabel;
    private readonly TextBox confirmBox;
    private readonly CheckBox rememberBox;
    private readonly Label messageLabel;
    private readonly Button submitButton;
    private readonly Button switchButton;
    private readonly Label footerLabel;

    private bool registerMode;
    /// <summary>Set while a request runs; the inputs are locked and a close cancels it.</summary>
    private CancellationTokenSource pending;
    /// <summary>
    /// Set when a sign-in or registration has succeeded but the dialog stays open to say something
    /// first (the new UID, or a failed save): the button then only closes, and any way of closing
    /// ends with DialogResult.OK.
    /// </summary>
    private bool completed;
    private RectangleF chronicleBounds;

    /// <summary>
    /// Builds the dialog in sign-in mode at round(460 × scale) x round(568 × scale), capped at
    /// SystemInformation.MaxWindowTrackSize. The UID field starts with account.Uid, the password
    /// field with savedPassword and the remember box with rememberPassword. client is the main
    /// window's HttpClient; with null the dialog sends nothing and says so on the error line.
    /// </summary>
    internal LoginModalForm(AccountState account, string savedPassword, long clientBuild, bool rememberPassword, float scale, HttpClient client)
    {
        this.account = account ?? new AccountState();
        this.clientBuild = clientBuild;
        this.client = client;
        if (!(scale > 0f) || float.IsInfinity(scale))
            scale = 1f;

        Size maxTrack = SystemInformation.MaxWindowTrackSize;
        int width = Math.Min((int)Math.Round(LogicalWidth * scale), maxTrack.Width);
        int height = Math.Min((int)Math.Round(LogicalHeight * scale), maxTrack.Height);
        layoutScale = Math.Min(scale, Math.Min((float)width / LogicalWidth, (float)height / LogicalHeight));
        offsetX = (width - LogicalWidth * layoutScale) / 2f;
        offsetY = (height - LogicalHeight * layoutScale) / 2f;

        // Pixel-unit fonts keep text in step with the layout whatever the system DPI; GDI+ falls
        // back to a default family where Microsoft YaHei UI is missing.
        labelFont = new Font("Microsoft YaHei UI", 13f * layoutScale, GraphicsUnit.Pixel);
        fieldFont = new Font("Microsoft YaHei UI", 15f * layoutScale, GraphicsUnit.Pixel);
        buttonFont = new Font("Microsoft YaHei UI", 16f * layoutScale, FontStyle.Bold, GraphicsUnit.Pixel);
        smallFont = new Font("Microsoft YaHei UI", 12f * layoutScale, GraphicsUnit.Pixel);
        kickerFont = new Font("Microsoft YaHei UI", 13f * layoutScale, FontStyle.Bold, GraphicsUnit.Pixel);

        SuspendLayout();
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        DoubleBuffered = true;
        Text = "Chronicle · 登录";
        BackColor = Background;
        ForeColor = TextColor;
        Font = labelFont;
        ClientSize = new Size(width, height);

        closeButton = new Button { Text = "×", Bounds = Logical(412, 14, 34, 34), FlatStyle = FlatStyle.Flat, BackColor = Color.Transparent, ForeColor = MutedText, Font = buttonFont, Cursor = Cursors.Hand, TabStop = false };
        closeButton.FlatAppearance.BorderSize = 0;
        closeButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(47, 57, 61);
        closeButton.Click += delegate { Close(); };

        uidLabel = FieldLabel("观测者编号（UID）");
        uidBox = Field(false);
        uidBox.MaxLength = 6;
        uidBox.Text = this.account.Uid ?? "";
        passwordLabel = FieldLabel("密码");
        passwordBox = Field(true);
        passwordBox.Text = savedPassword ?? "";
        newPasswordLabel = FieldLabel("设置密码（至少 6 位）");
        newPasswordBox = Field(true);
        confirmLabel = FieldLabel("确认密码");
        confirmBox = Field(true);

        rememberBox = new CheckBox { Text = "记住密码", Checked = rememberPassword, Bounds = Logical(48, 364, 200, 24), ForeColor = MutedText, BackColor = Background, Font = labelFont, Cursor = Cursors.Hand, FlatStyle = FlatStyle.Flat };
        rememberBox.FlatAppearance.BorderColor = FieldBorder;
        rememberBox.FlatAppearance.CheckedBackColor = FieldBack;
        messageLabel = new Label { Bounds = Logical(48, 392, 364, 46), ForeColor = ErrorText, BackColor = Background, Font = labelFont, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        submitButton = new Button { Bounds = Logical(48, 442, 364, 46), FlatStyle = FlatStyle.Flat, BackColor = Gold, ForeColor = GoldText, Font = buttonFont, Cursor = Cursors.Hand };
        submitButton.FlatAppearance.BorderSize = 0;
        submitButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(238, 208, 92);
        submitButton.Click += async delegate { await SubmitAsync(); };
        // The mode switch is a flat button drawn as a gold link; Mono leaves a LinkLabel out of
        // DrawToBitmap.
        switchButton = new Button { Bounds = Logical(48, 498, 364, 28), FlatStyle = FlatStyle.Flat, BackColor = Background, ForeColor = Gold, Font = labelFont, Cursor = Cursors.Hand, TabStop = false };
        switchButton.FlatAppearance.BorderSize = 0;
        switchButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(28, 35, 40);
        switchButton.FlatAppearance.MouseDownBackColor = Background;
        switchButton.Click += delegate { if (pending == null && !completed) SetRegisterMode(!registerMode); };
        footerLabel = new Label { Text = "客户端版本 " + clientBuild, Bounds = Logical(48, 532, 364, 20), ForeColor = Color.FromArgb(120, 132, 134), BackColor = Background, Font = smallFont, TextAlign = ContentAlignment.MiddleCenter };

        Controls.AddRange(new Control[] { closeButton, uidLabel, uidBox, passwordLabel, passwordBox, newPasswordLabel, newPasswordBox, confirmLabel, confirmBox, rememberBox, messageLabel, submitButton, switchButton, footerLabel });
        AcceptButton = submitButton;
        CancelButton = closeButton;
        SetRegisterMode(false);
        ResumeLayout(false);
    }

    /// <summary>
    /// Where the CHRONICLE wordmark was last painted, in window pixels: the ink bounds of the text,
    /// fitted inside the title band (logical x 76..384, y 100..160). Empty until the form paints.
    /// </summary>
    internal RectangleF LastChronicleBounds
    {
        get { return chronicleBounds; }
    }

    /// <summary>
    /// Shows the register fields (new password, confirm) or the sign-in fields (UID, password),
    /// with the matching button, link and band text, and clears the error line.
    /// </summary>
    internal void SetRegisterMode(bool register)
    {
        registerMode = register;
        foreach (Control control in Controls)
            control.Visible = IsShown(control);
        // Both modes use the same two rows.
        PlaceRow(register ? newPasswordLabel : uidLabel, register ? newPasswordBox : uidBox, 214);
        PlaceRow(register ? confirmLabel : passwordLabel, register ? confirmBox : passwordBox, 290);
        submitButton.Text = register ? "注册并登录" : "登录";
        switchButton.Text = register ? "已有观测者编号？返回登录" : "还没有编号？创建新身份";
        ShowMessage("", false);
        Invalidate();
    }

    /// <summary>Draws the dialog at its window size.</summary>
    internal Bitmap RenderForTest()
    {
        List<Rectangle> controls;
        return RenderForTest(out controls);
    }

    /// <summary>
    /// Draws the dialog at its window size and lists the bounds of its visible controls in the
    /// bitmap's pixels. The form paints itself through DrawToBitmap; each visible control is then
    /// drawn over its own bounds, since Mono's DrawToBitmap leaves child controls out.
    /// </summary>
    internal Bitmap RenderForTest(out List<Rectangle> controls)
    {
        Bitmap image = new Bitmap(ClientSize.Width, ClientSize.Height);
        DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
        controls = new List<Rectangle>();
        foreach (Control control in Controls)
        {
            if (!IsShown(control))
                continue;
            controls.Add(control.Bounds);
            using (Bitmap part = new Bitmap(control.Width, control.Height))
            using (Graphics g = Graphics.FromImage(image))
            {
                control.DrawToBitmap(part, new Rectangle(Point.Empty, part.Size));
                g.DrawImageUnscaled(part, control.Location);
            }
        }
        return image;
    }

    /// <summary>
    /// Paints the background, the title band with its kicker line, the fitted CHRONICLE wordmark
    /// and the band's subtitle, the frames behind the visible text fields and the window border.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        RectangleF band = new RectangleF(0f, 0f, ClientSize.Width, offsetY + BandBottom * layoutScale);
        using (LinearGradientBrush brush = new LinearGradientBrush(new RectangleF(band.X, band.Y, band.Width, band.Height + 1f), BandTop, Background, LinearGradientMode.Vertical))
            g.FillRectangle(brush, band);
        using (Pen line = new Pen(Color.FromArgb(90, Gold), Math.Max(1f, layoutScale)))
            g.DrawLine(line, LogicalX(48), band.Bottom, LogicalX(412), band.Bottom);

        using (StringFormat centre = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
        {
            string kicker = registerMode ? "创建观测者身份" : "观测者登录";
            RectangleF kickerBox = LogicalF(48, 56, 364, 26);
            using (SolidBrush gold = new SolidBrush(Gold))
            using (Pen rule = new Pen(Color.FromArgb(150, Gold), Math.Max(1f, layoutScale)))
            {
                g.DrawString(kicker, kickerFont, gold, kickerBox, centre);
                // Short rules either side of the kicker text.
                float half = g.MeasureString(kicker, kickerFont).Width / 2f + 10f * layoutScale;
                float mid = kickerBox.Left + kickerBox.Width / 2f;
                float y = kickerBox.Top + kickerBox.Height / 2f;
                g.DrawLine(rule, mid - half - 36f * layoutScale, y, mid - half, y);
                g.DrawLine(rule, mid + half, y, mid + half + 36f * layoutScale, y);
            }
            PaintWordmark(g, LogicalF(76, 100, 308, 60));
            string subtitle = registerMode ? "六位编号由服务器分配，注册成功后显示" : "登录后即可进入你的编年史";
            using (SolidBrush muted = new SolidBrush(MutedText))
                g.DrawString(subtitle, labelFont, muted, LogicalF(48, 166, 364, 24), centre);
        }

        foreach (TextBox box in new TextBox[] { uidBox, passwordBox, newPasswordBox, confirmBox })
        {
            if (!IsShown(box))
                continue;
            Rectangle frame = FrameOf(box);
            using (SolidBrush fill = new SolidBrush(FieldBack))
                g.FillRectangle(fill, frame);
            using (Pen border = new Pen(box.Focused ? Gold : FieldBorder, Math.Max(1f, layoutScale)))
                g.DrawRectangle(border, frame.X, frame.Y, frame.Width - 1, frame.Height - 1);
        }
        using (Pen edge = new Pen(FieldBorder))
            g.DrawRectangle(edge, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }

    /// <summary>
    /// A close while a request runs cancels it. Once the account is signed in (completed), every
    /// close ends with DialogResult.OK.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (pending != null)
            pending.Cancel();
        if (completed)
            DialogResult = DialogResult.OK;
        base.OnFormClosing(e);
    }

    /// <summary>Disposes the fonts after the controls that use them.</summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
        {
            labelFont.Dispose();
            fieldFont.Dispose();
            buttonFont.Dispose();
            smallFont.Dispose();
            kickerFont.Dispose();
        }
    }

    /// <summary>
    /// Runs the sign-in or the registration. LauncherAuth checks the input before sending, so an
    /// empty or malformed field comes back as the reply's error. The await resumes on the UI
    /// thread; a failure shows the error and keeps the dialog open, a success goes to Accept and
    /// closes with DialogResult.OK, or, after a registration or a failed save, first shows the
    /// outcome and waits for the button. With no client nothing is sent.
    /// </summary>
    private async Task SubmitAsync()
    {
        if (completed)
        {
            DialogResult = DialogResult.OK;
            return;
        }
        if (pending != null)
            return;
        if (client == null)
        {
            ShowMessage("未连接认证服务器，暂时无法" + (registerMode ? "注册。" : "登录。"), true);
            return;
        }
        bool register = registerMode;
        string password = register ? newPasswordBox.Text : passwordBox.Text;
        pending = new CancellationTokenSource();
        SetBusy(true);
        AuthResponse reply;
        bool cancelled;
        try
        {
            if (register)
                reply = await LauncherAuth.RegisterAsync(client, password, confirmBox.Text, clientBuild, account.ApiBase, pending.Token);
            else
                reply = await LauncherAuth.LoginAsync(client, uidBox.Text, password, clientBuild, account.ApiBase, pending.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancelled by a close; nothing is left to show.
            return;
        }
        finally
        {
            cancelled = pending.IsCancellationRequested;
            pending.Dispose();
            pending = null;
            if (!IsDisposed)
                SetBusy(false);
        }
        // A reply that arrives after a close (the name lookup ignores cancellation) is dropped,
        // so a dialog that ended with Cancel never changes the account.
        if (cancelled || IsDisposed)
            return;
        if (reply == null || !reply.Ok)
        {
            ShowMessage(reply == null || String.IsNullOrEmpty(reply.Error) ? "认证失败，请重试。" : reply.Error, true);
            return;
        }
        string saveError = Accept(reply, password);
        if (!register && saveError == null)
        {
            DialogResult = DialogResult.OK;
            return;
        }
        // A registration shows the UID the server assigned, and a failed save says so, before the
        // dialog closes; the account is signed in either way.
        completed = true;
        SetRegisterMode(false);
        uidBox.Text = reply.Uid;
        passwordBox.Text = password;
        uidBox.ReadOnly = passwordBox.ReadOnly = true;
        rememberBox.Enabled = false;
        submitButton.Text = "进入启动器";
        string message = register ? "注册成功！你的观测者编号是 " + reply.Uid + "，请牢记。" : "登录成功。";
        if (saveError != null)
            message += "账号未能保存到本机：" + saveError;
        ShowMessage(message, saveError != null);
        submitButton.Focus();
    }

    /// <summary>
    /// Copies a successful reply into the account, with RememberPassword from the box, and saves
    /// it; SaveAccount keeps the password only when RememberPassword is set. Returns null, or the
    /// message of the exception the save threw (a file or DPAPI failure).
    /// </summary>
    private string Accept(AuthResponse reply, string password)
    {
        account.Uid = reply.Uid;
        account.SessionToken = reply.SessionToken;
        account.ApiBase = reply.ApiBase;
        account.PlayerName = reply.PlayerName ?? "";
        account.NewRegistration = reply.NewRegistration;
        account.RememberPassword = rememberBox.Checked;
        try
        {
            LauncherAuth.SaveAccount(account, password);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>Locks the inputs and shows progress on the button while a request runs.</summary>
    private void SetBusy(bool busy)
    {
        foreach (Control control in new Control[] { uidBox, passwordBox, newPasswordBox, confirmBox, rememberBox, submitButton, switchButton })
            control.Enabled = !busy;
        if (busy)
        {
            submitButton.Text = registerMode ? "正在注册…" : "正在登录…";
            ShowMessage("", false);
        }
        else
            submitButton.Text = registerMode ? "注册并登录" : "登录";
    }

    /// <summary>Writes the error line, in the error colour or, for a success note, in gold.</summary>
    private void ShowMessage(string text, bool error)
    {
        messageLabel.ForeColor = error ? ErrorText : Gold;
        messageLabel.Text = text;
    }

    /// <summary>
    /// Whether a control belongs on screen now: the UID and password rows in sign-in mode, the new
    /// password and confirm rows in register mode, the mode switch until the dialog completes,
    /// and everything else always. Control.Visible cannot tell while the form itself is hidden,
    /// as it is for RenderForTest.
    /// </summary>
    private bool IsShown(Control control)
    {
        if (control == uidLabel || control == uidBox || control == passwordLabel || control == passwordBox)
            return !registerMode;
        if (control == newPasswordLabel || control == newPasswordBox || control == confirmLabel || control == confirmBox)
            return registerMode;
        if (control == switchButton)
            return !completed;
        return true;
    }

    /// <summary>A field's caption, left-aligned in the text colour.</summary>
    private Label FieldLabel(string text)
    {
        return new Label { Text = text, ForeColor = TextColor, BackColor = Background, Font = labelFont, TextAlign = ContentAlignment.MiddleLeft };
    }

    /// <summary>
    /// A borderless text box; the form paints its frame (FrameOf) and turns the frame gold while
    /// the box has focus.
    /// </summary>
    private TextBox Field(bool password)
    {
        TextBox box = new TextBox { BorderStyle = BorderStyle.None, BackColor = FieldBack, ForeColor = TextColor, Font = fieldFont };
        if (password)
            box.UseSystemPasswordChar = true;
        box.Enter += delegate { Invalidate(); };
        box.Leave += delegate { Invalidate(); };
        return box;
    }

    /// <summary>
    /// Puts a label at logical y and its field's frame 26 below it (40 high, 364 wide at x 48); the
    /// text box sits inside the frame, 12 in from the sides and centred in height.
    /// </summary>
    private void PlaceRow(Label label, TextBox box, int y)
    {
        label.Bounds = Logical(48, y, 364, 22);
        Rectangle frame = Logical(48, y + 26, 364, 40);
        int inset = (int)Math.Round(12 * layoutScale);
        int boxHeight = Math.Min(box.PreferredHeight, frame.Height - 2);
        box.Bounds = new Rectangle(frame.X + inset, frame.Y + (frame.Height - boxHeight) / 2, frame.Width - 2 * inset, boxHeight);
    }

    /// <summary>The frame around a text box, as PlaceRow laid it out.</summary>
    private Rectangle FrameOf(TextBox box)
    {
        int inset = (int)Math.Round(12 * layoutScale);
        Rectangle frame = Logical(48, 0, 364, 40);
        return new Rectangle(box.Left - inset, box.Top + box.Height / 2 - frame.Height / 2, frame.Width, frame.Height);
    }

    /// <summary>
    /// Fills the word CHRONICLE as a path in Bahnschrift bold (or GDI+'s fallback family), sized
    /// so its ink fits box and centred in it, and records the ink bounds in chronicleBounds.
    /// </summary>
    private void PaintWordmark(Graphics g, RectangleF box)
    {
        using (Font probe = new Font("Bahnschrift", 40f, FontStyle.Bold, GraphicsUnit.Pixel))
        using (GraphicsPath path = new GraphicsPath())
        {
            path.AddString("CHRONICLE", probe.FontFamily, (int)FontStyle.Bold, 100f, PointF.Empty, StringFormat.GenericTypographic);
            RectangleF ink = path.GetBounds();
            if (ink.Width <= 0f || ink.Height <= 0f)
                return;
            float fit = Math.Min(box.Width / ink.Width, box.Height / ink.Height);
            using (Matrix transform = new Matrix())
            {
                // Scale about the origin, then move the scaled ink's centre to the box's centre.
                transform.Translate(box.Left + box.Width / 2f - (ink.Left + ink.Width / 2f) * fit, box.Top + box.Height / 2f - (ink.Top + ink.Height / 2f) * fit);
                transform.Scale(fit, fit);
                path.Transform(transform);
            }
            using (SolidBrush brush = new SolidBrush(TextColor))
                g.FillPath(brush, path);
            chronicleBounds = path.GetBounds();
        }
    }

    /// <summary>A logical rectangle in window pixels, rounded.</summary>
    private Rectangle Logical(int x, int y, int width, int height)
    {
        return Rectangle.Round(LogicalF(x, y, width, height));
    }

    /// <summary>A logical rectangle in window pixels: scaled by layoutScale and offset.</summary>
    private RectangleF LogicalF(int x, int y, int width, int height)
    {
        return new RectangleF(offsetX + x * layoutScale, offsetY + y * layoutScale, width * layoutScale, height * layoutScale);
    }

    /// <summary>A logical x in window pixels.</summary>
    private float LogicalX(int x)
    {
        return offsetX + x * layoutScale;
    }
}
