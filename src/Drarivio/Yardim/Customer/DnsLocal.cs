/*
 * Lists network adapters with their IPv4 DNS servers, checks names and addresses typed by the
 * user, and changes adapter DNS settings or clears the DNS and ARP caches by running ipconfig and
 * netsh through cmd.exe. Commands first run unelevated; when the output text suggests a permission
 * block, the same command is started again with the runas verb, and that run's output cannot be
 * read. Lookups go either through the system resolver or through a hand-built DNS query sent over
 * UDP port 53 to a chosen server, whose reply is parsed for A, AAAA and MX records.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Drarivio.Yardim.Customer
{
    /// <summary>
    /// Ağ Araçları sayfasının yerel yardımcıları.
    /// </summary>
    static class DnsLocal
    {
        /// <summary>
        /// Builds one card per adapter that passes the filters below, then sorts the cards so
        /// connected physical adapters come first.
        /// </summary>
        public static List<DnsCard> List()
        {
            List<DnsCard> cards = new List<DnsCard>();
            foreach (NetworkInterface device in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (device.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                bool wired = IsWired(device.NetworkInterfaceType);
                bool wireless = device.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
                bool up = device.OperationalStatus == OperationalStatus.Up;
                bool virtualInterface = IsVirtual(device.Name) || IsVirtual(device.Description);
                // An adapter counts as virtual when its name or description contains an IsVirtual
                // keyword. A virtual adapter is kept only while up, and a physical adapter that is
                // neither wired nor wireless is also kept only while up.
                if (virtualInterface && !up)
                    continue;
                if (!virtualInterface && !wired && !wireless && !up)
                    continue;
                DnsCard card = new DnsCard();
                card.Name = device.Name;
                // Lower rank sorts first: wired and up gives 0, wireless and up 1, wired but down
                // 2, wireless but down 3, and anything virtual or of another type 4.
                card.Rank = virtualInterface ? 4 : (wired && up ? 0 : (wireless && up ? 1 : (wired ? 2 : (wireless ? 3 : 4))));
                string state = virtualInterface ? "sanal" : (up ? "bağlı" : (wired ? "kablo yok" : "kapalı"));
                card.Label = device.Name + " — " + state;
                // Only IPv4 DNS servers are copied, so an adapter that has only IPv6 servers ends
                // up with an empty Servers list.
                foreach (IPAddress address in device.GetIPProperties().DnsAddresses)
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                        card.Servers.Add(address.ToString());
                }
                cards.Add(card);
            }
            // Sorts by rank and breaks ties by name, ignoring case under the current culture.
            cards.Sort(delegate (DnsCard a, DnsCard b)
            {
                return a.Rank != b.Rank ? a.Rank.CompareTo(b.Rank) : string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            });
            return cards;
        }

        /// <summary>
        /// Accepts 1 to 64 characters and rejects any character below code 32 as well as each
        /// punctuation mark listed below.
        /// </summary>
        public static bool SafeName(string name)
        {
            if (name.Length == 0 || name.Length > 64)
                return false;
            foreach (char c in name)
                if (c < 32 || c == '"' || c == '&' || c == '|' || c == ';' || c == '`' || c == '$' || c == '\'' || c == '\\')
                    return false;
            return true;
        }

        /// <summary>
        /// Accepts 1 to 253 characters, using only ASCII letters, digits, dots and hyphens.
        /// </summary>
        public static bool SafeHost(string name)
        {
            if (name.Length == 0 || name.Length > 253)
                return false;
            foreach (char c in name)
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '.' || c == '-'))
                    return false;
            return true;
        }

        /// <summary>Adres çubuğuna girilebilen biçimlerden ham adı çıkarır.</summary>
        public static string HostOf(string text)
        {
            string value = (text ?? "").Trim();
            if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                value = value.Substring(7);
            else if (value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                value = value.Substring(8);
            int slash = value.IndexOf('/');
            if (slash >= 0)
                value = value.Substring(0, slash);
            int colon = value.LastIndexOf(':');
            // The port is cut at the last colon, but only when no ']' appears, so a bracketed IPv6
            // form such as "[::1]:80" is returned unchanged. A colon at index 0 is also left in
            // place.
            if (colon > 0 && value.IndexOf(']') < 0)
                value = value.Substring(0, colon);
            // Trailing dots are dropped, so "example.com." becomes "example.com".
            return value.Trim().TrimEnd('.');
        }

        /// <summary>
        /// Only the four Ethernet interface types count as wired. Wireless and all other types
        /// return false.
        /// </summary>
        static bool IsWired(NetworkInterfaceType type)
        {
            switch (type)
            {
                case NetworkInterfaceType.Ethernet:
                case NetworkInterfaceType.GigabitEthernet:
                case NetworkInterfaceType.FastEthernetT:
                case NetworkInterfaceType.FastEthernetFx:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Case-insensitive substring match, so any name that contains one of these words, such as
        /// "vpn", is treated as virtual.
        /// </summary>
        static bool IsVirtual(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;
            string value = text.ToLowerInvariant();
            return value.Contains("tailscale") || value.Contains("wintun") || value.Contains("vpn")
                || value.Contains("virtual") || value.Contains("vmware") || value.Contains("hyper-v")
                || value.Contains("vethernet") || value.Contains("bluetooth")
                || value.Contains("loopback") || value.Contains("wsl");
        }

        // ---------- DNS'i arayüze yazma ----------

        /// <summary>Hata metnini döndürür, sorun yoksa null. Yetki engeli
        /// çıkarsa yükseltilmiş yeniden dener.</summary>
        public static string Write(string name, bool automatic, string primary, string secondary)
        {
            // Addresses are checked only for a static setting. An empty secondary is allowed and
            // means only the primary is set.
            if (!automatic && (!IsAddress(primary) || (secondary.Length > 0 && !IsAddress(secondary))))
                return "Geçersiz DNS adresi.";
            // Double quotes are removed because the adapter name is placed inside quotes in the
            // command line.
            string adapter = name.Replace("\"", "");
            // The static form replaces the server list with the primary, then cmd's "&" runs a
            // second netsh that adds the secondary at index 2.
            string command = automatic
                ? "netsh interface ipv4 set dnsservers name=\"" + adapter + "\" source=dhcp"
                : "netsh interface ipv4 set dnsservers name=\"" + adapter + "\" source=static address=" + primary + " validate=no"
                  + (secondary.Length == 0 ? "" : " & netsh interface ipv4 add dnsservers name=\"" + adapter + "\" address=" + secondary + " index=2 validate=no");
            // The plain run returns null on exit code 0. Otherwise its text is returned as the
            // error, unless that text looks like a permission block.
            string plain = Run(command, false);
            if (plain == null)
                return null;
            if (!NeedsElevation(plain))
                return plain;
            // The elevated run cannot redirect output, so its result is not checked and success is
            // reported.
            Run(command, true);
            return null;
        }

        public static bool IsAddress(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;
            // The digit-and-dot check and the four parts come first because IPAddress.TryParse
            // also accepts forms such as "1" or hex parts, which would reach netsh as written.
            foreach (char c in text)
                if (!((c >= '0' && c <= '9') || c == '.'))
                    return false;
            if (text.Split('.').Length != 4)
                return false;
            IPAddress address;
            return IPAddress.TryParse(text, out address) && address.AddressFamily == AddressFamily.InterNetwork;
        }

        /// <summary>
        /// The exit code decides success. The command's own text is shown when there is any, and a
        /// fixed message is used otherwise.
        /// </summary>
        public static CacheResult FlushDns()
        {
            (int code, string text) = Capture("ipconfig /flushdns");
            if (code != 0)
                return new CacheResult(false, text.Length == 0 ? "DNS önbelleği temizlenemedi." : text);
            return new CacheResult(true, text.Length == 0 ? "DNS önbelleği temizlendi." : text);
        }

        public static CacheResult FlushArp()
        {
            (int code, string text) = Capture("netsh interface ip delete arpcache");
            if (code == 0)
                return new CacheResult(true, text.Length == 0 ? "ARP önbelleği temizlendi." : text);
            // Only a failure whose text looks like a permission block is retried elevated. Any
            // other failure is returned as it is.
            if (!NeedsElevation(text))
                return new CacheResult(false, text.Length == 0 ? "ARP önbelleği temizlenemedi." : text);
            // Run returns null after an elevated start, so this path reports success unless the
            // process could not be started.
            string error = Run("netsh interface ip delete arpcache", true);
            if (error != null)
                return new CacheResult(false, error.Length == 0 ? "ARP önbelleği temizlenemedi." : error);
            return new CacheResult(true, "ARP önbelleği temizlendi.");
        }

        /// <summary>
        /// Matches English "elevation" and "access" and the Turkish stem "yükselt" anywhere in the
        /// text, ignoring case.
        /// </summary>
        static bool NeedsElevation(string text)
        {
            return text.IndexOf("elevation", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("yükselt", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("access", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns the exit code together with stdout and stderr joined and trimmed. A failed start
        /// or a timeout is reported as code 1.
        /// </summary>
        static (int, string) Capture(string command)
        {
            ProcessStartInfo info = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c " + command,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = OemEncoding(),
                StandardErrorEncoding = OemEncoding()
            };
            using (Process run = Process.Start(info))
            {
                if (run == null)
                    return (1, "Komut başlatılamadı.");
                // Stdout is read to its end before stderr, so the error text always follows the
                // normal output.
                string output = run.StandardOutput.ReadToEnd() + run.StandardError.ReadToEnd();
                // If the process is still running after 12 seconds it is killed, and the output
                // gathered so far is returned with code 1.
                if (!run.WaitForExit(12000))
                {
                    try { run.Kill(); } catch { }
                    return (1, output.Trim());
                }
                return (run.ExitCode, output.Trim());
            }
        }

        /// <summary>
        /// The streams are decoded with the OEM code page of the current culture, which console
        /// tools use for output. If that code page is unavailable, Encoding.Default is used.
        /// </summary>
        static Encoding OemEncoding()
        {
            try
            {
                return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            }
            catch
            {
                return Encoding.Default;
            }
        }

        /// <summary>Komutu çalıştırır, istenirse yükseltilmiş başlatır;
        /// sorun yoksa null döndürür.</summary>
        static string Run(string command, bool elevate)
        {
            // Shared by Write and FlushArp. The unelevated form captures output, and the elevated
            // form can only wait.
            ProcessStartInfo info = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c " + command,
                UseShellExecute = elevate,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // The runas verb needs UseShellExecute set to true, which rules out redirection, so
            // both stream settings are made only in the plain case.
            if (elevate)
            {
                info.Verb = "runas";
            }
            else
            {
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
            }
            using (Process run = Process.Start(info))
            {
                if (run == null)
                    return "Komut başlatılamadı.";
                if (!elevate)
                {
                    string output = run.StandardOutput.ReadToEnd() + run.StandardError.ReadToEnd();
                    // After waiting up to 12 seconds, exit code 0 yields null and any other code
                    // yields the trimmed output.
                    run.WaitForExit(12000);
                    return run.ExitCode == 0 ? null : output.Trim();
                }
                // Waits up to 40 seconds for the elevated process and then reports success
                // whatever happened.
                run.WaitForExit(40000);
                return null;
            }
        }

        // ---------- kayıt çözümleme ----------

        public static string ResolveSystem(string name)
        {
            // Uses the system resolver. The header line names the host and "sistem", followed by
            // one A or AAAA line per address.
            StringBuilder output = new StringBuilder();
            output.AppendLine(name + "  —  sistem");
            IPAddress[] records = Dns.GetHostAddresses(name);
            if (records.Length == 0)
            {
                output.AppendLine("Kayıt yok.");
                return output.ToString().TrimEnd();
            }
            foreach (IPAddress record in records)
                output.AppendLine((record.AddressFamily == AddressFamily.InterNetworkV6 ? "AAAA" : "A") + "  " + record);
            return output.ToString().TrimEnd();
        }

        public static async Task<string> ResolveServerAsync(string name, string server)
        {
            StringBuilder rows = new StringBuilder();
            rows.AppendLine(name + "  —  " + server);
            // Record types 1, 28 and 15 (A, AAAA, MX) are queried one after another. A query that
            // yields an empty line adds no row.
            ushort[] types = new ushort[] { 1, 28, 15 };
            foreach (ushort type in types)
            {
                string line = await QueryAsync(name, server, type);
                if (line.Length > 0)
                    rows.AppendLine(line);
            }
            return rows.ToString().TrimEnd();
        }

        static async Task<string> QueryAsync(string name, string server, ushort type)
        {
            byte[] packet = BuildQuery(name, type);
            using (UdpClient client = new UdpClient())
            {
                // The real wait is the 4-second Task.Delay race below, which returns a timeout
                // line for this type instead of throwing.
                client.Client.ReceiveTimeout = 4000;
                client.Connect(server, 53);
                await client.SendAsync(packet, packet.Length);
                Task<UdpReceiveResult> receive = client.ReceiveAsync();
                if (await Task.WhenAny(receive, Task.Delay(4000)) != receive)
                    return TypeName(type) + "  zaman aşımı";
                UdpReceiveResult reply = await receive;
                return ReadAnswers(reply.Buffer, type);
            }
        }

        /// <summary>
        /// Builds a standard DNS query: a 12-byte header with a question count of 1, the name as
        /// length-prefixed labels ending in a zero byte, then the type and class.
        /// </summary>
        static byte[] BuildQuery(string name, ushort type)
        {
            List<byte> bytes = new List<byte>
            {
                0x4B, 0x31, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0
            };
            // Each dot-separated label is written as one length byte followed by its ASCII bytes.
            // For example "a.bc" becomes 1 'a' 2 'b' 'c' 0.
            foreach (string label in name.Split('.'))
            {
                byte[] text = Encoding.ASCII.GetBytes(label);
                bytes.Add((byte)text.Length);
                bytes.AddRange(text);
            }
            bytes.Add(0);
            // The type is written high byte first, followed by class 1 (IN).
            bytes.Add((byte)(type >> 8));
            bytes.Add((byte)type);
            bytes.Add(0);
            bytes.Add(1);
            return bytes.ToArray();
        }

        /// <summary>
        /// Returns one formatted line per answer record whose type matches the query. A reply
        /// shorter than a header gives an empty string.
        /// </summary>
        static string ReadAnswers(byte[] buf, ushort expected)
        {
            if (buf.Length < 12)
                return "";
            // The low four bits of the fourth byte are the response code: 3 means the name does
            // not exist, and any other non-zero value is shown as an error number.
            int code = buf[3] & 0x0F;
            if (code == 3)
                return TypeName(expected) + "  yok";
            if (code != 0)
                return TypeName(expected) + "  hata " + code;
            int answers = (buf[6] << 8) | buf[7];
            int offset = 12;
            // Question and answer counts are big-endian 16-bit values at bytes 4–5 and 6–7. Each
            // question is a name followed by 4 bytes of type and class, which are skipped.
            int questions = (buf[4] << 8) | buf[5];
            for (int i = 0; i < questions; i++)
            {
                SkipName(buf, ref offset);
                offset += 4;
            }
            StringBuilder rows = new StringBuilder();
            // The loop stops once fewer than 12 bytes remain, so a truncated reply ends parsing
            // instead of reading past the buffer.
            for (int i = 0; i < answers && offset + 12 <= buf.Length; i++)
            {
                SkipName(buf, ref offset);
                ushort type = (ushort)((buf[offset] << 8) | buf[offset + 1]);
                // After the name come the type, class, a 4-byte TTL and the data length at bytes
                // 8–9. That makes 10 bytes, which are then stepped over.
                int length = (buf[offset + 8] << 8) | buf[offset + 9];
                offset += 10;
                // Records whose data would run past the buffer end the loop. Records of other
                // types, such as CNAMEs, are skipped over by their length.
                if (offset + length > buf.Length)
                    break;
                if (type == expected)
                    rows.AppendLine(Format(buf, offset, type, length));
                offset += length;
            }
            return rows.ToString().TrimEnd();
        }

        /// <summary>
        /// Produces dotted IPv4 for 4-byte A data, IPAddress text for 16-byte AAAA data, and
        /// preference plus exchange name for MX. Any other shape gives just the type name.
        /// </summary>
        static string Format(byte[] buf, int offset, ushort type, int length)
        {
            if (type == 1 && length == 4)
                return "A  " + buf[offset] + "." + buf[offset + 1] + "." + buf[offset + 2] + "." + buf[offset + 3];
            if (type == 28 && length == 16)
            {
                byte[] address = new byte[16];
                Buffer.BlockCopy(buf, offset, address, 0, 16);
                return "AAAA  " + new IPAddress(address);
            }
            if (type == 15 && length >= 3)
            {
                int preference = (buf[offset] << 8) | buf[offset + 1];
                int position = offset + 2;
                return "MX  " + preference + "  " + ReadName(buf, ref position);
            }
            return TypeName(type);
        }

        static string TypeName(ushort type)
        {
            return type == 1 ? "A" : (type == 28 ? "AAAA" : (type == 15 ? "MX" : "TIP " + type));
        }

        /// <summary>
        /// Reads the name only for the offset it leaves behind, and discards the text.
        /// </summary>
        static void SkipName(byte[] buf, ref int offset)
        {
            ReadName(buf, ref offset);
        }

        /// <summary>
        /// Decodes a possibly compressed name and leaves offset just past the name where it first
        /// appeared. The loop stops after 64 steps, so a pointer loop cannot run forever.
        /// </summary>
        static string ReadName(byte[] buf, ref int offset)
        {
            List<string> labels = new List<string>();
            bool jumped = false;
            int safety = 0;
            int resume = offset;
            while (offset < buf.Length && safety++ < 64)
            {
                byte length = buf[offset];
                if (length == 0)
                {
                    offset += 1;
                    break;
                }
                // A length byte with the top two bits set is a 14-bit pointer. Only the first jump
                // records where reading must resume, which is 2 bytes after the pointer.
                if ((length & 0xC0) == 0xC0)
                {
                    if (offset + 1 >= buf.Length)
                        break;
                    int pointer = ((length & 0x3F) << 8) | buf[offset + 1];
                    if (!jumped)
                        resume = offset + 2;
                    offset = pointer;
                    jumped = true;
                    continue;
                }
                offset += 1;
                if (offset + length > buf.Length)
                    break;
                labels.Add(Encoding.ASCII.GetString(buf, offset, length));
                offset += length;
            }
            // After following any pointer, offset goes back to the saved resume position rather
            // than staying wherever the jump led.
            if (jumped)
                offset = resume;
            return string.Join(".", labels);
        }
    }
}
