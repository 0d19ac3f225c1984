/*
 * Handles incoming requests by doing the local work and sending the result back as one typed JSON
 * message over the form's WebSocket. Each handler copies `_socket` once and does nothing, not even
 * a reply, unless that socket is open at entry. Slow reads run through `Task.Run`, and failures
 * become fixed fallback text. Long text is cut to a size limit before sending. Every send passes
 * `_send` and `CancellationToken.None`, and send errors are swallowed, so a dropped connection
 * never throws from a handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Drarivio.Yardim.Shared;

namespace Drarivio.Yardim.Customer;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Dispatches on the string `action` and always answers with one `dnsInfo` message holding
    /// `mark`, `action`, `ok`, `error`, `output` and the current adapter list.
    /// </summary>
    private async Task HandleDnsAsync(JsonElement payload)
    {
        // Sending to this local copy keeps the reply on the socket that was open at entry, even if
        // `_socket` is reassigned during the awaits.
        var socket = _socket;
        if (socket is not null && socket.State == WebSocketState.Open)
        {
            // `mark` is echoed back unchanged so the requester can pair the reply with its
            // request. A missing value, a non-number or a value outside the `int` range gives 0.
            var mark = payload.TryGetProperty("mark", out var m) && m.ValueKind == JsonValueKind.Number && m.TryGetInt32(out var n) ? n : 0;
            var op = payload.TryGetProperty("action", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString() ?? "" : "";
            var error = "";
            var output = "";
            var ok = false;
            var cards = new List<DnsCard>();
            try
            {
                if (op == "list")
                {
                    cards = DnsLocal.List();
                    ok = true;
                }
                else if (op == "set")
                {
                    // `GetString` throws when a property is present but is not a JSON string or
                    // null. The outer catch turns that into the generic failure text.
                    var name = payload.TryGetProperty("name", out var na) ? na.GetString() ?? "" : "";
                    // Only a JSON `true` selects automatic mode. A missing value, `false` or the
                    // string "true" all mean manual servers.
                    var automatic = payload.TryGetProperty("automatic", out var au) && au.ValueKind == JsonValueKind.True;
                    var primary = payload.TryGetProperty("primary", out var pr) ? pr.GetString() ?? "" : "";
                    var secondary = payload.TryGetProperty("secondary", out var sc) ? sc.GetString() ?? "" : "";
                    // Checks run in order and stop at the first failure, so the error names only
                    // one field. The secondary server may be empty, but the primary may not unless
                    // automatic is set.
                    if (!DnsLocal.SafeName(name))
                        error = "Bağdaştırıcı adı geçersiz.";
                    else if (!automatic && !DnsLocal.IsAddress(primary))
                        error = "Birincil DNS bir adres olmalı.";
                    else if (!automatic && secondary.Length > 0 && !DnsLocal.IsAddress(secondary))
                        error = "İkincil DNS bir adres olmalı ya da boş kalmalı.";
                    else
                        error = await Task.Run(() => DnsLocal.Write(name, automatic, primary, secondary)) ?? "";
                    // `Write` reports success as null or empty, which maps to "". Any other
                    // returned text becomes the error and `ok` becomes false.
                    ok = error.Length == 0;
                    // The list is read again after every set attempt, including a rejected one, so
                    // the reply shows the adapters' actual state.
                    cards = DnsLocal.List();
                }
                else if (op == "resolve")
                {
                    var host = DnsLocal.HostOf(payload.TryGetProperty("host", out var h) ? h.GetString() ?? "" : "");
                    // The text "Sistem" selects the system resolver. A missing `server` defaults
                    // to it, and any other value must be an address.
                    var server = payload.TryGetProperty("server", out var s) ? s.GetString() ?? "Sistem" : "Sistem";
                    if (!DnsLocal.SafeHost(host))
                        output = "Çözümlenecek adres geçersiz.";
                    else if (server != "Sistem" && !DnsLocal.IsAddress(server))
                        output = "DNS sunucusu bir adres olmalı.";
                    else
                    {
                        // The system lookup is blocking and runs on the thread pool. The lookup
                        // against a specific server is already asynchronous and is awaited
                        // directly.
                        output = server == "Sistem" ? await Task.Run(() => DnsLocal.ResolveSystem(host)) : await DnsLocal.ResolveServerAsync(host, server);
                        if (output.Length > 4000) output = output.Substring(0, 4000);
                        ok = true;
                    }
                }
                else if (op == "flushdns")
                {
                    var cache = await Task.Run(DnsLocal.FlushDns);
                    ok = cache.Ok;
                    output = cache.Text;
                }
                else if (op == "flusharp")
                {
                    // This inner catch keeps ARP failures out of `error`. The reply carries `ok`
                    // false, an empty `error`, and the explanation in `output`.
                    try
                    {
                        var cache = await Task.Run(DnsLocal.FlushArp);
                        ok = cache.Ok;
                        output = cache.Text;
                    }
                    catch (Exception ex)
                    {
                        var message = ex.Message ?? "";
                        // A message containing "cancel" or "iptal" in any case gets the cancelled
                        // text. Every other failure gets the generic text.
                        output = message.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) >= 0 || message.IndexOf("iptal", StringComparison.OrdinalIgnoreCase) >= 0
                            ? "ARP temizleme iptal edildi."
                            : "ARP önbelleği temizlenemedi.";
                    }
                }
                else error = "Bilinmeyen DNS isteği.";
                // Caps `output` for every action. For example, a 5000-character result is sent as
                // its first 4000 characters.
                if (output.Length > 4000) output = output.Substring(0, 4000);
            }
            catch (Exception ex)
            {
                var message = ex.Message ?? "";
                error = message.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) >= 0 || message.IndexOf("iptal", StringComparison.OrdinalIgnoreCase) >= 0
                    ? "DNS değişikliği iptal edildi."
                    : "DNS işlemi yapılamadı.";
                // The list is reloaded so the reply still shows the adapters. If this also fails,
                // `cards` keeps its earlier value, which may be empty.
                try { cards = DnsLocal.List(); } catch { }
            }
            // The cards are projected to lowercase-named fields for the JSON reply.
            var items = cards.Select(item => new { name = item.Name, label = item.Label, servers = item.Servers }).ToArray();
            try
            {
                await Wire.SendTextAsync(socket, Wire.Text("dnsInfo", new { mark, action = op, ok, error, output, items }), _send, CancellationToken.None);
            }
            catch { }
        }
    }
    /// <summary>
    /// Relays an elevation result computed by the caller. No local work is done here.
    /// </summary>
    private async Task HandleElevateAsync(bool ok, string error)
    {
        var socket = _socket;
        if (socket is not null && socket.State == WebSocketState.Open)
        {
            try { await Wire.SendTextAsync(socket, Wire.Text("elevateInfo", new { ok, error }), _send, CancellationToken.None); }
            catch { }
        }
    }
    /// <summary>
    /// Relays an open-URL result computed by the caller.
    /// </summary>
    private async Task HandleOpenUrlAsync(bool ok, string error)
    {
        var socket = _socket;
        if (socket is not null && socket.State == WebSocketState.Open)
        {
            try { await Wire.SendTextAsync(socket, Wire.Text("openUrlInfo", new { ok, error }), _send, CancellationToken.None); }
            catch { }
        }
    }
    private async Task HandleOutlookInfoAsync()
    {
        var socket = _socket;
        if (socket is not null && socket.State == WebSocketState.Open)
        {
            string info;
            try { info = await Task.Run(OutlookProbe.Read); }
            catch { info = "Outlook bilgisi okunamadı."; }
            // Outlook details may be long, so they get a larger 12000-character cap than the other
            // replies.
            if (info.Length > 12000) info = info.Substring(0, 12000);
            try { await Wire.SendTextAsync(socket, Wire.Text("outlookInfo", new { info }), _send, CancellationToken.None); }
            catch { }
        }
    }
    private async Task HandlePublicIpInfoAsync()
    {
        var socket = _socket;
        if (socket is not null && socket.State == WebSocketState.Open)
        {
            string info;
            try { info = await PublicIp.ReadAsync(); }
            catch { info = "Dış IP okunamadı."; }
            if (info.Length > 64 || (info != "Dış IP okunamadı." && !info.StartsWith("Dış IP: ", StringComparison.Ordinal)))
                info = "Dış IP okunamadı.";
            try { await Wire.SendTextAsync(socket, Wire.Text("publicIpInfo", new { info }), _send, CancellationToken.None); }
            catch { }
        }
    }
    private async Task HandleSpeedAsync()
    {
        var socket = _socket;
        if (socket is not null && socket.State == WebSocketState.Open)
        {
            // `_speedBusy` is read before the run starts. The button is updated only when no
            // measurement was already in progress at entry.
            var background = _speedBusy;
            var reading = await RunSpeedAsync();
            if (!background)
                ShowSpeedOnButton(reading);
            try { await Wire.SendTextAsync(socket, Wire.Text("speedInfo", new { info = reading.Text, measure = reading.Measure }), _send, CancellationToken.None); }
            catch { }
        }
    }

    private async Task HandleSystemInfoAsync()
    {
        var socket = _socket;
        if (socket is not null && socket.State == WebSocketState.Open)
        {
            string info;
            try { info = await Task.Run(SystemInfo.Read); }
            catch { info = "Sistem bilgisi okunamadı."; }
            if (info.Length > 4000) info = info.Substring(0, 4000);
            try { await Wire.SendTextAsync(socket, Wire.Text("systemInfo", new { info }), _send, CancellationToken.None); }
            catch { }
        }
    }

    private async Task HandleTasksAsync()
    {
        var socket = _socket;
        if (socket is not null && socket.State == WebSocketState.Open)
        {
            object[] tasks;
            // A failed listing sends an empty array, so the requester still gets a `tasksInfo`
            // reply.
            try { tasks = await Task.Run(Tasks.List); }
            catch { tasks = Array.Empty<object>(); }
            try { await Wire.SendTextAsync(socket, Wire.Text("tasksInfo", new { tasks }), _send, CancellationToken.None); }
            catch { }
        }
    }
}
