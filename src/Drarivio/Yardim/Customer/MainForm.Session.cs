using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Drarivio.Yardim.Shared;
using Drarivio.Yardim.Ui;

namespace Drarivio.Yardim.Customer;

internal sealed partial class MainForm : Form
{
    async Task WatchServiceAsync()
    {
        string last = "";
        while (!IsDisposed)
        {
            try
            {
                await Task.Delay(5000);
            }
            catch (TaskCanceledException)
            {
                break;
            }

            if (IsDisposed)
                break;
            // The field is read once so the check and the send use the same socket even if it is
            // replaced meanwhile.
            var socket = _socket;
            if (socket == null || socket.State != WebSocketState.Open)
            {
                // Clearing last while disconnected makes the current state go out again as soon as
                // a socket is open.
                last = "";
                continue;
            }

            // Only a change from the last reported state is sent; the first check after connecting
            // always sends, because last starts empty.
            var state = SelfHost.State();
            if (state == last)
                continue;
            last = state;
            try
            {
                await Wire.SendTextAsync(
                    socket,
                    Wire.Text("service", new { state }),
                    _send,
                    CancellationToken.None
                );
            }
            catch
            {
                // A failed send clears last so the same state is tried again on the next 5-second
                // tick.
                last = "";
            }
        }
    }


    async Task ChooseUploadAsync()
    {
        if (_fileBusy || _phase != "active")
            return;
        var socket = _socket;
        if (socket == null || socket.State != WebSocketState.Open)
            return;
        using var open = new OpenFileDialog
        {
            Title = "Dosya gönder",
            CheckFileExists = true,
        };
        if (open.ShowDialog(this) != DialogResult.OK)
        {
            ComeForward();
            return;
        }

        ComeForward();
        var info = new FileInfo(open.FileName);
        // 20L * 1024 * 1024 is 20,971,520 bytes; a file exactly that size is still accepted.
        if (info.Length > 20L * 1024 * 1024)
        {
            SetStatus("Dosya 20 MB sınırını aşıyor.", false);
            return;
        }
        var name = FilePipe.SafeName(info.Name);
        // A null from SafeName rejects the file before anything is sent.
        if (name == null)
        {
            SetStatus("Dosya adı geçersiz.", false);
            return;
        }

        var id = Guid.NewGuid().ToString("N");
        _fileBusy = true;
        _file.Enabled = false;
        try
        {
            if (info.Length > 0)
                ShowTransfer(true, name, 0);
            await Wire.SendTextAsync(
                socket,
                Wire.Text("fileStart", new
                {
                    id,
                    name,
                    size = info.Length,
                    from = "customer",
                }),
                _send,
                CancellationToken.None
            );
            // An empty file sends only fileStart, with no chunks and no progress bar.
            if (info.Length > 0)
            {
                using var stream = File.OpenRead(info.FullName);
                foreach (var item in FilePipe.Chunks(stream))
                {
                    // The phase and socket are checked before every chunk, so a session that ends
                    // mid-file stops the upload with a failure status.
                    if (_phase != "active" || socket.State != WebSocketState.Open)
                    {
                        FinishTransfer("Dosya gönderilemedi.", false);
                        return;
                    }
                    await Wire.SendTextAsync(
                        socket,
                        Wire.Text("fileChunk", new
                        {
                            id,
                            seq = item.seq,
                            data = item.data,
                        }),
                        _send,
                        CancellationToken.None
                    );
                    // Progress stops at 99 here; FinishTransfer is left to report completion after
                    // the final chunk.
                    var percent = FilePipe.Percent(stream.Position, info.Length);
                    if (percent < 100)
                        ShowTransfer(true, name, percent);
                }
            }
            FinishTransfer("Dosya gönderildi: " + name, true);
            MessageBox.Show(
                this,
                name + " gönderildi.",
                "Dosya gönderildi",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            Downloads.Reveal(info.FullName);
            KeepForward();
        }
        catch (Exception)
        {
            FinishTransfer("Dosya gönderilemedi.", false);
        }
        finally
        {
            // The finally block always resets the busy flag, and the button is re-enabled only
            // while the phase is still active.
            _fileBusy = false;
            if (!IsDisposed)
                _file.Enabled = _phase == "active";
        }
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
    struct FLASHWINFO
    {
        public uint cbSize;
        public IntPtr hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    async Task SendChatAsync()
    {
        var text = _box.Text.Trim();
        if (text.Length == 0)
            return;
        var socket = _socket;
        if (socket == null || socket.State != WebSocketState.Open)
            return;
        var phase = _phase;
        // Chat is allowed while waiting for a technician as well as during an active session.
        if (phase != "active" && phase != "waiting")
        {
            SetStatus("Sohbet için sunucu bağlantısı gerekir.", false);
            return;
        }
        // The box is cleared and the line shown locally before the send, so a failed send still
        // leaves it in the chat.
        _box.Clear();
        AddChat("Siz", text);
        await Wire.SendTextAsync(
            socket,
            Wire.Text("chat", new { text }),
            _send,
            CancellationToken.None
        );
    }

    async Task OnLoadedAsync()
    {
        // The _booted flag stops a second load event from starting the watcher and the connect
        // loop twice.
        if (_booted)
            return;
        _booted = true;
        // The service watcher is started without being awaited and keeps running beside the update
        // check and the connect loop.
        WatchServiceAsync();
        if (SelfHost.ConsumeBringForward())
            BringForward();
        _updateBusy = true;
        if (!_update.IsDisposed)
        {
            _update.Enabled = false;
            _update.Text = "Kontrol…";
        }
        SetStatus("Güncelleme kontrol ediliyor…", true);
        var result = await SelfUpdate.ApplyAsync(this, text => SetStatus(text, true), () => _allowExit = true);
        // When an update has started, exit is allowed and the method returns without connecting.
        if (result == SelfUpdate.Result.Started)
        {
            _allowExit = true;
            return;
        }
        if (!_update.IsDisposed)
        {
            _update.Text = result == SelfUpdate.Result.Failed ? "Tekrar dene" : "Güncelleme";
            _update.Enabled = true;
        }
        _updateBusy = false;
        // Any result other than Started still goes on to connect, and only Current is shown as a
        // normal status.
        SetStatus(
            result == SelfUpdate.Result.Current
                ? "Sunucuya bağlanılıyor..."
                : "Güncelleme bakılamadı, bağlanılıyor.",
            result == SelfUpdate.Result.Current
        );
        await ConnectLoopAsync();
    }

}
