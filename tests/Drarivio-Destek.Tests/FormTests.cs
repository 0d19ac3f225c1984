using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Drarivio.Yardim.Customer;
using Xunit;

namespace Drarivio.Yardim.Tests
{
    /// <summary>The customer's jobs from the window, against the stand-in server.</summary>
    public class FormTests
    {
        [Fact]
        public void Start_ShowsTheWindowAndKeepsTheCode()
        {
            using var app = new Running();
            var code = app.Hello.GetProperty("code").GetString();
            Assert.Matches("^[0-9]{4}$", code);
            Assert.Equal(code, File.ReadAllText(Path.Combine(SelfHost.Folder, "code.txt")).Trim());
            Assert.Equal(code, app.Call("LoadCode", Path.Combine(SelfHost.Folder, "code.txt")));
            Assert.Equal("Drarivio Destek", app.Do(() => app.Form.Text));
            Assert.NotNull(app.Do(() => app.Form.Icon));
            Assert.StartsWith("Servis Modu", app.Get<LinkLabel>("_stay").Text);
            app.Until(() => app.Get<Label>("_status").Text.Contains(code!), "code in the status");
        }

        [Fact]
        public void Connection_ExplainsAMissingServerAndConnectsAgainOnBaglan()
        {
            using var app = new Running();
            Assert.Contains(app.Server.Next("service").GetProperty("state").GetString(), new[] { "off", "on", "paused" });
            app.Server.Dispose();
            app.Until(() => app.Get<Label>("_status").Text == Running.Port + " portuna ulaşılamıyor. Çıkış engeli olabilir.", "explanation");
            Assert.True(app.Get<Button>("_connect").Visible);
            app.Server = Running.StartServer();
            app.Click("_connect");
            app.Server.Next("hello", 5000);
        }

        [Fact]
        public void Consent_DeclineSaysNoAndAcceptRunsTheSessionUntilItEnds()
        {
            using var app = new Running();
            app.Server.SendAsync("consent", new { tech = "Ayşe" }).Wait();
            app.Until(() => app.Get<Label>("_consentText").Text == "Ayşe bağlanmak istiyor", "consent bar");
            app.Do(() => Running.Find(app.Get<Panel>("_consent"), "Reddet").PerformClick());
            Assert.False(app.Server.Next("consent").GetProperty("ok").GetBoolean());

            app.Server.SendAsync("consent", new { tech = "Ayşe" }).Wait();
            app.Until(() => app.Get<ToolStripMenuItem>("_allow").Enabled, "tray item");
            app.Do(() => app.Get<ToolStripMenuItem>("_allow").PerformClick());
            Assert.True(app.Server.Next("consent").GetProperty("ok").GetBoolean());
            app.Until(() => app.Get<string>("_phase") == "active" && app.Get<Button>("_file").Enabled, "active session");
            app.Until(() => app.Get<Label>("_time").Text.StartsWith("Oturum süresi: 00:00:0"), "duration");

            app.Server.SendAsync("session", new { state = "ended" }).Wait();
            app.Until(() => app.Get<string>("_phase") == "waiting" && !app.Get<Button>("_file").Enabled, "session end");
        }

        [Fact]
        public void Chat_GoesOutOnEnterOnlyAndShowsTheTechnician()
        {
            using var app = new Running();
            app.Do(() => app.Get<TextBox>("_box").Text = "merhaba");
            app.Call("OnChatKeyDown", app.Get<TextBox>("_box"), new KeyEventArgs(Keys.M));
            Assert.Equal("merhaba", app.Get<TextBox>("_box").Text);
            app.Call("OnChatKeyDown", app.Get<TextBox>("_box"), new KeyEventArgs(Keys.Enter));
            Assert.Equal("merhaba", app.Server.Next("chat").GetProperty("text").GetString());
            Assert.Equal("", app.Get<TextBox>("_box").Text);

            app.Server.SendAsync("chat", new { text = "nasılsınız" }).Wait();
            app.Until(() => app.Get<TextBox>("_chat").Text.Contains("Teknisyen: nasılsınız"), "technician line");
            Assert.Contains("Siz: merhaba", app.Get<TextBox>("_chat").Text);
        }

        [Fact]
        public void SendFile_ArrivesWholeAndAFileOver20MbStaysHome()
        {
            using var app = new Running();
            app.Activate();
            var path = Path.Combine(Path.GetTempPath(), "musteri-" + Guid.NewGuid().ToString("N") + ".bin");
            var bytes = new byte[150000];
            new Random(7).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            app.Click("_file");
            app.AnswerDialog(path);
            app.AnswerDialog("");
            app.Until(() => app.Get<Label>("_status").Text == "Dosya gönderildi: " + Path.GetFileName(path), "sent");
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(Running.Files, Path.GetFileName(path))));

            using (var big = File.Create(path))
                big.SetLength(20L * 1024 * 1024 + 1);
            app.Server.Forget();
            app.Click("_file");
            app.AnswerDialog(path);
            app.Until(() => app.Get<Label>("_status").Text == "Dosya 20 MB sınırını aşıyor.", "limit");
            Assert.Throws<TimeoutException>(() => app.Server.Next("fileStart", 500));
        }

        [Fact]
        public void Update_StaysWhenCurrentRetriesOnABadFileAndClosesForANewExe()
        {
            if (SelfHost.Installed())
                RemoveService();
            using var app = new Running();
            app.Until(() => app.Get<Button>("_update").Text == "Güncelleme", "current");
            app.Server.Version = "1.0.76";
            app.Click("_update");
            app.Until(() => app.Get<Button>("_update").Text == "Tekrar dene", "retry");

            var exe = Path.Combine(Path.GetTempPath(), "yeni-" + Guid.NewGuid().ToString("N") + ".exe");
            var bytes = new byte[200000];
            bytes[0] = 0x4D;
            bytes[1] = 0x5A;
            File.WriteAllBytes(exe, bytes);
            app.Server.Exe = exe;
            app.Click("_update");
            app.Until(() => app.Closed, "closing for the new version");
            Assert.Contains("powershell.exe: -NoProfile", File.ReadAllText(Running.StubLog));
        }

        [Fact]
        public void ServiceMode_LinkInstallsAndRemovesTheService()
        {
            if (SelfHost.Installed())
                RemoveService();
            using var app = new Running();
            app.Call("OnStayCountdownClicked", app.Get<LinkLabel>("_stay"), EventArgs.Empty);
            app.Until(() => app.Get<LinkLabel>("_stay").Text == "Servis Modu Açık", "service on");
            app.Call("OnStayCountdownClicked", app.Get<LinkLabel>("_stay"), EventArgs.Empty);
            app.Until(() => app.Get<LinkLabel>("_stay").Text == "Servis Modu Kapalı", "service off");
        }

        [Fact]
        public void Speed_ButtonAndTechnicianShareOneMeasurement()
        {
            using var app = new Running();
            int downloads = 0;
            app.Server.Log = line => { if (line.StartsWith("GET /speed")) Interlocked.Increment(ref downloads); };
            app.Click("_speedButton");
            app.Server.SendAsync("speed", new { }).Wait();
            Assert.True(app.Server.Next("speedInfo").GetProperty("measure").GetDouble() > 0);
            app.Until(() => app.Get<Button>("_speedButton").Text.EndsWith(" Mbit/sn"), "caption");
            Assert.StartsWith("İndirme hızı: ", app.Get<Label>("_status").Text);
            Assert.Equal(1, downloads);
        }

        [Fact]
        public void Close_AsksFirstHidesToTheTrayAndQuitsOnEvet()
        {
            File.Delete(Path.Combine(SelfHost.Folder, "pause"));
            // An update test earlier in this process leaves it marked as relaunching.
            typeof(SelfHost).GetProperty("Relaunching")!.SetValue(null, false);
            using var app = new Running();
            app.Do(() => app.Form.Close());
            app.Until(() => app.Get<Panel>("_closeAsk").Visible, "close question");
            app.Do(() => Running.Find(app.Get<Panel>("_closeAsk"), "Hayır").PerformClick());
            Assert.False(app.Get<Panel>("_closeAsk").Visible);
            Assert.False(app.Closed);

            Running.Xdotool("search --name '^Drarivio Destek$' windowminimize");
            app.Until(() => !app.Form.Visible, "hidden to the tray");
            app.Call("ComeForward");
            app.Until(() => app.Form.Visible && app.Form.WindowState == FormWindowState.Normal, "back from the tray");

            app.Do(() => app.Form.Close());
            app.Do(() => Running.Find(app.Get<Panel>("_closeAsk"), "Evet").PerformClick());
            app.Until(() => app.Closed, "quit");
            Assert.True(File.Exists(Path.Combine(SelfHost.Folder, "pause")));
            InputBroker.Deliver("{\"type\":\"chat\",\"data\":{\"text\":\"kapalı\"}}");
            SelfHost.ClearPause();
        }

        internal static void RemoveService()
        {
            using var sc = System.Diagnostics.Process.Start("sc.exe", "delete " + SelfHost.ServiceName);
            sc!.WaitForExit();
        }
    }
}
