/*
 * Explains why a server address cannot be reached by checking three steps in order: the text must
 * parse as an absolute URI, its host must resolve through DNS, and a TCP connection to its port
 * must succeed on at least one resolved address. ExplainAsync returns null when some address
 * connects; otherwise it returns a Turkish message for the first step that failed. CanConnectAsync
 * makes one time-limited attempt per address.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Drarivio.Yardim.Customer
{
    /// <summary>
    /// Sunucuya ulaşılamadığında nedenini açıklar: adres geçersiz mi, ad
    /// çözülemiyor mu, yoksa porta bağlanılamıyor mu.
    /// </summary>
    internal static class ServerProbe
    {
        public static async Task<string?> ExplainAsync(string server, CancellationToken ct)
        {
            if (!Uri.TryCreate(server, UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.Host))
                return "Sunucu adresi geçersiz.";

            IPAddress[] addresses;
            try
            {
                addresses = await Dns.GetHostAddressesAsync(uri.Host);
            }
            catch (Exception)
            {
                return "Ad çözülemedi: " + uri.Host;
            }
            if (addresses == null || addresses.Length == 0) return "Ad çözülemedi: " + uri.Host;

            int port = uri.Port > 0 ? uri.Port : 80;
            // Addresses are tried one after another, so three silent addresses can take up to
            // about 15 seconds.
            foreach (var address in addresses)
            {
                ct.ThrowIfCancellationRequested();
                if (await CanConnectAsync(address, port, ct)) return null;
            }
            return port + " portuna ulaşılamıyor. Çıkış engeli olabilir.";
        }

        private static async Task<bool> CanConnectAsync(IPAddress address, int port, CancellationToken ct)
        {
            // Her adres ayrı denetlenir; bağlantı en çok 5 saniye beklenir.
            using var client = new TcpClient();
            try
            {
                var connect = client.ConnectAsync(address, port);
                // If ct is cancelled, the delay finishes first and the attempt simply counts as
                // failed. The loop's cancellation check then throws before the next address.
                var completed = await Task.WhenAny(connect, Task.Delay(5000, ct));
                if (!ReferenceEquals(completed, connect)) return false;
                // Awaiting again surfaces any connect error, which the general catch turns into
                // false.
                await connect;
                return client.Connected;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
