// Stand-in for the support server and the technician's console, not part of the product: one
// customer at a time over a WebSocket on /destek, plus the HTTP addresses the client reads
// (update files, public address, speed download). Usable from tests as a library.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Drarivio.Yardim.Shared;

namespace Drarivio.Yardim.Server
{
    public sealed class StandInServer : IDisposable
    {
        private static readonly JsonSerializerOptions Readable = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        private readonly TcpListener listener;
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private readonly List<KeyValuePair<string, JsonElement>> inbox = new List<KeyValuePair<string, JsonElement>>();
        private readonly Dictionary<string, FilePipe.Receiver> files = new Dictionary<string, FilePipe.Receiver>();
        private WebSocket? customer;

        public StandInServer(int port, string folder)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            Folder = folder;
        }

        /// <summary>Where the customer's files are saved.</summary>
        public string Folder { get; }

        /// <summary>What /downloads/drarivio-destek.version answers.</summary>
        public string Version { get; set; } = "1.0.75";

        /// <summary>The file /downloads/drarivio-destek.exe serves; 404 while null.</summary>
        public string? Exe { get; set; }

        public Action<string> Log { get; set; } = _ => { };

        public void Start()
        {
            listener.Start();
            Task.Run(AcceptAsync);
        }

        public Task SendAsync(string type, object data)
        {
            return SendTextAsync(Wire.Text(type, data));
        }

        /// <summary>Sends type with data given as JSON text ({} when empty).</summary>
        public Task SendJsonAsync(string type, string json)
        {
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            return SendAsync(type, document.RootElement.Clone());
        }

        /// <summary>Sends a file as the technician.</summary>
        public async Task SendFileAsync(string path)
        {
            var id = Guid.NewGuid().ToString("N");
            using var stream = File.OpenRead(path);
            await SendAsync("fileStart", new { id, name = Path.GetFileName(path), size = stream.Length, from = "tech" });
            foreach (var (seq, data) in FilePipe.Chunks(stream))
                await SendAsync("fileChunk", new { id, seq, data });
        }

        /// <summary>Takes the oldest message of that type not taken yet, waiting for it up to timeout.</summary>
        public JsonElement Next(string type, int timeout = 20000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeout);
            lock (inbox)
            {
                while (true)
                {
                    int index = inbox.FindIndex(item => item.Key == type);
                    if (index >= 0)
                    {
                        var data = inbox[index].Value;
                        inbox.RemoveAt(index);
                        return data;
                    }
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        throw new TimeoutException("No " + type + " message came.");
                    Monitor.Wait(inbox, left);
                }
            }
        }

        /// <summary>Forgets the messages not taken yet.</summary>
        public void Forget()
        {
            lock (inbox)
                inbox.Clear();
        }

        public void Dispose()
        {
            listener.Stop();
            customer?.Abort();
        }

        private async Task SendTextAsync(string text)
        {
            var socket = customer ?? throw new InvalidOperationException("No customer is connected.");
            await Wire.SendTextAsync(socket, text, gate, CancellationToken.None);
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    var head = ReadHead(stream);
                    var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    var target = lines[0].Split(' ').Length > 1 ? lines[0].Split(' ')[1] : "/";
                    var query = target.IndexOf('?') >= 0 ? target.Substring(target.IndexOf('?') + 1) : "";
                    var path = target.IndexOf('?') >= 0 ? target.Substring(0, target.IndexOf('?')) : target;
                    var key = Header(lines, "Sec-WebSocket-Key");
                    if (path == "/destek" && key != null)
                        await TalkAsync(stream, key);
                    else
                        Answer(stream, path, query, ((IPEndPoint)client.Client.RemoteEndPoint).Address);
                }
                catch (Exception ex) when (ex is IOException || ex is WebSocketException || ex is ObjectDisposedException)
                {
                }
            }
        }

        private static string ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                int b = stream.ReadByte();
                if (b < 0 || head.Length > 16384) throw new IOException("Request ended early.");
                head.Append((char)b);
            }
            return head.ToString();
        }

        private static string? Header(string[] lines, string name)
        {
            foreach (var line in lines)
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && string.Equals(line.Substring(0, colon).Trim(), name, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(colon + 1).Trim();
            }
            return null;
        }

        private void Answer(Stream stream, string path, string query, IPAddress caller)
        {
            byte[]? body = null;
            if (path == "/downloads/drarivio-destek.version")
                body = Encoding.UTF8.GetBytes(Version);
            else if (path == "/downloads/drarivio-destek.exe" && Exe != null && File.Exists(Exe))
                body = File.ReadAllBytes(Exe);
            else if (path == "/ip")
                body = Encoding.ASCII.GetBytes((caller.IsIPv4MappedToIPv6 ? caller.MapToIPv4() : caller).ToString());
            else if (path == "/speed")
            {
                int size = 4000000;
                foreach (var pair in query.Split('&'))
                    if (pair.StartsWith("bytes=", StringComparison.Ordinal) && int.TryParse(pair.Substring(6), out var asked))
                        size = Math.Max(0, Math.Min(asked, 100000000));
                body = new byte[size];
            }
            var status = body == null ? "404 Not Found" : "200 OK";
            body ??= Encoding.ASCII.GetBytes("Not found");
            var header = "HTTP/1.1 " + status + "\r\nContent-Type: application/octet-stream\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
            var bytes = Encoding.ASCII.GetBytes(header);
            stream.Write(bytes, 0, bytes.Length);
            stream.Write(body, 0, body.Length);
            Log("GET " + path + (query.Length > 0 ? "?" + query : "") + " -> " + status);
        }

        private async Task TalkAsync(Stream stream, string key)
        {
            string accept;
            using (var sha = SHA1.Create())
                accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            var reply = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            await stream.WriteAsync(reply, 0, reply.Length);
            var socket = WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
            customer = socket;
            Log("Müşteri bağlandı.");
            string? text;
            while ((text = await Wire.ReceiveTextAsync(socket, CancellationToken.None)) != null)
                await HandleAsync(text);
            if (customer == socket)
                customer = null;
            Log("Müşteri ayrıldı.");
        }

        private async Task HandleAsync(string text)
        {
            using var document = JsonDocument.Parse(text);
            var type = document.RootElement.GetProperty("type").GetString() ?? "";
            var data = document.RootElement.TryGetProperty("data", out var d) ? d.Clone() : default;
            if (type == "fileChunk")
                Log("fileChunk id=" + data.GetProperty("id").GetString() + " seq=" + data.GetProperty("seq").GetInt32() + " (" + data.GetProperty("data").GetString()?.Length + " karakter)");
            else
                Log(type + " " + JsonSerializer.Serialize(data, Readable));

            if (type == "fileStart")
                Receive(data);
            else if (type == "fileChunk")
                ReceiveChunk(data);
            else if (type == "consent" && data.GetProperty("ok").GetBoolean())
                await SendAsync("session", new { state = "active", tech = "Teknisyen" });

            lock (inbox)
            {
                inbox.Add(new KeyValuePair<string, JsonElement>(type, data));
                Monitor.PulseAll(inbox);
            }
        }

        private void Receive(JsonElement data)
        {
            var id = data.GetProperty("id").GetString() ?? "";
            var name = FilePipe.SafeName(data.GetProperty("name").GetString());
            if (name == null)
            {
                Log("Dosya adı geçersiz, kaydedilmedi.");
                return;
            }
            var receiver = new FilePipe.Receiver(Folder, name, data.GetProperty("size").GetInt64());
            if (receiver.Complete)
                Log("Dosya kaydedildi: " + receiver.Path);
            else
                files[id] = receiver;
        }

        private void ReceiveChunk(JsonElement data)
        {
            var id = data.GetProperty("id").GetString() ?? "";
            if (!files.TryGetValue(id, out var receiver))
                return;
            if (!receiver.Add(data.GetProperty("seq").GetInt32(), data.GetProperty("data").GetString() ?? ""))
            {
                receiver.Dispose();
                files.Remove(id);
                Log("Dosya parçası sırasız geldi, dosya bırakıldı: " + receiver.Path);
            }
            else if (receiver.Complete)
            {
                files.Remove(id);
                Log("Dosya kaydedildi: " + receiver.Path);
            }
        }
    }
}
