using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using Drarivio.Yardim.Ui;

namespace Drarivio.Yardim.Customer;

internal sealed partial class MainForm : Form
{
    private static readonly Color Green = Color.FromArgb(20, 143, 98);
    private static readonly Color GreenHover = Color.FromArgb(16, 122, 84);
    private static readonly Color GreenDown = Color.FromArgb(13, 104, 72);
    private static readonly Color Canvas = Color.FromArgb(241, 244, 242);
    private static readonly Color Ink = Color.FromArgb(28, 43, 36);
    private static readonly Color Muted = Color.FromArgb(92, 107, 100);
    private static readonly Color Danger = Color.FromArgb(176, 48, 48);
    private static readonly Color Line = Color.FromArgb(226, 232, 228);
    private static readonly Color Paper = Color.FromArgb(248, 250, 249);
    private static readonly Color ChipIdle = Color.FromArgb(246, 247, 246);
    private static readonly Color ChipLive = Color.FromArgb(226, 244, 232);

    private static readonly System.Media.SoundPlayer AttentionChime = CreateAttentionChime();

    async Task CheckUpdateAsync(Button button)
    {
        if (_updateBusy)
        {
            return;
        }
        _updateBusy = true;
        button.Enabled = false;
        try
        {
            button.Text = "Kontrol…";
            // The update runs with this button disabled and guarded by _updateBusy so repeated
            // clicks do nothing. Progress text goes to both the status line and the button. When
            // the update has started, closing is allowed and the button is left as it is, because
            // the form is expected to close.
            SelfUpdate.Result result = await SelfUpdate.ApplyAsync(this, t => { SetStatus(t, true); if (!button.IsDisposed) { button.Text = t; } }, () => _allowExit = true);
            if (result == SelfUpdate.Result.Started)
            {
                _allowExit = true;
                return;
            }
            if (!button.IsDisposed)
            {
                button.Text = result == SelfUpdate.Result.Latest ? "Güncelleme" : "Tekrar dene";
            }
        }
        finally
        {
            // Always reset, even when ApplyAsync throws, so the button can be used again.
            _updateBusy = false;
            if (!button.IsDisposed)
            {
                button.Enabled = true;
            }
        }
    }

    void QuitFromOffice()
    {
        if (IsDisposed)
        {
            return;
        }
        // Setting both flags before Close lets OnFormClosing skip the confirmation and record the
        // quit.
        _closeAsk.Visible = false;
        _userQuit = true;
        _allowExit = true;
        Close();
    }

    void MountCloseAsk()
    {
        _closeAsk.Dock = DockStyle.Top;
        _closeAsk.Height = 38;
        _closeAsk.Visible = false;
        _closeAsk.BackColor = Color.FromArgb(255, 248, 232);
        Label prompt = new() { Text = "Program kapatılsın mı?", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0), BackColor = Color.FromArgb(255, 248, 232) };
        Button yes = new();
        Button no = new();
        StyleButton(yes, "Evet", true);
        StyleButton(no, "Hayır", false);
        yes.Width = 72;
        no.Width = 72;
        yes.Dock = DockStyle.Right;
        no.Dock = DockStyle.Right;
        yes.Click += (_, _) =>
        {
            _closeAsk.Visible = false;
            QuitFromOffice();
        };
        no.Click += (_, _) =>
        {
            _closeAsk.Visible = false;
            RestoreOutside();
        };
        _closeAsk.Controls.Add(prompt);
        // Right-docked controls stack from the right in the order they are added, so "Hayır" ends
        // up rightmost with "Evet" to its left.
        _closeAsk.Controls.Add(no);
        _closeAsk.Controls.Add(yes);
    }

    void RememberOutside()
    {
        nint window = GetForegroundWindow();
        // Only windows of other processes are remembered, so restoring never hands focus back to
        // this form.
        if (window != IntPtr.Zero && !IsOwnProcess(window))
        {
            _outsideWindow = window;
        }
    }

    void RestoreOutside()
    {
        nint target = _outsideWindow;
        // The remembered window may have closed, or may have been replaced by one of this
        // process's windows, in which case focus stays where it is.
        if (target == IntPtr.Zero || !IsWindow(target) || IsOwnProcess(target))
        {
            return;
        }
        // A process may only take the foreground when its thread shares input with the current
        // foreground thread; attaching is skipped when there is no foreground thread or it is
        // already this one, and it is always detached again afterwards.
        uint foreground = GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero);
        uint current = GetCurrentThreadId();
        bool attach = foreground != 0 && foreground != current;
        if (attach)
        {
            AttachThreadInput(foreground, current, true);
        }
        SetForegroundWindow(target);
        if (attach)
        {
            AttachThreadInput(foreground, current, false);
        }
    }

    static bool IsOwnProcess(nint window)
    {
        WindowProcess(window, out uint process);
        return process == Process.GetCurrentProcess().Id;
    }

    void ComeForward()
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        // Calls from other threads are posted to the UI thread, and nothing runs once the handle
        // is gone.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(Act));
            return;
        }
        Act();
        void Act()
        {
            if (!Visible || WindowState == FormWindowState.Minimized)
            {
                ShowFromTray();
            }
            BringForward();
        }
    }

    void KeepForward()
    {
        ComeForward();
        // A single retry 500 ms later covers the case where the first attempt loses the foreground
        // race; the one-shot timer stops and disposes itself on its first tick.
        System.Windows.Forms.Timer retry = new() { Interval = 500 };
        retry.Tick += (_, _) =>
        {
            retry.Stop();
            retry.Dispose();
            ComeForward();
        };
        retry.Start();
    }

    void BringForward()
    {
        if (WindowState == FormWindowState.Minimized)
        {
            // 9 is passed to ShowWindow to restore the minimized window before the form's own
            // state is updated.
            ShowWindow(Handle, 9);
            WindowState = FormWindowState.Normal;
        }
        uint foreground = GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero);
        uint current = GetCurrentThreadId();
        bool attach = foreground != 0 && foreground != current;
        if (attach)
        {
            AttachThreadInput(foreground, current, true);
        }
        ShowInTaskbar = true;
        // Toggling TopMost on and off raises the window above others without leaving it
        // permanently on top.
        TopMost = true;
        Show();
        BringToFront();
        Activate();
        SetForegroundWindow(Handle);
        TopMost = false;
        if (attach)
        {
            AttachThreadInput(foreground, current, false);
        }
    }

    static string LoadCode(string path)
    {
        // Reuses the stored code only when it is exactly four ASCII digits; anything else is
        // replaced with a fresh code and written back. If reading or writing fails with an
        // IOException, a fresh code is returned but not saved, so it changes on the next start.
        try
        {
            if (File.Exists(path))
            {
                string text = File.ReadAllText(path).Trim();
                if (IsCode(text))
                {
                    return text;
                }
            }
            string code = NewCode();
            // GetDirectoryName is non-null only when the path has a directory part; the
            // null-forgiving operator assumes callers always pass one.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, code);
            return code;
        }
        catch (IOException)
        {
            return NewCode();
        }
    }

    static string NewCode()
    {
        byte[] bytes = new byte[4];
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
        {
            // Four random bytes reduced modulo 10000 give a four-digit code; D4 keeps leading
            // zeros, so a value of 7 becomes "0007", which IsCode accepts.
            rng.GetBytes(bytes);
        }
        return (BitConverter.ToUInt32(bytes, 0) % 10000).ToString("D4");
    }

    static bool TryGetClipboard(out string text)
    {
        text = "";
        // Clipboard calls throw ExternalException while another process holds the clipboard, so
        // each try is retried up to four times with a 40 ms pause, blocking the calling thread for
        // at most about 160 ms.
        for (int i = 0; i < 4; i++)
        {
            try
            {
                if (Clipboard.ContainsText())
                {
                    text = Clipboard.GetText();
                    return true;
                }
                // No text on the clipboard is a definite answer, so it returns without retrying.
                return false;
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                Thread.Sleep(40);
            }
        }
        return false;
    }

    static bool TrySetClipboard(string text)
    {
        for (int i = 0; i < 4; i++)
        {
            try
            {
                Clipboard.SetText(text);
                return true;
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                Thread.Sleep(40);
            }
        }
        return false;
    }

    static bool IsCode(string value)
    {
        if (value == null || value.Length != 4)
        {
            return false;
        }
        foreach (char c in value)
        {
            if (c < '0' || c > '9')
            {
                return false;
            }
        }
        return true;
    }

    static Panel Frame(Control inner)
    {
        Panel frame = new() { Dock = DockStyle.Fill, BackColor = Line, Padding = new Padding(1) };
        inner.Dock = DockStyle.Fill;
        frame.Controls.Add(inner);
        return frame;
    }

    static string StayCaption(bool installed) => installed ? "Servis Modu Açık" : "Servis Modu Kapalı";

    static void StyleButton(Button button, string text, bool primary)
    {
        button.Text = text;
        button.FlatStyle = FlatStyle.Flat;
        button.Cursor = Cursors.Hand;
        button.Height = 28;
        button.Font = new Font("Segoe UI", 8.5f);
        button.UseVisualStyleBackColor = false;
        button.TextAlign = ContentAlignment.MiddleCenter;
        button.Padding = Padding.Empty;
        if (primary)
        {
            button.BackColor = Green;
            button.ForeColor = Color.White;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = GreenHover;
            button.FlatAppearance.MouseDownBackColor = GreenDown;
        }
        else
        {
            button.BackColor = Color.White;
            button.ForeColor = Ink;
            button.FlatAppearance.BorderColor = Line;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(244, 248, 246);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(232, 240, 236);
        }
        button.Paint += PaintCenteredButton;
    }

    static void PaintCenteredButton(object sender, PaintEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }
        // Hover and press are worked out from the live cursor and mouse buttons, because painting
        // replaces the flat style's own hover and press colours. Disabled buttons always use a
        // fixed grey fill.
        bool hot = button.ClientRectangle.Contains(button.PointToClient(Cursor.Position));
        bool down = button.Enabled && hot && MouseButtons == MouseButtons.Left;
        Color fill = !button.Enabled ? Color.FromArgb(244, 246, 245) : down ? button.FlatAppearance.MouseDownBackColor : hot ? button.FlatAppearance.MouseOverBackColor : button.BackColor;
        using (SolidBrush brush = new(fill))
        {
            e.Graphics.FillRectangle(brush, button.ClientRectangle);
        }
        if (button.FlatAppearance.BorderSize > 0)
        {
            using Pen pen = new(button.FlatAppearance.BorderColor);
            e.Graphics.DrawRectangle(pen, 0, 0, button.Width - 1, button.Height - 1);
        }
        TextRenderer.DrawText(e.Graphics, button.Text, button.Font, button.ClientRectangle,
            button.Enabled ? button.ForeColor : Color.FromArgb(150, 160, 168),
            TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }

    static Icon WindowIcon()
    {
        using Stream? stream = typeof(MainForm).Assembly.GetManifestResourceStream("client.ico");
        if (stream != null)
        {
            using Icon embedded = new(stream);
            // A clone is returned because the icon read from the stream is disposed along with the
            // stream.
            return (Icon)embedded.Clone();
        }
        return AppIcon.FromLogo(typeof(MainForm).Assembly);
    }

    static Image? Logo()
    {
        using Stream? stream = typeof(MainForm).Assembly.GetManifestResourceStream("logo.png");
        if (stream == null)
        {
            return null;
        }
        using Image source = Image.FromStream(stream);
        // Copies the image into a new Bitmap so it no longer depends on the stream, which is
        // disposed here.
        return new Bitmap(source);
    }

    static void PaintLogo(Graphics graphics, Size box, Image? image)
    {
        if (image == null || box.Width < 2 || box.Height < 2)
        {
            return;
        }
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
        // Fits the image inside the box at 81% of its size and aligns it to the left, centred
        // vertically; for example, a 200×100 image in a 100×40 box gets a scale of 0.4 × 0.81 =
        // 0.324, giving about 64.8×32.4.
        float scale = Math.Min(box.Width / (float)image.Width, box.Height / (float)image.Height) * 0.81f;
        float width = image.Width * scale;
        float height = image.Height * scale;
        graphics.DrawImage(image, new RectangleF(0, (box.Height - height) / 2, width, height));
    }

    async void OnAcceptConsentClicked(object a, EventArgs b)
    {
        await ConsentAsync(true);
    }

    async void OnDeclineConsentClicked(object a, EventArgs b)
    {
        await ConsentAsync(false);
    }

    void OnLayoutHeaderLink(object a, EventArgs b)
    {
        LayoutHeaderLink();
    }

    void OnClearChatClicked(object a, EventArgs b)
    {
        ChatLog.Clear(_chat);
    }

    async void OnSendChatClicked(object a, EventArgs b)
    {
        await SendChatAsync();
    }

    void OnSaveChatClicked(object a, EventArgs b)
    {
        ChatLog.Save(this, _chat);
    }

    async void OnChatKeyDown(object a, KeyEventArgs e)
    {
        await SendChatAsync();
    }

    async void OnActionRequested(object a, EventArgs b)
    {
        await CheckUpdateAsync((Button)a);
    }

    async void OnSecondActionRequested(object a, EventArgs b)
    {
        await ConsentAsync(true);
    }

    async void OnSendFileClicked(object a, EventArgs b)
    {
        await SendFileAsync();
    }

    async void OnLocalSpeedClicked(object a, EventArgs b)
    {
        await LocalSpeedAsync();
    }

    void OnSpeedCaptionRequested(object a, EventArgs b)
    {
        ApplySpeedCaption();
    }

    void OnStayCountdownClicked(object a, EventArgs b)
    {
        // The installed state is read before prompting so the poll can tell when it flips. The
        // poll checks every 1.2 s for at most 20 ticks, about 24 s, and stops early once the state
        // changes.
        bool remove = SelfHost.Installed();
        SelfHost.Prompt(remove);
        System.Windows.Forms.Timer timer = new() { Interval = 1200 };
        int left = 20;
        timer.Tick += (_, _) =>
        {
            bool now = SelfHost.Installed();
            _stay.Text = StayCaption(now);
            if (--left <= 0 || now != remove)
            {
                timer.Stop();
                timer.Dispose();
            }
        };
        timer.Start();
    }

    void OnDurationTick(object a, EventArgs b)
    {
        TickDuration();
    }

    void OnWatchClipboardClicked(object a, EventArgs b)
    {
        WatchClipboard();
    }

    void OnRememberOutside(object a, EventArgs b)
    {
        RememberOutside();
    }

    async void OnStartClientClicked(object a, EventArgs b)
    {
        await StartClientAsync();
    }

    void OnShowAtStartup(object a, EventArgs b)
    {
        ShowAtStartup();
    }

    void OnResizeHideToTray(object a, EventArgs b)
    {
        // _shown keeps a minimize that happens before the first show from hiding the window to the
        // tray.
        if (_shown && WindowState == FormWindowState.Minimized)
        {
            HideToTray();
        }
    }

    void OnFormClosing(object? a, FormClosingEventArgs e)
    {
        // Only a user-initiated close is intercepted: it is cancelled and the inline confirmation
        // is shown instead. Shutdown and other close reasons pass straight through.
        if (!_allowExit && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            _closeAsk.Visible = true;
            RestoreOutside();
            return;
        }
        // A relaunch clears any pause, while an explicit quit pauses until the next logon; an
        // ordinary close changes neither.
        if (SelfHost.Relaunching)
        {
            SelfHost.ClearPause();
        }
        else if (_userQuit)
        {
            SelfHost.PauseUntilLogon();
        }
        _shake?.Stop();
        _shake?.Dispose();
        _shake = null;
        // The tray icon is hidden before it is disposed, and input handling and the lifetime token
        // are stopped after the timer, so nothing runs against a closing form.
        _tray.Visible = false;
        _tray.Dispose();
        InputBroker.Stop();
        _life?.Cancel();
    }

    void OnStatusText(string text)
    {
        SetStatus(text, true);
    }

    void OnAllowExit()
    {
        _allowExit = true;
    }
}
