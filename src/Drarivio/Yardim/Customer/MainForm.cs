/*
 * Runs the customer side of a remote support session: a window with a four-digit support code, a
 * chat, file receiving, a few tools and a tray icon. A background loop keeps a WebSocket open to
 * the configured server, introduces itself with the code, machine and user name, and passes each
 * incoming text to InputBroker, which was started with Dispatch. Dispatch parses the JSON envelope
 * and routes it by type. Every outgoing message goes through SendAsync and its shared semaphore,
 * and _phase gates which actions work.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using Drarivio.Yardim.Shared;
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

    /// <summary>
    /// Built once for the process and played by Chime, so every alert reuses the same in-memory
    /// WAV.
    /// </summary>
    private static readonly System.Media.SoundPlayer AttentionChime = CreateAttentionChime();

    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// An empty JSON object that stands in as the data of a message whose data is missing or not an
    /// object, so Field and Number find nothing and return their defaults ("" and -1) instead of
    /// throwing.
    /// </summary>
    private static readonly JsonElement NoData = JsonDocument.Parse("{}").RootElement;

    private readonly string _code;
    private readonly Image? _logo;
    private readonly Panel _header = new() { Dock = DockStyle.Top, Height = 56, BackColor = Color.White };
    private readonly LinkLabel _stay = new() { AutoSize = true, LinkColor = Green, ActiveLinkColor = GreenDown };
    private readonly Panel _closeAsk = new();
    private readonly Panel _consent = new() { Dock = DockStyle.Top, Height = 38, Visible = false, BackColor = ChipLive };
    private readonly Label _consentText = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0) };
    private readonly Label _status = new() { Dock = DockStyle.Top, Height = 36, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Muted };
    private readonly Label _time = new() { Dock = DockStyle.Top, Height = 20, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Muted };
    private readonly Panel _transfer = new() { Dock = DockStyle.Top, Height = 30, Visible = false, Padding = new Padding(12, 4, 12, 4) };
    private readonly Label _transferText = new() { Dock = DockStyle.Left, Width = 200, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ProgressBar _progress = new() { Dock = DockStyle.Fill, Maximum = 100 };
    private readonly TextBox _chat = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = Paper };
    private readonly TextBox _box = new() { Dock = DockStyle.Fill };
    private readonly Button _file = new() { Enabled = false };
    private readonly Button _update = new();
    private readonly Button _speedButton = new();
    private readonly Button _clip = new();
    private readonly Button _connect = new() { Visible = false };
    private readonly ToolStripMenuItem _allow = new("Bağlantıya izin ver") { Enabled = false };
    private readonly NotifyIcon _tray = new();
    private readonly System.Windows.Forms.Timer _duration = new() { Interval = 1000 };
    private readonly System.Windows.Forms.Timer _clipTimer = new() { Interval = 1000 };
    private readonly SemaphoreSlim _send = new(1, 1);
    private readonly CancellationTokenSource _life = new();
    private CancellationTokenSource? _retry;
    private ClientWebSocket? _socket;
    private System.Windows.Forms.Timer? _shake;
    private FilePipe.Receiver? _incoming;
    /// <summary>
    /// Id of the transfer held in _incoming; ReceiveChunk drops chunks that carry any other id.
    /// </summary>
    private string _incomingId = "";
    /// <summary>
    /// One of "offline", "waiting" or "active", and only ever set through SetPhase.
    /// </summary>
    private string _phase = "offline";
    /// <summary>
    /// The last clipboard text seen or received. Each tick compares the clipboard against it, so
    /// the same text is sent only once and text that came from the technician is not echoed back.
    /// </summary>
    private string _clipLast = "";
    private DateTime _started;
    /// <summary>
    /// Handle of the last foreground window that belongs to another process, captured whenever this
    /// form loses activation, so focus can be handed back to it later.
    /// </summary>
    private nint _outsideWindow;
    /// <summary>
    /// The measurement in progress, kept so that overlapping requests await the same task.
    /// </summary>
    private Task<SpeedReading>? _speedRun;
    private SpeedReading? _speedReading;
    /// <summary>
    /// Set before any programmatic Close. While it is false, a close by the user is cancelled and
    /// turned into the close prompt.
    /// </summary>
    private bool _allowExit;
    /// <summary>
    /// True only when the user confirmed quitting, which makes OnFormClosing call
    /// SelfHost.PauseUntilLogon.
    /// </summary>
    private bool _userQuit;
    /// <summary>
    /// Stays false until the Shown event and is cleared briefly while restoring from the tray, so
    /// that only a real minimize hides the window.
    /// </summary>
    private bool _shown;
    private bool _booted;
    private bool _updateBusy;
    private bool _fileBusy;
    private bool _speedBusy;
    private bool _clipShare;

    public MainForm()
    {
        _code = LoadCode(Path.Combine(SelfHost.Folder, "code.txt"));
        _logo = Logo();
        Text = "Drarivio Destek";
        Icon = WindowIcon();
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(440, 600);
        MinimumSize = new Size(400, 520);
        BackColor = Canvas;
        ForeColor = Ink;
        Font = new Font("Segoe UI", 9f);

        // The logo is drawn into the left half of the header. The right side holds the service
        // mode link, which LayoutHeaderLink places again whenever the header or the link is
        // resized.
        _header.Paint += (_, e) => PaintLogo(e.Graphics, new Size(_header.Width / 2, _header.Height), _logo);
        _header.Resize += OnLayoutHeaderLink;
        _stay.SizeChanged += OnLayoutHeaderLink;
        _stay.Text = StayCaption(SelfHost.Installed());
        _stay.LinkClicked += OnStayCountdownClicked;
        _header.Controls.Add(_stay);

        MountCloseAsk();

        Button accept = new();
        Button decline = new();
        StyleButton(accept, "Kabul", true);
        StyleButton(decline, "Reddet", false);
        accept.Width = 72;
        decline.Width = 72;
        accept.Dock = DockStyle.Right;
        decline.Dock = DockStyle.Right;
        accept.Click += OnAcceptConsentClicked;
        decline.Click += OnDeclineConsentClicked;
        _consent.Controls.Add(_consentText);
        _consent.Controls.Add(decline);
        _consent.Controls.Add(accept);

        Label caption = new() { Text = "Destek kodunuz", Dock = DockStyle.Top, Height = 26, TextAlign = ContentAlignment.BottomCenter, ForeColor = Muted };
        Label code = new() { Text = _code, Dock = DockStyle.Top, Height = 54, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 28f, FontStyle.Bold), ForeColor = Green };

        FlowLayoutPanel actions = new() { Dock = DockStyle.Top, Height = 72, Padding = new Padding(8, 4, 8, 0) };
        StyleButton(_file, "Dosya gönder", true);
        StyleButton(_update, "Güncelleme", false);
        StyleButton(_speedButton, "Hız testi", false);
        StyleButton(_clip, "Pano paylaşımı kapalı", false);
        StyleButton(_connect, "Bağlan", true);
        _file.Width = 120;
        _update.Width = 100;
        _speedButton.Width = 120;
        _clip.Width = 150;
        _connect.Width = 100;
        _file.Click += OnSendFileClicked;
        _update.Click += OnUpdateClicked;
        _speedButton.Click += OnLocalSpeedClicked;
        // Toggling Enabled is how RunSpeedAsync refreshes the caption: this handler rewrites it
        // from _speedBusy and _speedReading.
        _speedButton.EnabledChanged += OnSpeedCaptionRequested;
        _clip.Click += OnWatchClipboardClicked;
        _connect.Click += OnStartClientClicked;
        actions.Controls.AddRange(new Control[] { _file, _speedButton, _update, _clip, _connect });

        _transfer.Controls.Add(_progress);
        _transfer.Controls.Add(_transferText);

        Panel chatArea = new() { Dock = DockStyle.Fill, Padding = new Padding(12, 4, 12, 12) };
        Panel entry = new() { Dock = DockStyle.Bottom, Height = 34, Padding = new Padding(0, 6, 0, 0) };
        Button send = new();
        StyleButton(send, "Gönder", true);
        send.Width = 80;
        send.Dock = DockStyle.Right;
        send.Click += OnSendChatClicked;
        _box.KeyDown += OnChatKeyDown;
        entry.Controls.Add(_box);
        entry.Controls.Add(send);
        FlowLayoutPanel chatTools = new() { Dock = DockStyle.Top, Height = 34, FlowDirection = FlowDirection.RightToLeft };
        Button clear = new();
        Button save = new();
        StyleButton(clear, "Temizle", false);
        StyleButton(save, "Kaydet", false);
        clear.Width = 80;
        save.Width = 80;
        clear.Click += OnClearChatClicked;
        save.Click += OnSaveChatClicked;
        chatTools.Controls.Add(clear);
        chatTools.Controls.Add(save);
        chatArea.Controls.Add(Frame(_chat));
        chatArea.Controls.Add(entry);
        chatArea.Controls.Add(chatTools);

        // Docking starts from the control added last, so the top rows are added bottom-up.
        Controls.Add(chatArea);
        Controls.Add(_transfer);
        Controls.Add(actions);
        Controls.Add(_time);
        Controls.Add(_status);
        Controls.Add(code);
        Controls.Add(caption);
        Controls.Add(_consent);
        Controls.Add(_closeAsk);
        Controls.Add(_header);

        _allow.Click += OnAllowClicked;
        ContextMenuStrip menu = new();
        menu.Items.Add(_allow);
        _tray.Icon = Icon;
        _tray.Text = "Drarivio Destek";
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => ComeForward();
        _tray.Visible = true;

        _duration.Tick += OnDurationTick;
        // Fires every second while clipboard sharing is on; ShareClipboardAsync decides whether
        // anything has changed.
        _clipTimer.Tick += async (_, _) => await ShareClipboardAsync();
        Load += async (_, _) => await OnLoadedAsync();
        Shown += OnShowAtStartup;
        Resize += OnResizeHideToTray;
        FormClosing += OnFormClosing;
        // Records the window the user switches to, which RestoreOutside uses later.
        Deactivate += OnRememberOutside;
        // Registers Dispatch as the handler for the texts that the connect loop passes to
        // InputBroker.Deliver.
        InputBroker.Start(Dispatch);
    }

    /// <summary>A speed measurement: the text for the technician and Mbit/s, 0 when it failed.</summary>
    sealed class SpeedReading
    {
        public SpeedReading(string text, double measure)
        {
            Text = text;
            Measure = measure;
        }

        public string Text { get; }
        public double Measure { get; }
    }

    void SetStatus(string text, bool ok)
    {
        _status.Text = text;
        // When ok is false, the text is shown in the danger colour instead of the muted one.
        _status.ForeColor = ok ? Muted : Danger;
    }

    void AddChat(string who, string text)
    {
        // A line break goes before every entry except the first, so the log never starts with a
        // blank line. Each entry gets the local time, for example "14:05  Teknisyen: hello".
        _chat.AppendText((_chat.TextLength > 0 ? Environment.NewLine : "") + DateTime.Now.ToString("HH:mm") + "  " + who + ": " + text);
    }

    void ShowTransfer(bool visible, string name, int percent)
    {
        _transfer.Visible = visible;
        // The caption puts the percent sign first, as in "report.pdf  %37". The percent must stay
        // within 0–100, because ProgressBar.Value throws outside its Minimum..Maximum range.
        _transferText.Text = name + "  %" + percent;
        _progress.Value = percent;
    }

    void FinishTransfer(string text, bool ok)
    {
        _transfer.Visible = false;
        SetStatus(text, ok);
    }

    void HideToTray()
    {
        Hide();
        // The balloon tells the user the program keeps running in the background, and shows for 3
        // seconds.
        _tray.ShowBalloonTip(3000, "Drarivio Destek", "Program arka planda çalışıyor.", ToolTipIcon.Info);
    }

    void ShowFromTray()
    {
        // Showing a minimized window resizes it before its state is restored; _shown is cleared
        // meanwhile so that this resize does not hide it to the tray again.
        _shown = false;
        Show();
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }
        _shown = true;
    }

    void ShowAtStartup()
    {
        // Set before the window is brought forward, so that any later minimize hides it to the
        // tray.
        _shown = true;
        BringForward();
    }

    void LayoutHeaderLink()
    {
        // Right-aligned with a 12 px margin and centred vertically in the header.
        _stay.Location = new Point(_header.Width - _stay.Width - 12, (_header.Height - _stay.Height) / 2);
    }

    void TickDuration()
    {
        // Shows the time elapsed since _started only while the session is active, and blanks the
        // label otherwise. The hh format shows only the hours component, so any full days are not
        // displayed.
        _time.Text = _phase == "active" ? "Oturum süresi: " + (DateTime.Now - _started).ToString(@"hh\:mm\:ss") : "";
    }

    void SetPhase(string phase)
    {
        _phase = phase;
        // The file button works only in an active session, and not while an upload is busy.
        _file.Enabled = phase == "active" && !_fileBusy;
        _connect.Visible = phase == "offline";
        if (phase == "active")
        {
            // Each entry into "active" restarts the session clock. The TickDuration call below
            // shows 00:00:00 at once, without waiting a second.
            _started = DateTime.Now;
            _duration.Start();
        }
        else
        {
            _duration.Stop();
        }
        if (phase == "offline")
        {
            // Going offline withdraws any pending consent request, because it can no longer be
            // answered.
            _consent.Visible = false;
            _allow.Enabled = false;
        }
        TickDuration();
    }

    async Task ConsentAsync(bool ok)
    {
        // The bar and the tray item are closed before sending, so a request is answered only once
        // even when both were available.
        _consent.Visible = false;
        _allow.Enabled = false;
        SetStatus(ok ? "Bağlantıya izin verildi." : "Bağlantı isteği reddedildi.", ok);
        await SendAsync("consent", new { ok });
    }

    async Task SendAsync(string type, object data)
    {
        // The field is read once, because the connect loop can clear _socket at any await. A
        // missing or closed socket silently drops the message.
        ClientWebSocket? socket = _socket;
        if (socket == null || socket.State != WebSocketState.Open)
        {
            return;
        }
        try
        {
            // The one-slot _send semaphore goes with every send, including the hello in the
            // connect loop, as their shared gate.
            await Wire.SendTextAsync(socket, Wire.Text(type, data), _send, CancellationToken.None);
        }
        catch (Exception)
        {
            // The connect loop notices a broken connection by itself.
        }
    }

    async Task ConnectLoopAsync()
    {
        // A missing Server setting gives an empty string. new Uri then throws inside the try,
        // which counts as a failed attempt and is retried.
        string server = ConfigurationManager.AppSettings["Server"] ?? "";
        CancellationToken life = _life.Token;
        while (!life.IsCancellationRequested)
        {
            // Each attempt uses a fresh socket, because a ClientWebSocket cannot be reconnected
            // after it has failed or closed.
            ClientWebSocket socket = new();
            try
            {
                await socket.ConnectAsync(new Uri(server), life);
                // _socket is set only after the connect succeeds, so SendAsync never writes to a
                // socket that is still connecting.
                _socket = socket;
                // The first message identifies this machine by support code, machine name and user
                // name. Only after it is sent does the phase become "waiting".
                await Wire.SendTextAsync(socket, Wire.Text("hello", new { code = _code, name = Environment.MachineName, user = Environment.UserName }), _send, life);
                SetPhase("waiting");
                SetStatus("Bağlandı. Destek kodunuz: " + _code, true);
                string? message;
                // Reads until ReceiveTextAsync returns null. That ends the connection the same way
                // an exception does.
                while ((message = await Wire.ReceiveTextAsync(socket, life)) != null)
                {
                    InputBroker.Deliver(message);
                }
            }
            catch (Exception)
            {
                // A refused or dropped connection is explained below and tried again.
            }
            finally
            {
                // Cleared before disposal so that SendAsync stops using this socket.
                _socket = null;
                socket.Dispose();
            }
            // Closing the form, which cancels the lifetime token, or a disposed form ends the loop
            // instead of retrying.
            if (life.IsCancellationRequested || IsDisposed)
            {
                break;
            }
            SetPhase("offline");
            string? reason;
            try
            {
                reason = await ServerProbe.ExplainAsync(server, life);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            // ServerProbe may return null, in which case a generic lost-connection message is
            // shown instead.
            SetStatus(reason ?? "Sunucu bağlantısı koptu.", false);
            // The wait uses a token linked to the lifetime token. Both closing the form and the
            // Connect button (StartClientAsync) end it, and a cancelled wait simply falls through
            // to the next attempt.
            _retry = CancellationTokenSource.CreateLinkedTokenSource(life);
            try
            {
                await Task.Delay(10000, _retry.Token);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    Task StartClientAsync()
    {
        // The connect loop is waiting between tries; ending the wait connects at once.
        _connect.Visible = false;
        SetStatus("Sunucuya bağlanılıyor...", true);
        // Cancelling the retry wait makes the loop start its next attempt immediately. Before the
        // first failure _retry is null, and nothing happens.
        _retry?.Cancel();
        return Task.CompletedTask;
    }

    async Task LocalSpeedAsync()
    {
        ShowSpeedOnButton(await RunSpeedAsync());
    }

    async Task<SpeedReading> RunSpeedAsync()
    {
        // A request that comes while a measurement runs waits for that measurement.
        if (_speedBusy && _speedRun != null)
        {
            return await _speedRun;
        }
        // _speedBusy is set before Enabled changes, because the EnabledChanged handler reads it to
        // show the measuring caption.
        _speedBusy = true;
        _speedButton.Enabled = false;
        try
        {
            _speedRun = MeasureSpeedAsync();
            return await _speedRun;
        }
        finally
        {
            // Cleared before the button is re-enabled, for the same reason, so the caption stops
            // saying it is measuring. The caller then applies the new reading.
            _speedBusy = false;
            _speedButton.Enabled = true;
        }
    }

    static async Task<SpeedReading> MeasureSpeedAsync()
    {
        try
        {
            using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
            Stopwatch watch = Stopwatch.StartNew();
            // A missing SpeedUrl, any network error and the 30-second timeout are all caught below
            // and reported as a failed reading.
            byte[] bytes = await http.GetByteArrayAsync(ConfigurationManager.AppSettings["SpeedUrl"]);
            // Converts bits per second to Mbit/s, with a floor on the elapsed time to avoid
            // dividing by zero. For example, 10,000,000 bytes in 2 s give 80,000,000 / 2 /
            // 1,000,000 = 40 Mbit/s. The measured time includes the request itself, not only the
            // transfer.
            double measure = bytes.Length * 8 / Math.Max(watch.Elapsed.TotalSeconds, 0.001) / 1000000;
            // An empty download gives 0 and falls through to the failure reading.
            if (measure > 0)
            {
                // Formatted with the Turkish culture, so the decimal separator is a comma, as in
                // "40,0".
                return new SpeedReading("İndirme hızı: " + measure.ToString("0.0", Turkish) + " Mbit/sn", measure);
            }
        }
        catch (Exception)
        {
        }
        return new SpeedReading("Hız ölçülemedi.", 0);
    }

    void ShowSpeedOnButton(SpeedReading reading)
    {
        _speedReading = reading;
        ApplySpeedCaption();
        SetStatus(reading.Text, reading.Measure > 0);
    }

    void ApplySpeedCaption()
    {
        // Caption priority: measuring first, then no reading yet, then the measured value, then
        // the failure text.
        _speedButton.Text = _speedBusy ? "Ölçülüyor…"
            : _speedReading == null ? "Hız testi"
            : _speedReading.Measure > 0 ? _speedReading.Measure.ToString("0.0", Turkish) + " Mbit/sn"
            : "Hız ölçülemedi";
    }

    void WatchClipboard()
    {
        _clipShare = !_clipShare;
        _clip.Text = _clipShare ? "Pano paylaşımı açık" : "Pano paylaşımı kapalı";
        if (_clipShare)
        {
            // The current clipboard counts as already seen, so turning sharing on does not send
            // what was copied before.
            TryGetClipboard(out _clipLast);
            _clipTimer.Start();
        }
        else
        {
            _clipTimer.Stop();
        }
    }

    async Task ShareClipboardAsync()
    {
        // Nothing is sent outside an active session, when the clipboard holds no text or cannot be
        // read, or when the text is unchanged.
        if (_phase != "active" || !TryGetClipboard(out string text) || text == _clipLast)
        {
            return;
        }
        _clipLast = text;
        await SendAsync("clipboard", new { text });
    }

    static System.Media.SoundPlayer CreateAttentionChime()
    {
        // A quarter-second 880 Hz tone that fades out, as a 16-bit mono WAV in memory.
        const int rate = 22050;
        // 22050 / 4 = 5512 samples (integer division). At two bytes each, the data chunk is 11024
        // bytes and the RIFF size field is 36 + 11024 = 11060.
        int samples = rate / 4;
        MemoryStream wave = new();
        // leaveOpen is true, so disposing the writer keeps the stream open for the player.
        using (BinaryWriter writer = new(wave, Encoding.ASCII, true))
        {
            writer.Write("RIFF".ToCharArray());
            writer.Write(36 + samples * 2);
            writer.Write("WAVEfmt ".ToCharArray());
            // The format chunk holds size 16, PCM, one channel, the sample rate, a byte rate of
            // rate × 2, a block align of 2 and 16 bits per sample.
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(rate);
            writer.Write(rate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write("data".ToCharArray());
            writer.Write(samples * 2);
            for (int i = 0; i < samples; i++)
            {
                // Each sample is an 880 Hz sine at amplitude 12000, scaled by a linear fade from 1
                // at the first sample to almost 0 at the last. Halfway through, at i = 2756, the
                // envelope is about 0.5.
                writer.Write((short)(Math.Sin(2 * Math.PI * 880 * i / rate) * 12000 * (1 - i / (double)samples)));
            }
        }
        // Rewound so that the player reads the WAV from its header.
        wave.Position = 0;
        return new System.Media.SoundPlayer(wave);
    }

    static void Chime()
    {
        try
        {
            AttentionChime.Play();
        }
        catch (Exception)
        {
            // A machine without a sound device stays silent.
        }
    }

    /// <summary>Handles one message from the server, in the order they arrive.</summary>
    void Dispatch(string message)
    {
        if (IsDisposed)
        {
            return;
        }
        string type;
        JsonElement data;
        try
        {
            using JsonDocument document = JsonDocument.Parse(message);
            // A missing or non-string type becomes "", which matches no case, so the message is
            // ignored.
            type = document.RootElement.TryGetProperty("type", out JsonElement t) && t.ValueKind == JsonValueKind.String ? t.GetString()! : "";
            // Cloned because the document is disposed when this block ends, and the handlers below
            // still read data after that.
            data = document.RootElement.TryGetProperty("data", out JsonElement d) && d.ValueKind == JsonValueKind.Object ? d.Clone() : NoData;
        }
        catch (JsonException)
        {
            return;
        }
        // A missing or non-string field reads as "". A missing, non-numeric or non-integer number
        // reads as -1.
        string Field(string name) => data.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
        long Number(string name) => data.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long number) ? number : -1;
        switch (type)
        {
            case "consent":
                // The bar shows the technician's name from the message, and the tray item offers
                // the same approval.
                _consentText.Text = Field("tech") + " bağlanmak istiyor";
                _consent.Visible = true;
                _allow.Enabled = true;
                Chime();
                KeepForward();
                break;
            case "session":
                bool active = Field("state") == "active";
                // Any state other than "active" returns to waiting and keeps the connection open.
                SetPhase(active ? "active" : "waiting");
                SetStatus(active ? Field("tech") + " bağlandı." : "Oturum sona erdi.", true);
                break;
            case "chat":
                AddChat("Teknisyen", Field("text"));
                break;
            // Only files announced as coming from the technician are received; announcements from
            // any other sender are ignored.
            case "fileStart" when Field("from") == "tech":
                ReceiveFile(Field("id"), FilePipe.SafeName(Field("name")), Number("size"));
                break;
            case "fileChunk":
                // A missing seq reads as -1, which ReceiveChunk treats as an end check only.
                ReceiveChunk(Field("id"), (int)Number("seq"), Field("data"));
                break;
            case "dns":
                // The task-based handlers are started without being awaited, so Dispatch returns
                // at once and the next message can be handled while they run.
                _ = HandleDnsAsync(data);
                break;
            case "tasks":
                _ = HandleTasksAsync();
                break;
            case "closeTask":
                _ = CloseTaskAsync((int)Number("pid"), Field("name"));
                break;
            case "system":
                _ = HandleSystemInfoAsync();
                break;
            case "outlook":
                _ = HandleOutlookInfoAsync();
                break;
            case "publicIp":
                _ = HandlePublicIpInfoAsync();
                break;
            case "speed":
                _ = HandleSpeedAsync();
                break;
            case "elevate":
                _ = ElevateAsync();
                break;
            case "openUrl":
                _ = OpenUrlAsync(Field("url"));
                break;
            case "clipboard":
                // Stored before the clipboard is written, so the next clipboard tick sees this
                // text as unchanged and does not send it back.
                _clipLast = Field("text");
                TrySetClipboard(_clipLast);
                break;
            case "attention":
                KeepForward();
                Chime();
                // Flashes the window frame five times. cbSize must hold the structure's size for
                // the call to be accepted.
                FLASHWINFO flash = new() { cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)), hwnd = Handle, dwFlags = 15, uCount = 5 };
                FlashWindowEx(ref flash);
                Shake();
                break;
        }
    }

    void ReceiveFile(string id, string? name, long size)
    {
        // A new announcement abandons any transfer that is still open.
        _incoming?.Dispose();
        _incoming = null;
        // A null name from SafeName is rejected here. A negative size is rejected too, which
        // includes the -1 that Number returns when size is missing.
        if (name == null || size < 0)
        {
            SetStatus("Gelen dosyanın adı geçersiz.", false);
            return;
        }
        try
        {
            _incoming = new FilePipe.Receiver(Downloads.Folder, name, size);
        }
        catch (Exception)
        {
            FinishTransfer("Dosya alınamadı.", false);
            return;
        }
        _incomingId = id;
        ShowTransfer(true, name, 0);
        // Runs the end check at once, so a receiver that is already complete before any chunk
        // arrives finishes here.
        ReceiveChunk(id, -1, "");
    }

    /// <summary>Writes one chunk of the file being received; a seq of -1 only checks for the end.</summary>
    void ReceiveChunk(string id, int seq, string data)
    {
        FilePipe.Receiver? incoming = _incoming;
        if (incoming == null || id != _incomingId)
        {
            return;
        }
        // Taken before anything is written, so the failure message can still name the file.
        string name = Path.GetFileName(incoming.Path);
        try
        {
            // Add returning false is handled like an exception: the receiver is disposed and the
            // transfer ends with a failure status.
            if (seq >= 0 && !incoming.Add(seq, data))
            {
                throw new InvalidDataException();
            }
        }
        catch (Exception)
        {
            incoming.Dispose();
            _incoming = null;
            FinishTransfer("Dosya alınamadı: " + name, false);
            return;
        }
        if (!incoming.Complete)
        {
            ShowTransfer(true, name, FilePipe.Percent(incoming.Received, incoming.Size));
            return;
        }
        // Cleared before reporting, so any later chunks with this id are ignored.
        _incoming = null;
        FinishTransfer("Dosya alındı: " + name, true);
        Downloads.Reveal(incoming.Path);
    }

    async Task CloseTaskAsync(int pid, string name)
    {
        // Tasks.Close runs off the UI thread. A null result means success and any other result is
        // sent as the error text. A fresh task list follows either way.
        string? error = await Task.Run(() => Tasks.Close(pid, name));
        await SendAsync("closeTaskInfo", new { ok = error == null, error = error ?? "" });
        await HandleTasksAsync();
    }

    async Task ElevateAsync()
    {
        // Already running as administrator, so success is reported without starting a second copy.
        using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
        {
            if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            {
                await HandleElevateAsync(true, "");
                return;
            }
        }
        try
        {
            // The runas verb asks Windows for elevation. If the user declines the prompt, this
            // surfaces as a Win32Exception.
            Process.Start(new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = true, Verb = "runas" })?.Dispose();
        }
        catch (Win32Exception)
        {
            await HandleElevateAsync(false, "Yönetici izni verilmedi.");
            return;
        }
        // The reply is sent before closing, because closing cancels the lifetime token and ends
        // the connection.
        await HandleElevateAsync(true, "");
        SelfHost.PrepareRelaunch();
        // _allowExit lets Close pass through OnFormClosing without the prompt.
        _allowExit = true;
        Close();
    }

    async Task OpenUrlAsync(string url)
    {
        // Only absolute http and https addresses are opened; anything else is refused with a
        // message.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            await HandleOpenUrlAsync(false, "Yalnız http ve https adresleri açılır.");
            return;
        }
        try
        {
            // The normalised AbsoluteUri, not the raw text, is handed to the shell.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception)
        {
            await HandleOpenUrlAsync(false, "Adres açılamadı.");
            return;
        }
        await HandleOpenUrlAsync(true, "");
    }

    void Shake()
    {
        // A new shake replaces one that is still running.
        _shake?.Stop();
        _shake?.Dispose();
        // The origin is captured once, so the window returns exactly to where it started.
        Point origin = Location;
        int step = 0;
        System.Windows.Forms.Timer shake = new() { Interval = 30 };
        shake.Tick += (_, _) =>
        {
            // Runs twelve ticks of 30 ms, about 0.36 s in total. Odd steps put the window 6 px
            // left and even steps 6 px right. The thirteenth tick stops the timer and restores the
            // origin.
            if (++step > 12)
            {
                shake.Stop();
                Location = origin;
                return;
            }
            Location = new Point(origin.X + (step % 2 == 0 ? 6 : -6), origin.Y);
        };
        _shake = shake;
        shake.Start();
    }

    [DllImport("user32.dll")]
    static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    static extern bool IsWindow(nint window);

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(nint window, IntPtr process);

    /// <summary>
    /// The same function as above, declared with a second signature that returns the owning process
    /// id.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    static extern uint WindowProcess(nint window, out uint process);

    [DllImport("kernel32.dll")]
    static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    static extern bool AttachThreadInput(uint attach, uint attachTo, bool on);

    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(nint window);

    [DllImport("user32.dll")]
    static extern bool ShowWindow(nint window, int command);

    [DllImport("user32.dll")]
    static extern bool FlashWindowEx(ref FLASHWINFO info);

    async Task CheckUpdateAsync(Button button)
    {
        // A second click while a check is running is ignored.
        if (_updateBusy)
        {
            return;
        }
        _updateBusy = true;
        button.Enabled = false;
        try
        {
            button.Text = "Kontrol…";
            // Progress text goes to both the status line and the button. The last callback lets
            // the updater close the form without the prompt.
            SelfUpdate.Result result = await SelfUpdate.ApplyAsync(this, t => { SetStatus(t, true); if (!button.IsDisposed) { button.Text = t; } }, () => _allowExit = true);
            // Once the update has been launched, exit is allowed and the button keeps the last
            // progress text as its caption.
            if (result == SelfUpdate.Result.Started)
            {
                _allowExit = true;
                return;
            }
            if (!button.IsDisposed)
            {
                // Current restores the normal caption; any other result offers a retry.
                button.Text = result == SelfUpdate.Result.Current ? "Güncelleme" : "Tekrar dene";
            }
        }
        finally
        {
            _updateBusy = false;
            // The button may already be disposed when the update finishes, hence the IsDisposed
            // checks.
            if (!button.IsDisposed)
            {
                button.Enabled = true;
            }
        }
    }

    void QuitFromCloseAsk()
    {
        if (IsDisposed)
        {
            return;
        }
        _closeAsk.Visible = false;
        // _userQuit marks this close as a deliberate quit for OnFormClosing, and _allowExit lets
        // the close through.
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
            QuitFromCloseAsk();
        };
        no.Click += (_, _) =>
        {
            _closeAsk.Visible = false;
            // Choosing No hands focus back to the window the user was in before.
            RestoreOutside();
        };
        _closeAsk.Controls.Add(prompt);
        _closeAsk.Controls.Add(no);
        _closeAsk.Controls.Add(yes);
    }

    void RememberOutside()
    {
        nint window = GetForegroundWindow();
        // Windows of this process are skipped, so the form itself never replaces the remembered
        // outside window.
        if (window != IntPtr.Zero && !IsOwnProcess(window))
        {
            _outsideWindow = window;
        }
    }

    void RestoreOutside()
    {
        nint target = _outsideWindow;
        // There is nothing to restore when no window was recorded, the window has since closed, or
        // it belongs to this process.
        if (target == IntPtr.Zero || !IsWindow(target) || IsOwnProcess(target))
        {
            return;
        }
        uint foreground = GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero);
        uint current = GetCurrentThreadId();
        // Input is attached only when another thread owns the foreground, so that
        // SetForegroundWindow can take effect from this thread. It is detached again right after.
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
        // Compares the id of the process that owns the window with the id of this process.
        return process == Process.GetCurrentProcess().Id;
    }

    void ComeForward()
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        if (InvokeRequired)
        {
            // Calls from outside the UI thread are marshalled with BeginInvoke, which does not
            // wait for the call to run.
            BeginInvoke(new Action(Act));
            return;
        }
        Act();
        void Act()
        {
            if (!Visible || WindowState == FormWindowState.Minimized)
            {
                // A hidden or minimized window is first restored through ShowFromTray, so that the
                // resize does not hide it to the tray again.
                ShowFromTray();
            }
            BringForward();
        }
    }

    void KeepForward()
    {
        ComeForward();
        // Makes a second attempt 500 ms later, through a one-shot timer that disposes itself, in
        // case the first call did not win the foreground.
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
        // TopMost is set and then cleared around the activation, so the window rises above the
        // others and afterwards stacks normally again.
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
        try
        {
            // A stored code is reused only if it is exactly four digits. Anything else is replaced
            // and the file is rewritten.
            if (File.Exists(path))
            {
                string text = File.ReadAllText(path).Trim();
                if (IsCode(text))
                {
                    return text;
                }
            }
            string code = NewCode();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, code);
            return code;
        }
        catch (IOException)
        {
            // When the file cannot be read or written, a fresh code is returned without being
            // saved, so it will differ on the next start.
            return NewCode();
        }
    }

    static string NewCode()
    {
        byte[] bytes = new byte[4];
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(bytes);
        }
        // The random 32-bit value modulo 10000, padded to four digits. For example, 4294967295 %
        // 10000 = 7295 gives "7295", and 42 gives "0042".
        return (BitConverter.ToUInt32(bytes, 0) % 10000).ToString("D4");
    }

    static bool TryGetClipboard(out string text)
    {
        text = "";
        // Another program may hold the clipboard, which raises ExternalException. There are up to
        // four attempts 40 ms apart, which can block the UI thread for about 160 ms.
        for (int i = 0; i < 4; i++)
        {
            try
            {
                if (Clipboard.ContainsText())
                {
                    text = Clipboard.GetText();
                    return true;
                }
                // An empty or non-text clipboard is an answer rather than an error, so the method
                // returns without retrying.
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
        // Accepts exactly four characters from '0' to '9'. "0042" passes, while "42" and "12a4"
        // fail.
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
        // The 1-pixel padding lets the Line-coloured panel show around the inner control as a
        // border.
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
        // PaintCenteredButton paints the whole button again, on top of the standard drawing.
        button.Paint += PaintCenteredButton;
    }

    static void PaintCenteredButton(object sender, PaintEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }
        // Hover and press are worked out from the cursor position and the mouse buttons at paint
        // time.
        bool hot = button.ClientRectangle.Contains(button.PointToClient(Cursor.Position));
        bool down = button.Enabled && hot && MouseButtons == MouseButtons.Left;
        // A disabled button takes priority, then a pressed one, then hover, then the normal back
        // colour.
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
        // Draws the caption on a single centred line, with an ellipsis when it is too long and
        // without & mnemonics.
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
            // Cloned so that the returned icon does not depend on the stream disposed at the end
            // of this method.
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
        // Copied into a new Bitmap, because an image loaded with Image.FromStream needs its stream
        // to stay open.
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
        // Fits the image into the box at 81% of the fitting size, keeping its aspect ratio,
        // left-aligned and centred vertically. For example, a 200×100 image in a 220×56 box gives
        // min(1.1, 0.56) × 0.81 ≈ 0.454, so it is drawn at 90.7×45.4 with y ≈ 5.3.
        float scale = Math.Min(box.Width / (float)image.Width, box.Height / (float)image.Height) * 0.81f;
        float width = image.Width * scale;
        float height = image.Height * scale;
        graphics.DrawImage(image, new RectangleF(0, (box.Height - height) / 2, width, height));
    }

    async void OnAcceptConsentClicked(object sender, EventArgs e)
    {
        await ConsentAsync(true);
    }

    async void OnDeclineConsentClicked(object sender, EventArgs e)
    {
        await ConsentAsync(false);
    }

    void OnLayoutHeaderLink(object sender, EventArgs e)
    {
        LayoutHeaderLink();
    }

    void OnClearChatClicked(object sender, EventArgs e)
    {
        ChatLog.Clear(_chat);
    }

    async void OnSendChatClicked(object sender, EventArgs e)
    {
        await SendChatAsync();
    }

    void OnSaveChatClicked(object sender, EventArgs e)
    {
        ChatLog.Save(this, _chat);
    }

    async void OnChatKeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter)
        {
            return;
        }
        // Suppressing the key keeps the Enter press from reaching the text box.
        e.SuppressKeyPress = true;
        await SendChatAsync();
    }

    async void OnUpdateClicked(object sender, EventArgs e)
    {
        // The update button passes itself as the sender, so the same button gets the progress
        // captions.
        await CheckUpdateAsync((Button)sender);
    }

    async void OnAllowClicked(object sender, EventArgs e)
    {
        await ConsentAsync(true);
    }

    async void OnSendFileClicked(object sender, EventArgs e)
    {
        await ChooseUploadAsync();
    }

    async void OnLocalSpeedClicked(object sender, EventArgs e)
    {
        await LocalSpeedAsync();
    }

    void OnSpeedCaptionRequested(object sender, EventArgs e)
    {
        ApplySpeedCaption();
    }

    void OnStayCountdownClicked(object sender, EventArgs e)
    {
        // The prompt offers to remove service mode when it is installed, and to install it
        // otherwise.
        bool remove = SelfHost.Installed();
        SelfHost.Prompt(remove);
        // Polls every 1.2 s, at most 20 times (24 s). Each tick refreshes the caption, and polling
        // stops early once the installed state has changed.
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

    void OnDurationTick(object sender, EventArgs e)
    {
        TickDuration();
    }

    void OnWatchClipboardClicked(object sender, EventArgs e)
    {
        WatchClipboard();
    }

    void OnRememberOutside(object sender, EventArgs e)
    {
        RememberOutside();
    }

    async void OnStartClientClicked(object sender, EventArgs e)
    {
        await StartClientAsync();
    }

    void OnShowAtStartup(object sender, EventArgs e)
    {
        ShowAtStartup();
    }

    void OnResizeHideToTray(object sender, EventArgs e)
    {
        // Minimizing after the window has been shown hides it to the tray instead.
        if (_shown && WindowState == FormWindowState.Minimized)
        {
            HideToTray();
        }
    }

    void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Only a close by the user without prior permission is intercepted. Windows shutdown,
        // other close reasons and closes after _allowExit all go through.
        if (!_allowExit && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            _closeAsk.Visible = true;
            // Focus goes back to the outside window while the prompt waits for an answer.
            RestoreOutside();
            return;
        }
        // A relaunch clears the pause, a deliberate quit pauses until the next logon, and any
        // other close leaves the pause as it is.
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
        // Hidden before disposal so that the tray icon does not linger.
        _tray.Visible = false;
        _tray.Dispose();
        InputBroker.Stop();
        // Cancelling the lifetime token ends the connect loop, including a pending receive or
        // retry wait.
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
