using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Drarivio.Yardim.Customer;
using Drarivio.Yardim.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Drarivio.Yardim.Tests
{
    /// <summary>
    /// MainForm as Program starts it, on an STA thread with its own message loop, connected to the
    /// stand-in server on the port of the tests' App.config.
    /// </summary>
    sealed class Running : IDisposable
    {
        public const int Port = 5091;
        public static readonly string Files = Path.Combine(Path.GetTempPath(), "drarivio-test-files");
        public static readonly string StubLog = Environment.GetEnvironmentVariable("DRARIVIO_STUB_LOG") ?? "/tmp/drarivio-stubs.log";
        // Mono's WinForms posts awaited continuations to the first UI thread it saw, so every form
        // of the test run gets its message loop on this one thread, one after the other.
        private static readonly BlockingCollection<Action> Loops = new BlockingCollection<Action>();
        private static readonly Thread UiThread = StartUiThread();
        private readonly ManualResetEventSlim ended = new ManualResetEventSlim();
        private MainForm? form;

        public Running()
        {
            // Each form sees only what the stand-ins write during its own run.
            File.WriteAllText(StubLog, "");
            Server = StartServer();
            Loops.Add(() =>
            {
                form = new MainForm();
                Application.Run(form);
                ended.Set();
            });
            Hello = Server.Next("hello");
        }

        private static Thread StartUiThread()
        {
            var thread = new Thread(() =>
            {
                foreach (var loop in Loops.GetConsumingEnumerable())
                    loop();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        }

        public StandInServer Server { get; set; }
        public JsonElement Hello { get; }
        public MainForm Form => form!;
        public bool Closed => ended.IsSet;

        public static StandInServer StartServer()
        {
            var server = new StandInServer(Port, Files);
            server.Start();
            return server;
        }

        /// <summary>Sends a request as the technician and waits for its answer.</summary>
        public JsonElement Ask(string type, object data, string answer)
        {
            Server.SendAsync(type, data).Wait();
            return Server.Next(answer);
        }

        public T Do<T>(Func<T> work) => (T)Form.Invoke(work);

        public void Do(Action work) => Form.Invoke(work);

        public T Get<T>(string field) => Do(() => (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form));

        public object? Call(string method, params object[] args) =>
            Do(() => typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!.Invoke(Form, args));

        public void Click(string button) => Form.BeginInvoke(new Action(() => Get<Button>(button).PerformClick()));

        /// <summary>Waits for a condition on the form's thread.</summary>
        public void Until(Func<bool> condition, string what, int timeout = 15000) => Wait(() => Holds(condition), what, timeout);

        public static void Wait(Func<bool> condition, string what, int timeout = 15000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeout);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    throw new TimeoutException("Not seen: " + what);
                Thread.Sleep(100);
            }
        }

        private bool Holds(Func<bool> condition)
        {
            try { return Closed ? condition() : Do(condition); }
            catch (InvalidOperationException) { return false; }
        }

        /// <summary>A technician asks, the customer accepts, and the session runs.</summary>
        public void Activate()
        {
            Server.SendAsync("consent", new { tech = "Teknisyen" }).Wait();
            Until(() => Get<ToolStripMenuItem>("_allow").Enabled, "consent bar");
            Do(() => Find(Get<Panel>("_consent"), "Kabul").PerformClick());
            Until(() => Get<string>("_phase") == "active", "active session");
        }

        public static Button Find(Control parent, string text) => parent.Controls.OfType<Button>().First(b => b.Text == text);

        /// <summary>Waits for a second window of this process (a dialog), types the text and presses Enter.</summary>
        public void AnswerDialog(string text)
        {
            Until(() => Application.OpenForms.Cast<Form>().Any(f => f != Form && f.Visible), "dialog");
            Thread.Sleep(500);
            if (text.Length > 0)
                Xdotool("type --delay 20 '" + text + "'");
            Xdotool("key Return");
        }

        public static void Xdotool(string arguments)
        {
            using var run = System.Diagnostics.Process.Start("bash", "-c \"xdotool " + arguments + "\"");
            run!.WaitForExit();
        }

        public void Dispose()
        {
            if (!Closed)
            {
                try
                {
                    Do(() =>
                    {
                        typeof(MainForm).GetField("_allowExit", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(Form, true);
                        Form.Close();
                    });
                }
                catch (Exception) { }
                ended.Wait(10000);
            }
            Server.Dispose();
        }
    }
}
