/*
 * Entry point that runs one command-line mode or starts the tray application. Flags set a handful
 * of locals: the password check prints a result and carries on, while self-test, request,
 * set-password and screenshot modes each print to stdout and return. Otherwise a session-local
 * named mutex allows only one tray instance. In /tray mode the instance also exits when the stored
 * settings turn autostart off. The mutex is held for the lifetime of Application.Run and released
 * through ReleaseMutex.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ValleVan
{
    internal static class Program
    {
        private static Mutex mutex;
        private static bool owned;

        [STAThread]
        private static int Main(string[] args)
        {
            bool tray = false;
            string baseArg = null;
            string selftest = null;
            string request = null;
            string requestParams = null;
            string newPw = null;
            string shotPath = null;
            string pwCheck = null;

            // Only the flag names are compared case-insensitively; the values that follow keep
            // their case. A flag whose value is missing at the end of args is ignored.
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i].ToLowerInvariant();
                if (a == "/tray") tray = true;
                else if (a == "/base" && i + 1 < args.Length) baseArg = args[++i];
                else if (a == "/selftest") selftest = "1";
                else if (a == "/request" && i + 1 < args.Length)
                {
                    request = args[++i];
                    // The JSON parameters are optional. For example, "/request pair" leaves
                    // requestParams null, and "/request x {\"a\":1}" takes the third argument,
                    // unless it starts with "/".
                    if (i + 1 < args.Length && !args[i + 1].StartsWith("/")) requestParams = args[++i];
                }
                else if (a == "/setpassword" && i + 1 < args.Length) newPw = args[++i];
                else if (a == "/password" && i + 1 < args.Length) pwCheck = args[++i];
                else if (a == "/screenshot-pairing" && i + 1 < args.Length) shotPath = args[++i];
            }

            // Applied before any mode runs, so every mode uses the overridden base path.
            if (!string.IsNullOrEmpty(baseArg)) Paths.Base = baseArg;

            // This check does not return, so a later flag on the same command line still runs its
            // mode.
            if (pwCheck != null)
            {
                WriteStdout(Auth.Verify(pwCheck) ? "password accepted" : "password rejected");
            }

            if (selftest != null)
            {
                bool ok = Pbkdf2.SelfTest();
                WriteStdout(ok ? "PBKDF2 vector OK" : "PBKDF2 vector FAILED");
                // The exit code reports the self-test result: 0 when the vector matches, 1 when it
                // does not.
                return ok ? 0 : 1;
            }

            if (request != null)
            {
                Dictionary<string, object> p = null;
                // If the text does not parse to a JSON object, the "as" cast leaves p null and the
                // request is written without parameters.
                if (!string.IsNullOrEmpty(requestParams)) p = JsonHelper.Parse(requestParams) as Dictionary<string, object>;
                WriteStdout(Requests.Write(request, p));
                return 0;
            }

            if (newPw != null)
            {
                Requests.SetPassword(newPw);
                WriteStdout("set_settings request written");
                return 0;
            }

            if (shotPath != null)
            {
                Application.EnableVisualStyles();
                Store st = new Store();
                st.Poll();
                // Renders the pairing form from the current state without a tray. The app argument
                // is null, which the shown PairingForm code never dereferences.
                using (PairingForm f = new PairingForm(null, st, false, null))
                {
                    f.StartPosition = FormStartPosition.Manual;
                    // Placed far off-screen and out of the taskbar so the form can be drawn
                    // without appearing to the user.
                    f.Location = new Point(-4000, -4000);
                    f.ShowInTaskbar = false;
                    f.Show();
                    f.RefreshView();
                    // Pumps pending messages so the controls are created and painted before
                    // DrawToBitmap copies them.
                    Application.DoEvents();
                    using (Bitmap bmp = new Bitmap(f.ClientSize.Width, f.ClientSize.Height))
                    {
                        f.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                        bmp.Save(shotPath, ImageFormat.Png);
                    }
                    f.Close();
                }
                WriteStdout("saved " + shotPath);
                return 0;
            }

            bool createdNew;
            // The mutex is owned only if this call created it. A second instance closes its handle
            // and exits with 0 without starting a tray.
            mutex = new Mutex(true, @"Local\ValleVanTray", out createdNew);
            if (!createdNew)
            {
                mutex.Close();
                mutex = null;
                return 0;
            }
            owned = true;

            if (tray)
            {
                Store initial = new Store();
                initial.Poll();
                // A missing autostart key counts as true, and settings that are null also keep the
                // app running.
                if (initial.Settings != null && !JsonHelper.Bool(initial.Settings, "autostart", true))
                {
                    ReleaseMutex();
                    return 0;
                }
            }

            // Only the base path is passed on to TrayApp; the other flags are not.
            string[] forwarded = !string.IsNullOrEmpty(baseArg) ? new[] { "/base", baseArg } : new string[0];
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new TrayApp(forwarded));
            ReleaseMutex();
            return 0;
        }

        /// <summary>
        /// Writes UTF-8 bytes straight to the stdout stream with a trailing newline. Any failure,
        /// such as having no usable stdout, is swallowed so the command still finishes.
        /// </summary>
        private static void WriteStdout(string s)
        {
            try
            {
                Stream stdout = Console.OpenStandardOutput();
                byte[] b = Encoding.UTF8.GetBytes(s + Environment.NewLine);
                stdout.Write(b, 0, b.Length);
                stdout.Flush();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Safe to call more than once: after the first call the mutex is null, and ReleaseMutex is
        /// called only while this process owns it.
        /// </summary>
        public static void ReleaseMutex()
        {
            if (mutex == null) return;
            try { if (owned) mutex.ReleaseMutex(); } catch (Exception) { }
            try { mutex.Close(); } catch (Exception) { }
            mutex = null;
            owned = false;
        }
    }
}
