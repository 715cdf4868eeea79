using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValleVan
{
    /// <summary>
    /// A base folder for each test, with the built exe, the agent stand-in and the tray as a user
    /// runs them, and what the tray shows read back.
    /// </summary>
    public abstract class TrayTest : IDisposable
    {
        protected static readonly string Root = Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName(typeof(TrayTest).Assembly.Location), "..", "..", "..", ".."));
        protected static readonly Color Orange = Color.FromArgb(240, 140, 20);
        protected static readonly BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "vv-" + Guid.NewGuid().ToString("N"));
        protected int Port;
        protected string Output;
        private readonly List<System.Windows.Forms.Timer> answers = new List<System.Windows.Forms.Timer>();
        private TrayApp app;

        protected TrayTest()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "control", "requests"));
            Paths.Base = Dir;
            // Each test is a new user, who has already seen the first-run offer.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "user"));
            Directory.CreateDirectory(Path.GetDirectoryName(Paths.TrayJson));
            File.WriteAllText(Paths.TrayJson, "{\"password_offer_done\":true}");
        }

        public void Dispose()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Assembly == typeof(TrayApp).Assembly).ToArray())
                f.Dispose();
            foreach (System.Windows.Forms.Timer t in answers) t.Dispose();
            Quit();
            typeof(Auth).GetField("cachedUntil", Private).SetValue(null, DateTime.MinValue);
            // The agents and trays of this folder, also those that the tray started itself.
            Process.Start("pkill", "-f " + Dir).WaitForExit();
        }

        /// <summary>Starts the built exe with /base and ARGS.</summary>
        protected Process Start(params string[] args)
        {
            ProcessStartInfo si = new ProcessStartInfo("mono", Quote(new[] { typeof(TrayApp).Assembly.Location, "/base", Dir }.Concat(args)));
            si.UseShellExecute = false;
            si.RedirectStandardOutput = true;
            return Process.Start(si);
        }

        /// <summary>Runs the built exe with /base and ARGS; returns its exit code, stdout in Output.</summary>
        protected int Exe(params string[] args)
        {
            using (Process p = Start(args))
            {
                Output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        private static string Quote(IEnumerable<string> args)
        {
            return string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""));
        }

        protected static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Starts the agent stand-in on the test's folder and waits for its first state.json.</summary>
        protected void Agent(params string[] args)
        {
            Port = FreePort();
            string exe = Path.Combine(Root, "stubs", "Agent", "bin", "Debug", "net48", "Agent.exe");
            ProcessStartInfo si = new ProcessStartInfo("mono", Quote(new[] { exe, "/base", Dir, "/port", Port.ToString() }.Concat(args)));
            si.UseShellExecute = false;
            Process.Start(si).Dispose();
            Assert.True(Until(AgentUp));
        }

        protected bool AgentUp()
        {
            Store s = new Store();
            s.Poll();
            return s.ServiceRunning;
        }

        protected bool AgentHasPassword()
        {
            return JsonHelper.Bool(AgentState("settings"), "has_admin_password", false);
        }

        /// <summary>Reads the agent's state.json.</summary>
        protected object AgentState(string key)
        {
            Store s = new Store();
            s.Poll();
            return JsonHelper.Get(s.State, key);
        }

        /// <summary>Writes state.json as the agent would, AGE seconds old; ' stands for ".</summary>
        protected void State(string members, int age = 0)
        {
            string at = DateTime.UtcNow.AddSeconds(-age).ToString("o");
            File.WriteAllText(Paths.State, ("{'updated_at':'" + at + "'," + members + "}").Replace('\'', '"'));
        }

        /// <summary>The requests waiting in control/requests/, oldest first.</summary>
        protected Dictionary<string, object>[] Written()
        {
            return Directory.GetFiles(Paths.Requests, "*.json").OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => (Dictionary<string, object>)JsonHelper.Parse(File.ReadAllText(f))).ToArray();
        }

        /// <summary>Runs the message loop until DONE holds; false after SECONDS.</summary>
        protected static bool Until(Func<bool> done, double seconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > end) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        protected void Tray()
        {
            Quit();
            app = new TrayApp(new string[0]);
            // In here the exe on disk is the test runner, so the self-restart check would start that.
            ((System.Windows.Forms.Timer)typeof(TrayApp).GetField("versionTimer", Private).GetValue(app)).Stop();
        }

        private void Quit()
        {
            if (app != null) typeof(TrayApp).GetMethod("Quit", Private).Invoke(app, null);
            Application.DoEvents();
        }

        internal TrayApp App { get { return app; } }

        protected NotifyIcon Icon { get { return (NotifyIcon)typeof(TrayApp).GetField("tray", Private).GetValue(app); } }

        protected string Status { get { return Icon.ContextMenuStrip.Items[0].Text; } }

        protected Color IconColor { get { return Icon.Icon.ToBitmap().GetPixel(16, 4); } }

        protected ToolStripItem Menu(string text)
        {
            return Icon.ContextMenuStrip.Items.Cast<ToolStripItem>().FirstOrDefault(i => i.Text == text);
        }

        /// <summary>Whether a balloon with TEXT is showing.</summary>
        protected static bool Balloon(string text)
        {
            return Application.OpenForms.Cast<Form>().Any(f => f.Text == text);
        }

        protected static T Open<T>() where T : Form
        {
            return Application.OpenForms.OfType<T>().LastOrDefault();
        }

        protected static Control Find(Control root, string text)
        {
            foreach (Control c in root.Controls)
                if (c.Text == text) return c;
            return null;
        }

        protected static void Click(Control root, string text)
        {
            ((Button)Find(root, text)).PerformClick();
        }

        /// <summary>Answers the modal dialog T, once it is open, from a timer.</summary>
        protected void Answer<T>(Action<T> act) where T : Form
        {
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            answers.Add(t);
            t.Interval = 100;
            t.Tick += delegate
            {
                T f = Open<T>();
                if (f == null || !f.Visible) return;
                t.Stop();
                act(f);
            };
            t.Start();
        }
    }
}
