using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Drarivio.Yardim.Ui;
using Xunit;

namespace Drarivio.Yardim.Tests
{
    /// <summary>The technician's requests, sent by the stand-in server to the running form.</summary>
    public class RequestTests
    {
        [Fact]
        public void Dns_AnswersEveryActionWithItsMark()
        {
            using var app = new Running();
            // The mark goes out with each request and comes back unchanged in its answer, so
            // replies can be matched to requests. The first listed adapter's name is reused by the
            // set requests below.
            var list = app.Ask("dns", new { mark = 1, action = "list" }, "dnsInfo");
            Assert.Equal(1, list.GetProperty("mark").GetInt32());
            Assert.True(list.GetProperty("ok").GetBoolean());
            var adapter = list.GetProperty("items")[0].GetProperty("name").GetString();

            // "bir.iki" is not an IP address, so the set is refused with an error and no netsh
            // command is run.
            var bad = app.Ask("dns", new { mark = 2, action = "set", name = adapter, primary = "bir.iki" }, "dnsInfo");
            Assert.Equal("Birincil DNS bir adres olmalı.", bad.GetProperty("error").GetString());
            // An empty secondary is accepted, and only the primary address appears in the logged
            // netsh line.
            var good = app.Ask("dns", new { mark = 3, action = "set", name = adapter, primary = "9.9.9.9", secondary = "" }, "dnsInfo");
            Assert.Equal("set", good.GetProperty("action").GetString());
            Assert.True(good.GetProperty("ok").GetBoolean());
            // Mono hands the command line to the stand-in cmd.exe split into arguments, without the quotes.
            Assert.Contains("netsh interface ipv4 set dnsservers name=" + adapter + " source=static address=9.9.9.9 validate=no", File.ReadAllText(Running.StubLog));

            // The host is given as a URL and must be reduced to "localhost" before resolving.
            // "Sistem" selects the system resolver, which answers with an A record.
            var system = app.Ask("dns", new { mark = 4, action = "resolve", host = "http://localhost/", server = "Sistem" }, "dnsInfo");
            Assert.Contains("A  127.0.0.1", system.GetProperty("output").GetString());
            // A named server is refused. Only an address may be given, and the refusal text
            // arrives in output, not in error.
            var server = app.Ask("dns", new { mark = 5, action = "resolve", host = "localhost", server = "localhost" }, "dnsInfo");
            Assert.Equal("DNS sunucusu bir adres olmalı.", server.GetProperty("output").GetString());
            Assert.Contains("Successfully flushed", app.Ask("dns", new { mark = 6, action = "flushdns" }, "dnsInfo").GetProperty("output").GetString());
            Assert.True(app.Ask("dns", new { mark = 7, action = "flusharp" }, "dnsInfo").GetProperty("ok").GetBoolean());
        }

        [Fact]
        public void Tasks_ListsAWindowAndClosesIt()
        {
            using var app = new Running();
            // The title is quoted so that xterm receives it as one argument, which the task list
            // must then report unchanged.
            using var xterm = Process.Start("xterm", "-T \"Hesap Makinesi\"");
            // The window may take a while to map, so the task list is re-requested until it shows
            // this pid with this title.
            Running.Wait(() => app.Ask("tasks", new { }, "tasksInfo").GetProperty("tasks").EnumerateArray()
                .Any(t => t.GetProperty("pid").GetInt32() == xterm!.Id && t.GetProperty("title").GetString() == "Hesap Makinesi"), "xterm listed");

            // The pid belongs to xterm, but the name csrss is still refused, so the refusal is
            // decided by the name sent.
            var refused = app.Ask("closeTask", new { pid = xterm!.Id, name = "csrss" }, "closeTaskInfo");
            Assert.Equal("Bu program kapatılamaz.", refused.GetProperty("error").GetString());
            // Each closeTask answer is followed by a fresh tasksInfo list. Reading it here keeps
            // the server's queue in step for the next Ask.
            app.Server.Next("tasksInfo");
            Assert.True(app.Ask("closeTask", new { pid = xterm.Id, name = "xterm" }, "closeTaskInfo").GetProperty("ok").GetBoolean());
            app.Server.Next("tasksInfo");
            // The close is only confirmed once the process has actually exited, waiting up to five
            // seconds.
            Assert.True(xterm.WaitForExit(5000));
        }

        [Fact]
        public void Info_SystemOutlookAndPublicAddress()
        {
            using var app = new Running();
            Assert.StartsWith("Windows", app.Ask("system", new { }, "systemInfo").GetProperty("info").GetString());
            Assert.StartsWith("Outlook", app.Ask("outlook", new { }, "outlookInfo").GetProperty("info").GetString());
            // The expected public address is the loopback address, prefixed with the form's label.
            Assert.Equal("Dış IP: 127.0.0.1", app.Ask("publicIp", new { }, "publicIpInfo").GetProperty("info").GetString());
        }

        [Fact]
        public void Elevate_AnAdministratorStaysAndSaysYes()
        {
            using var app = new Running();
            Assert.True(app.Ask("elevate", new { }, "elevateInfo").GetProperty("ok").GetBoolean());
            // Closed is still false, so the form's message loop did not end after the elevate
            // request.
            Assert.False(app.Closed);
        }

        [Fact]
        public void OpenUrl_OnlyWebAddressesAreOpened()
        {
            using var app = new Running();
            // The file scheme is refused before any attempt to open it.
            var refused = app.Ask("openUrl", new { url = "file:///etc/passwd" }, "openUrlInfo");
            Assert.False(refused.GetProperty("ok").GetBoolean());
            Assert.Equal("Yalnız http ve https adresleri açılır.", refused.GetProperty("error").GetString());
            // Mono cannot shell-open an address on Linux, so the attempt ends in its failure branch.
            var tried = app.Ask("openUrl", new { url = "http://localhost:5091/" }, "openUrlInfo");
            Assert.True(tried.GetProperty("ok").GetBoolean() || tried.GetProperty("error").GetString() == "Adres açılamadı.");
        }

        [Fact]
        public void Clipboard_TakesTheTechniciansTextAndSharesChangesWhenOn()
        {
            using var app = new Running();
            // The technician's text is written to the local clipboard on the form's side. Until
            // polls on the form's thread until the text appears.
            app.Server.SendAsync("clipboard", new { text = "parola değil" }).Wait();
            app.Until(() => Clipboard.GetText() == "parola değil", "clipboard set");

            // Sharing is toggled inside an accepted session, so the session is made active first.
            app.Activate();
            app.Click("_clip");
            app.Until(() => app.Get<Button>("_clip").Text == "Pano paylaşımı açık", "sharing on");
            // The clipboard is set on the form's STA thread. The change should then be sent back
            // to the server as a clipboard message.
            app.Do(() => Clipboard.SetText("müşteriden"));
            Assert.Equal("müşteriden", app.Server.Next("clipboard").GetProperty("text").GetString());
        }

        [Fact]
        public void Attention_BringsTheWindowBackAndShakesIt()
        {
            using var app = new Running();
            // HideToTray is private, so it is invoked by reflection on the form's thread.
            app.Call("HideToTray");
            app.Until(() => !app.Form.Visible, "hidden");
            app.Server.SendAsync("attention", new { }).Wait();
            // Attention must both show the window again and create the _shake timer.
            app.Until(() => app.Form.Visible && app.Get<System.Windows.Forms.Timer>("_shake") != null, "forward and shaking");
            // The shake stops on its own once its timer is disabled. This is allowed up to five
            // seconds.
            app.Until(() => !app.Get<System.Windows.Forms.Timer>("_shake").Enabled, "shake over", 5000);
        }

        [Fact]
        public void TechnicianFile_IsSavedUnderAFreeNameAndShown()
        {
            using var app = new Running();
            var path = Path.Combine(Path.GetTempPath(), "teknisyen-" + Guid.NewGuid().ToString("N") + ".txt");
            // A fixed seed gives the same 100000 bytes on every run.
            var bytes = new byte[100000];
            new Random(5).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            var saved = Path.Combine(Downloads.Folder, Path.GetFileName(path));
            // The second copy of the same name is expected to get " (1)" before its extension
            // rather than overwrite the first.
            var again = Path.Combine(Downloads.Folder, Path.GetFileNameWithoutExtension(path) + " (1).txt");
            app.Server.SendFileAsync(path).Wait();
            app.Server.SendFileAsync(path).Wait();
            app.Until(() => app.Get<Label>("_status").Text == "Dosya alındı: " + Path.GetFileName(again), "second file");
            Assert.Equal(bytes, File.ReadAllBytes(saved));
            Assert.Equal(bytes, File.ReadAllBytes(again));
            Assert.Contains("explorer.exe: /select," + again, File.ReadAllText(Running.StubLog));

            // NUL is a reserved device name, so the transfer is refused before any file is
            // created.
            app.Server.SendAsync("fileStart", new { id = "x", name = "NUL", size = 3, from = "tech" }).Wait();
            app.Until(() => app.Get<Label>("_status").Text == "Gelen dosyanın adı geçersiz.", "refused name");
            Assert.False(File.Exists(Path.Combine(Downloads.Folder, "NUL")));
        }
    }
}
