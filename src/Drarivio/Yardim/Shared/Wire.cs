using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Drarivio.Yardim.Shared
{
    /// <summary>
    /// Müşteri ile sunucu arasındaki iletiler: her ileti bir metin çerçevesinde
    /// {"type":…,"data":…} biçiminde JSON'dur.
    /// </summary>
    internal static class Wire
    {
        public static string Text(string type, object data)
        {
            return JsonSerializer.Serialize(new { type, data });
        }

        /// <summary>Aynı sokete aynı anda tek ileti yazılsın diye gönderim kapıdan geçer.</summary>
        public static async Task SendTextAsync(WebSocket socket, string text, SemaphoreSlim gate, CancellationToken ct)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            await gate.WaitAsync(ct);
            try
            {
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>Parçaları tek iletide birleştirir; karşı taraf kapattığında null döner.</summary>
        public static async Task<string?> ReceiveTextAsync(WebSocket socket, CancellationToken ct)
        {
            var buffer = new byte[16 * 1024];
            using var message = new MemoryStream();
            while (true)
            {
                var part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                if (part.MessageType == WebSocketMessageType.Close)
                    return null;
                message.Write(buffer, 0, part.Count);
                if (part.EndOfMessage)
                    return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            }
        }
    }
}
