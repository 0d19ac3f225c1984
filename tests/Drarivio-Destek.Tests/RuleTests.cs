/*
 * Tests the rules the form's jobs rest on, called directly without a form. These cover: file-name
 * cleaning and chunked file transfer, the checks on adapter names and hosts that reach a command
 * line, DNS answers parsed from a small local UDP server, and reading Windows and Outlook details
 * from the registry and disk. They also cover the service state kept by SelfHost. The registry and
 * file tests create their own keys and files and remove them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Drarivio.Yardim.Customer;
using Drarivio.Yardim.Shared;
using Microsoft.Win32;
using Xunit;

namespace Drarivio.Yardim.Tests
{
    /// <summary>The rules the jobs rest on, outside the form.</summary>
    public class RuleTests
    {
        [Fact]
        public void FilePipe_SafeNameDropsPathsAndWhatWindowsRefuses()
        {
            // Both backslash and slash count as separators, and only the last segment is kept.
            Assert.Equal("rapor.txt", FilePipe.SafeName("..\\gizli/klasör\\rapor.txt"));
            // The characters < > : " | ? * are dropped and the rest is joined.
            Assert.Equal("abcdefgh.txt", FilePipe.SafeName("a<b>c:d\"e|f?g*h.txt"));
            // Trailing dots and spaces are trimmed.
            Assert.Equal("fatura", FilePipe.SafeName("fatura. . "));
            // Reserved device names give null. So does lpt1 with an extension.
            Assert.Null(FilePipe.SafeName("CON"));
            Assert.Null(FilePipe.SafeName("lpt1.log"));
            // A name left empty by trimming or by a trailing separator, or given empty, also gives
            // null.
            Assert.Null(FilePipe.SafeName("..."));
            Assert.Null(FilePipe.SafeName("dosyalar/"));
            Assert.Null(FilePipe.SafeName(""));
        }

        [Fact]
        public void FilePipe_ChunksArriveWholeInOrderUnderAFreeName()
        {
            var folder = Path.Combine(Path.GetTempPath(), "pipe-" + Guid.NewGuid().ToString("N"));
            // 2 × ChunkSize + 100 bytes must split into two full chunks and one of 100 bytes,
            // numbered 0, 1 and 2.
            var bytes = new byte[FilePipe.ChunkSize * 2 + 100];
            new Random(3).NextBytes(bytes);
            var chunks = FilePipe.Chunks(new MemoryStream(bytes)).ToList();
            Assert.Equal(new[] { 0, 1, 2 }, chunks.Select(c => c.seq));

            using (var first = new FilePipe.Receiver(folder, "x.bin", bytes.Length))
            {
                // Chunk 1 before chunk 0 is refused. Chunks are accepted only in order.
                Assert.False(first.Add(1, chunks[1].data));
                foreach (var (seq, data) in chunks)
                {
                    Assert.False(first.Complete);
                    Assert.True(first.Add(seq, data));
                }
                Assert.True(first.Complete);
                // Percent reports 100 once Received reaches Size.
                Assert.Equal(100, FilePipe.Percent(first.Received, first.Size));
            }
            // The file is read after the receiver is disposed, and must match the source byte for
            // byte.
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(folder, "x.bin")));

            using var second = new FilePipe.Receiver(folder, "x.bin", 10);
            // x.bin already exists, so the next receiver takes the free name x (1).bin.
            Assert.Equal(Path.Combine(folder, "x (1).bin"), second.Path);
            // A first chunk of ChunkSize bytes is refused against a declared size of 10.
            Assert.False(second.Add(0, chunks[0].data));
        }

        [Fact]
        public void DnsLocal_NamesAndHostsThatReachTheCommandLine()
        {
            Assert.True(DnsLocal.SafeName("Ethernet 2"));
            // Quote and ampersand are refused, because the name is placed into a netsh command
            // line.
            Assert.False(DnsLocal.SafeName("Wi-Fi\" & del *"));
            // 65 characters is too long even when every one is allowed.
            Assert.False(DnsLocal.SafeName(new string('a', 65)));
            Assert.True(DnsLocal.SafeHost("posta.ornek.com.tr"));
            // Non-ASCII letters and spaces are refused in hosts.
            Assert.False(DnsLocal.SafeHost("örnek.com"));
            Assert.False(DnsLocal.SafeHost("a b"));
            // HostOf trims the input and drops the scheme, port, path, query and a trailing dot,
            // keeping the letter case.
            Assert.Equal("Ornek.com", DnsLocal.HostOf("  https://Ornek.com:8443/yol?x=1 "));
            Assert.Equal("ornek.com", DnsLocal.HostOf("http://ornek.com./"));
            Assert.Equal("ornek.com", DnsLocal.HostOf("ornek.com:53"));
        }

        [Fact]
        public void DnsLocal_ReadsTheServersAnswers()
        {
            using var responder = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 53));
            var thread = new Thread(() => Answer(responder)) { IsBackground = true };
            thread.Start();

            // The answer starts with "host — server" and then one line per record type in order A,
            // AAAA, MX. The MX name is expanded from its compression pointer to posta.ornek.test.
            Assert.Equal("ornek.test  —  127.0.0.2\nA  192.0.2.7\nAAAA  2001:db8::7\nMX  10  posta.ornek.test",
                DnsLocal.ResolveServerAsync("ornek.test", "127.0.0.2").Result.Replace("\r", ""));
            // The CNAME record is not listed, only the A record that follows it.
            Assert.Equal("takma.test  —  127.0.0.2\nA  192.0.2.8", DnsLocal.ResolveServerAsync("takma.test", "127.0.0.2").Result.Replace("\r", ""));
            // An NXDOMAIN reply gives the same "yok" text for every record type.
            Assert.EndsWith("A  yok\nAAAA  yok\nMX  yok", DnsLocal.ResolveServerAsync("yok.test", "127.0.0.2").Result.Replace("\r", ""));
            // No reply at all ends each of the three queries in its timeout text.
            Assert.EndsWith("A  zaman aşımı\nAAAA  zaman aşımı\nMX  zaman aşımı", DnsLocal.ResolveServerAsync("sessiz.test", "127.0.0.2").Result.Replace("\r", ""));
        }

        /// <summary>A small DNS server: ornek.test has A, AAAA and MX (with a compressed name),
        /// takma.test a CNAME before its A, yok.test does not exist, sessiz.test never answers.</summary>
        private static void Answer(UdpClient responder)
        {
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] query;
                try { query = responder.Receive(ref from); }
                catch (Exception) { return; }
                // The question name starts after the 12-byte DNS header as length-prefixed labels
                // ending in a zero byte.
                int end = 12;
                var labels = new List<string>();
                while (query[end] != 0)
                {
                    labels.Add(System.Text.Encoding.ASCII.GetString(query, end + 1, query[end]));
                    end += query[end] + 1;
                }
                var name = string.Join(".", labels);
                // The query type is the big-endian pair after the name's zero byte. 1 is A, 28
                // AAAA, 15 MX, as DNS defines them.
                int type = (query[end + 1] << 8) | query[end + 2];
                // From offset 12 through the 2-byte type and 2-byte class, end + 5 − 12 bytes, the
                // question is copied back into the reply unchanged.
                var question = query.Skip(12).Take(end + 5 - 12).ToArray();
                var answers = new List<byte[]>();
                // No reply is sent, so the resolver waits out its timeout.
                if (name == "sessiz.test")
                    continue;
                if (name == "ornek.test" && type == 1) answers.Add(Record(1, new byte[] { 192, 0, 2, 7 }));
                if (name == "ornek.test" && type == 28) answers.Add(Record(28, IPAddress.Parse("2001:db8::7").GetAddressBytes()));
                // MX data is preference 10 followed by the label "posta" and a pointer to offset
                // 12, the question's name.
                if (name == "ornek.test" && type == 15) answers.Add(Record(15, new byte[] { 0, 10, 5, (byte)'p', (byte)'o', (byte)'s', (byte)'t', (byte)'a', 0xC0, 12 }));
                if (name == "takma.test" && type == 1)
                {
                    answers.Add(Record(5, new byte[] { 5, (byte)'h', (byte)'e', (byte)'d', (byte)'e', (byte)'f', 0xC0, 12 }));
                    answers.Add(Record(1, new byte[] { 192, 0, 2, 8 }));
                }
                // The reply echoes the query id. The flags mark a response with recursion, and the
                // low byte 0x83 sets rcode 3 (NXDOMAIN) for yok.test. The answer count fits one
                // byte.
                var reply = new List<byte> { query[0], query[1], 0x81, (byte)(name == "yok.test" ? 0x83 : 0x80), 0, 1, 0, (byte)answers.Count, 0, 0, 0, 0 };
                reply.AddRange(question);
                foreach (var answer in answers) reply.AddRange(answer);
                responder.Send(reply.ToArray(), reply.Count, from);
            }
        }

        private static byte[] Record(int type, byte[] data)
        {
            // Each record names the question through pointer C0 0C, then type, class IN, TTL 256
            // and a one-byte data length.
            var record = new List<byte> { 0xC0, 12, 0, (byte)type, 0, 1, 0, 0, 1, 0, 0, (byte)data.Length };
            record.AddRange(data);
            return record.ToArray();
        }

        [Fact]
        public void SystemInfo_NamesWindows11ByItsBuild()
        {
            const string path = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion";
            using (var key = Registry.LocalMachine.CreateSubKey(path))
            {
                // ProductName says Windows 10, but the expected text says Windows 11. This shows
                // the name is taken from the build number 22631.
                key.SetValue("ProductName", "Windows 10 Pro");
                key.SetValue("CurrentBuild", "22631");
                key.SetValue("DisplayVersion", "23H2");
                key.SetValue("UBR", 2861, RegistryValueKind.DWord);
            }
            try
            {
                var text = SystemInfo.Read();
                // DisplayVersion, CurrentBuild and UBR combine into "23H2 (derleme 22631.2861)".
                Assert.Contains("Windows 11 Pro 23H2 (derleme 22631.2861)", text);
                Assert.Contains("Kullanıcı: " + Environment.UserName, text);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(path);
            }
        }

        [Fact]
        public void OutlookProbe_ListsProfilesAndDataFiles()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Outlook");
            Directory.CreateDirectory(folder);
            var ost = Path.Combine(folder, "deneme@ornek.com.ost");
            using (var file = File.Create(ost))
                file.SetLength(3 * 1024 * 1024 / 2);
            using (var profile = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Office\\16.0\\Outlook\\Profiles\\Ofis"))
                profile.SetValue("Deneme", 1);
            try
            {
                var text = OutlookProbe.Read();
                // No Outlook installation is registered, so the not-found line appears next to the
                // profiles and data files.
                Assert.Contains("Outlook kurulu bulunamadı.", text);
                // Mono's registry keeps key names in lower case.
                Assert.Matches("(?im)^ofis\r?$", text);
                Assert.Matches("deneme@ornek\\.com\\.ost  1[.,]5 MB", text);
            }
            finally
            {
                File.Delete(ost);
                Registry.CurrentUser.DeleteSubKeyTree("Software\\Microsoft\\Office");
            }
        }

        [Fact]
        public void SelfHost_ServiceStateFollowsRegistrationAndPause()
        {
            // The service is removed first so that the state starts at off.
            if (SelfHost.Installed())
                FormTests.RemoveService();
            Assert.Equal("off", SelfHost.State());
            SelfHost.Prompt(false);
            // Registration is polled rather than asserted at once after Prompt returns.
            Running.Wait(SelfHost.Installed, "service registered");
            // Pausing a registered service reads as paused until ClearPause sets it back to on.
            SelfHost.PauseUntilLogon();
            Assert.Equal("paused", SelfHost.State());
            SelfHost.ClearPause();
            Assert.Equal("on", SelfHost.State());
            SelfHost.Prompt(true);
            Running.Wait(() => !SelfHost.Installed(), "service removed");

            File.WriteAllText(Path.Combine(SelfHost.Folder, "focus.req"), "1");
            // The request file is consumed by the first check, so a second check finds none.
            Assert.True(SelfHost.ConsumeBringForward());
            Assert.False(SelfHost.ConsumeBringForward());
        }
    }
}
