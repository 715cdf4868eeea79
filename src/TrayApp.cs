/*
 * Runs the notification-area icon and its menu on the UI thread. A one-second timer polls the
 * shared Store, recomputes a status text and colour, and announces pairing and service version
 * changes. A ten-second timer restarts the process when the executable on disk has a new assembly
 * version. Menu actions check the admin password where one is set, then either write request files
 * through Requests.Write for the service to act on or open single-instance forms. The first poll
 * that sees settings may offer, once per user, to set an admin password.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace ValleVan
{
    /// <summary>
    /// Tray uygulaması. UI iş parçacığında çalışır.
    /// </summary>
    internal class TrayApp : ApplicationContext
    {
        private readonly Store store = new Store();
        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly System.Windows.Forms.Timer pollTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer versionTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Caches one generated icon per status colour key, so a repeated colour does not draw a
        /// new bitmap and handle.
        /// </summary>
        private readonly Dictionary<string, Icon> icons = new Dictionary<string, Icon>();
        /// <summary>
        /// These arguments are passed again, each quoted, after /tray when CheckSelfRestart
        /// launches the new executable.
        /// </summary>
        private readonly string[] restartArgs;

        private readonly ToolStripMenuItem miStatus = new ToolStripMenuItem();
        private readonly ToolStripMenuItem miOpen = new ToolStripMenuItem("Dortevo'da aç");
        private readonly ToolStripMenuItem miPair = new ToolStripMenuItem("Hesaba bağla");
        private readonly ToolStripMenuItem miUpdate = new ToolStripMenuItem("Güncellemeleri denetle");
        private readonly ToolStripMenuItem miSettings = new ToolStripMenuItem("Ayarlar");
        private readonly ToolStripMenuItem miPause = new ToolStripMenuItem("Yayını duraklat");
        private readonly ToolStripMenuItem miExit = new ToolStripMenuItem("Çıkış");

        // Yönetici şifresi 5 dk önbelleklenir.
        private DateTime adminOkUntil = DateTime.MinValue;

        // Durum göstergesi: renk sağlık sinyalidir.
        private string colorKey = string.Empty;
        /// <summary>
        /// Together with colorKey, this lets RefreshUi skip reassigning the icon and tooltip when
        /// nothing changed.
        /// </summary>
        private string lastText = string.Empty;

        // Bildirim takibi: ilk poll'dan sonra yalnızca geçişler
        // (bağlı değilken bağlanma, sürüm değişimi) bildirilir.
        private bool seenState;
        /// <summary>
        /// The paired flag from the previous poll that had state. OnPoll compares it to announce a
        /// change from unpaired to paired.
        /// </summary>
        private bool prevPaired;
        /// <summary>
        /// The last non-empty service version seen. It keeps its older value when a poll reports no
        /// version, so a later change is still compared against it.
        /// </summary>
        private string prevVersion;
        /// <summary>
        /// Set once the password offer has been considered, so MaybeOfferPassword runs at most once
        /// per process.
        /// </summary>
        private bool offerChecked;

        /// <summary>
        /// Each form reference lets its menu action bring an open window to the front instead of
        /// opening another. A disposed form counts as closed.
        /// </summary>
        private PairingForm pairingForm;
        private UpdateForm updateForm;
        private SettingsForm settingsForm;

        /// <summary>
        /// Drawn separately from the icons cache, in the same green that ComputeStatus uses for the
        /// healthy state.
        /// </summary>
        public static Icon AppIcon = MakeIcon(Color.FromArgb(46, 160, 67));

        public TrayApp(string[] restartArgs)
        {
            this.restartArgs = restartArgs;

            var menu = new ContextMenuStrip();
            miStatus.Enabled = false;
            // The URL is read from the state at click time. RefreshUi disables this item while the
            // state has no open_url.
            miOpen.Click += delegate { Ui.OpenUrl(JsonHelper.Str(store.State, "open_url")); };
            miPair.Click += delegate { OnPair(); };
            miUpdate.Click += delegate { OnCheckUpdate(); };
            miSettings.Click += delegate { OnSettings(); };
            miPause.Click += delegate { OnPause(); };
            miExit.Click += delegate { OnExit(); };
            menu.Items.Add(miStatus);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(miOpen);
            menu.Items.Add(miPair);
            menu.Items.Add(miUpdate);
            menu.Items.Add(miSettings);
            menu.Items.Add(miPause);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(miExit);
            tray.ContextMenuStrip = menu;

            // The icon starts as AppIcon, and colorKey starts empty, so the first RefreshUi always
            // assigns the status icon.
            tray.Icon = AppIcon;
            tray.Text = "Dortevo Canlı";
            tray.Visible = true;

            // Polling once before the first tick fills the menu and icon immediately. This call
            // does not set seenState, so the first OnPoll still treats its state as the baseline.
            store.Poll();
            RefreshUi();

            // A Windows Forms timer raises its ticks on the UI thread, where the handler can
            // change the menu and icon directly.
            pollTimer.Interval = 1000;
            pollTimer.Tick += delegate { OnPoll(); };
            pollTimer.Start();

            versionTimer.Interval = 10000;
            versionTimer.Tick += delegate { CheckSelfRestart(); };
            versionTimer.Start();
        }

        public Store Store { get { return store; } }

        // ------------------------------------------------------------------
        // Sürüm / güncelleme yardımcıları
        // ------------------------------------------------------------------

        /// <summary>Dosyanın sürümü; okunamazsa null.</summary>
        public static string CurrentFileVersion(string path)
        {
            // Any failure, such as a missing file, yields null instead of an exception.
            try { return FileVersionInfo.GetVersionInfo(path).FileVersion; }
            catch { return null; }
        }

        /// <summary>Bu derlemenin sürümü.</summary>
        public static string OwnFileVersion()
        {
            // Reads the AssemblyFileVersion attribute, which is separate from the assembly version
            // that CheckSelfRestart compares. Returns null when the attribute is absent.
            object[] a = Assembly.GetExecutingAssembly()
                .GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
            return a.Length > 0 ? ((AssemblyFileVersionAttribute)a[0]).Version : null;
        }

        /// <summary>
        /// Clears only the tray's own five-minute grace, so the next protected action prompts
        /// again. The password cached in Auth is a separate value and is not touched here.
        /// </summary>
        public void ForgetAdminAuth() { adminOkUntil = DateTime.MinValue; }

        /// <summary>Agent görevini schtasks /Run ile tetikler.</summary>
        public void StartServiceTask()
        {
            try
            {
                // Starts the scheduled task by name without waiting for it. A failure to launch
                // schtasks is swallowed, so the caller gets no signal.
                ProcessStartInfo si = new ProcessStartInfo("schtasks.exe", "/Run /TN \"ValleVan Agent\"");
                si.CreateNoWindow = true; si.UseShellExecute = false; si.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process.Start(si)) { }
            }
            catch { }
        }

        public void Balloon(string text)
        {
            // Balloon failures are ignored, so a notification cannot break a poll tick.
            try { tray.ShowBalloonTip(5000, "Dortevo Canlı", text, ToolTipIcon.Info); }
            catch { }
        }

        // ------------------------------------------------------------------
        // Simge (durum renkli daire + beyaz kamera şekli)
        // ------------------------------------------------------------------

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr handle);

        /// <summary>
        /// Minimal simge: gövde + lens üçgeni = film kamerası.
        /// Sağlık sinyali olarak durum renkli daire zemin üzerinde.
        /// </summary>
        public static Icon MakeIcon(Color c)
        {
            using (Bitmap bmp = new Bitmap(32, 32))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    // Draws on a transparent 32x32 bitmap, so only the coloured circle and the
                    // white shape show.
                    g.Clear(Color.Transparent);
                    using (SolidBrush bg = new SolidBrush(c))
                        g.FillEllipse(bg, 1, 1, 30, 30);
                    // Kamera: gövde ve lens üçgeni.
                    using (SolidBrush body = new SolidBrush(Color.White))
                    {
                        g.FillRectangle(body, 7, 11, 12, 10);
                        // This quadrilateral to the right of the rectangle, widening away from it,
                        // forms the lens part of the camera shape.
                        g.FillPolygon(body, new Point[]
                        {
                            new Point(20, 14), new Point(26, 10), new Point(26, 22), new Point(20, 18)
                        });
                    }
                }
                // GetHicon creates an unmanaged handle that Icon.FromHandle does not own. Cloning
                // gives an Icon with its own copy, after which the temporary Icon and the handle
                // are released.
                IntPtr h = bmp.GetHicon();
                Icon tmp = Icon.FromHandle(h);
                Icon owned = (Icon)tmp.Clone();
                tmp.Dispose();
                DestroyIcon(h);
                return owned;
            }
        }

        private Icon IconFor(string key, Color c)
        {
            Icon ic;
            // A key keeps the colour it was first built with; later calls with the same key ignore
            // c.
            if (!icons.TryGetValue(key, out ic)) { ic = MakeIcon(c); icons[key] = ic; }
            return ic;
        }

        /// <summary>Herhangi bir kamerada hata var mı?</summary>
        private bool HasCameraError()
        {
            // A camera counts as failed if its state is exactly "error" or it has any non-empty
            // error text. A missing cameras list gives no error.
            foreach (object cam in JsonHelper.Arr(store.State, "cameras"))
                if (JsonHelper.Str(cam, "state") == "error" || !string.IsNullOrEmpty(JsonHelper.Str(cam, "error")))
                    return true;
            return false;
        }

        /// <summary>Durum metni + simge rengi (sağlık sinyali).</summary>
        private void ComputeStatus(out string text, out string key, out Color color)
        {
            // The checks run in priority order and the first match wins: not running, paused,
            // unpaired, standby, then the paired summary. For example, a paused service that is
            // also unpaired shows the gray paused status.
            if (!store.ServiceRunning)
            {
                text = "Hizmet çalışmıyor"; key = "gray"; color = Color.Gray; return;
            }
            if (store.Paused)
            {
                text = "Duraklatıldı"; key = "gray"; color = Color.Gray; return;
            }
            if (!store.Paired)
            {
                string ps = JsonHelper.Str(JsonHelper.Get(store.State, "pairing"), "state");
                text = ps == "pending" ? "Bağlı değil · onay bekleniyor" : "Bağlı değil";
                // When unpaired, red is used only if last_error is set and pairing is not pending.
                // A pending pairing stays orange even when there is an error.
                if (!string.IsNullOrEmpty(JsonHelper.Str(store.State, "last_error")) && ps != "pending")
                { key = "red"; color = Color.FromArgb(214, 48, 49); }
                else { key = "orange"; color = Color.FromArgb(240, 140, 20); }
                return;
            }
            object standby = JsonHelper.Get(store.State, "standby");
            // Any standby entry, even an empty object, switches to the blue standby status. A
            // missing active host name falls back to a generic phrase.
            if (standby != null)
            {
                string who = JsonHelper.Str(standby, "active_hostname");
                text = "Yedek: salonu şu an " + (!string.IsNullOrEmpty(who) ? who : "diğer bilgisayar") + " yönetiyor";
                key = "blue"; color = Color.FromArgb(48, 135, 206); return;
            }
            // The camera count is the array length, while the live count comes from live_count and
            // defaults to 0. For example, three cameras with live_count 2 show 3 and 2 in the
            // text.
            int cams = JsonHelper.Arr(store.State, "cameras").Length;
            int live = JsonHelper.GetInt(store.State, "live_count", 0);
            string name = store.WorkspaceName;
            text = string.Format("Bağlı: {0} · {1} kamera · {2} canlı",
                                 !string.IsNullOrEmpty(name) ? name : "-", cams, live);
            // Paired and not on standby turns red on either a global last_error or any camera
            // error; otherwise it is green.
            if (!string.IsNullOrEmpty(JsonHelper.Str(store.State, "last_error")) || HasCameraError())
            { key = "red"; color = Color.FromArgb(214, 48, 49); }
            else { key = "green"; color = Color.FromArgb(46, 160, 67); }
        }

        private void RefreshUi()
        {
            string txt, key; Color col;
            ComputeStatus(out txt, out key, out col);
            // The icon is reassigned only when the colour key changes, not on every one-second
            // refresh.
            if (key != colorKey) { colorKey = key; tray.Icon = IconFor(key, col); }
            if (txt != lastText)
            {
                lastText = txt;
                // NotifyIcon.Text rejects strings of 64 or more characters, so the tooltip gets
                // the first 63 while the disabled status item keeps the full text.
                tray.Text = txt.Length <= 63 ? txt : txt.Substring(0, 63);
            }
            miStatus.Text = txt;
            miOpen.Enabled = !string.IsNullOrEmpty(JsonHelper.Str(store.State, "open_url"));
            // These labels follow the latest poll, so they flip only after the service reports the
            // new state.
            miPair.Text = store.Paired ? "Yeniden bağla" : "Hesaba bağla";
            miPause.Text = store.Paused ? "Yayını sürdür" : "Yayını duraklat";
        }

        private void OnPoll()
        {
            // Geçişleri saptamak için önceki değerler saklanır.
            bool wasPaired = prevPaired, wasSeen = seenState;
            string wasVersion = prevVersion;
            store.Poll();
            // While no state has ever been read, State stays null and transition tracking is
            // skipped. RefreshUi then shows the service as not running.
            if (store.State != null)
            {
                bool nowPaired = store.Paired;
                string svcVer = JsonHelper.Str(JsonHelper.Get(store.State, "service"), "version");
                // Balloons appear only from the second poll with state onward. The first poll only
                // records a baseline, so starting while already paired shows nothing.
                if (wasSeen)
                {
                    if (!wasPaired && nowPaired)
                        Balloon("Dortevo hesabına bağlandı"
                            + (!string.IsNullOrEmpty(store.WorkspaceName) ? ": " + store.WorkspaceName : ""));
                    // A version balloon needs both the old and new versions to be non-empty and
                    // different. Going from no version to a value is recorded silently.
                    if (!string.IsNullOrEmpty(svcVer) && !string.IsNullOrEmpty(wasVersion) && svcVer != wasVersion)
                        Balloon(string.Format("Dortevo Canlı {0} sürümüne güncellendi", svcVer));
                }
                seenState = true;
                prevPaired = nowPaired;
                if (!string.IsNullOrEmpty(svcVer)) prevVersion = svcVer;
            }
            RefreshUi();
            // The password offer waits until a poll has produced settings, then is considered
            // exactly once.
            if (!offerChecked && store.Settings != null)
            {
                offerChecked = true;
                MaybeOfferPassword();
            }
        }

        // ------------------------------------------------------------------
        // Yönetici şifresi önerisi (tray.json password_offer_done)
        // ------------------------------------------------------------------

        private static bool OfferDone()
        {
            try
            {
                // A missing, unreadable or malformed tray.json counts as not yet offered.
                if (!System.IO.File.Exists(Paths.TrayJson)) return false;
                object o = JsonHelper.Parse(System.IO.File.ReadAllText(Paths.TrayJson, Encoding.UTF8));
                return JsonHelper.Bool(o, "password_offer_done", false);
            }
            catch { return false; }
        }

        private static void RecordOfferDone()
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Paths.TrayJson));
                // Overwrites tray.json with only this flag. Failures are ignored, so the offer can
                // appear again on a later start.
                System.IO.File.WriteAllText(Paths.TrayJson, "{\"password_offer_done\":true}", new UTF8Encoding(false));
            }
            catch { }
        }

        private void MaybeOfferPassword()
        {
            // No offer is made once a password exists or the offer was already recorded. The flag
            // is written before the dialog opens, so closing the dialog in any way still counts as
            // offered.
            if (store.HasAdminPassword || OfferDone()) return;
            RecordOfferDone();
            using (OfferForm dlg = new OfferForm())
            {
                // Only a Yes result opens settings, and it goes straight to OpenSettings without
                // RequireAdmin.
                if (dlg.ShowDialog() == DialogResult.Yes) OpenSettings();
            }
        }

        // ------------------------------------------------------------------
        // Yönetici doğrulama
        // ------------------------------------------------------------------

        private bool RequireAdmin(string reason)
        {
            // With no admin password set, every protected action is allowed. Otherwise a
            // successful prompt within the last five minutes skips asking again.
            if (!store.HasAdminPassword) return true;
            if (DateTime.UtcNow < adminOkUntil) return true;
            using (PasswordPromptForm dlg = new PasswordPromptForm(null, reason))
            {
                // Only an OK result from the prompt starts a new five-minute window; any other
                // result abandons the action.
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    adminOkUntil = DateTime.UtcNow.AddMinutes(5);
                    return true;
                }
            }
            return false;
        }

        private static void Show(Form f)
        {
            f.Show();
            // Activate after Show gives the newly opened window focus.
            f.Activate();
        }

        // ------------------------------------------------------------------
        // Menü kısayolları (GUI istekleri servis tarafından tüketilir)
        // ------------------------------------------------------------------

        private void OnPair()
        {
            if (pairingForm != null && !pairingForm.IsDisposed) { pairingForm.Activate(); return; }
            bool isRepair = store.Paired;
            // Only a repeat pairing needs the admin password; pairing an unpaired install goes
            // straight through.
            if (isRepair && !RequireAdmin("Yeniden bağlamak için yönetici şifresini girin.")) return;
            // The current user code is read before the pair request is written, and it is handed
            // to the form.
            string existingCode = JsonHelper.Str(JsonHelper.Get(store.State, "pairing"), "user_code");
            try { Requests.Write("pair", null); }
            catch (Exception x)
            {
                // If the request file cannot be written, the error is shown and no form opens.
                MessageBox.Show("İstek yazılamadı: " + x.Message, "Dortevo Canlı",
                    MessageBoxButtons.OK, MessageBoxIcon.Error); return;
            }
            pairingForm = new PairingForm(this, store, true, existingCode);
            Show(pairingForm);
        }

        private void OnCheckUpdate()
        {
            if (updateForm != null && !updateForm.IsDisposed) { updateForm.Activate(); return; }
            updateForm = new UpdateForm(store);
            // Unlike pairing, a failed check_update write is ignored and the form still opens.
            try { Requests.Write("check_update", null); } catch { }
            Show(updateForm);
        }

        private void OnSettings()
        {
            if (settingsForm != null && !settingsForm.IsDisposed) { settingsForm.Activate(); return; }
            if (!RequireAdmin("Ayarları açmak için yönetici şifresini girin.")) return;
            OpenSettings();
        }

        private void OpenSettings()
        {
            // Used by both the settings menu and the password offer, and keeps a single settings
            // window.
            if (settingsForm != null && !settingsForm.IsDisposed) { settingsForm.Activate(); return; }
            settingsForm = new SettingsForm(this, store);
            Show(settingsForm);
        }

        private void OnPause()
        {
            if (!RequireAdmin(store.Paused
                ? "Yayını sürdürmek için yönetici şifresini girin."
                : "Yayını duraklatmak için yönetici şifresini girin.")) return;
            // The request type follows the paused flag at the moment of the click. The menu text
            // changes only after a later poll shows the new state.
            try { Requests.Write(store.Paused ? "resume" : "pause", null); }
            catch (Exception x)
            {
                MessageBox.Show("İstek yazılamadı: " + x.Message, "Dortevo Canlı",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnExit()
        {
            // Şifre korumalı çıkış, aksi halde "korumalı" kurulumu kaldırmak kolay kalırdı.
            if (!RequireAdmin("Çıkmak için yönetici şifresini girin.")) return;
            Quit();
        }

        private void Quit()
        {
            // Both timers stop before the icon is hidden and disposed, so no tick touches a
            // disposed icon. ExitThread then ends the application's message loop.
            pollTimer.Stop();
            versionTimer.Stop();
            tray.Visible = false;
            tray.Dispose();
            ExitThread();
        }

        // ------------------------------------------------------------------
        // Diskteki sürüm değişince (güncelleme) tray kendini yeniden başlatır.
        // ------------------------------------------------------------------

        private void CheckSelfRestart()
        {
            string diskVer = null;
            // GetAssemblyName reads only the executable's metadata. An unreadable file skips this
            // check until the next tick.
            try { diskVer = AssemblyName.GetAssemblyName(Application.ExecutablePath).Version.ToString(); }
            catch { return; }
            string running = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // Compares assembly versions, not file versions. Equal versions, or an empty result,
            // keep this process running.
            if (string.IsNullOrEmpty(diskVer) || diskVer == running) return;

            // With the version timer stopped, a failed launch below leaves this process running
            // without another restart attempt.
            versionTimer.Stop();
            Program.ReleaseMutex(); // yenisi başlayabilsin diye kilidi bırakıyoruz.
            try
            {
                StringBuilder args = new StringBuilder("/tray");
                for (int i = 0; i < restartArgs.Length; i++)
                    args.Append(" \"").Append(restartArgs[i]).Append("\"");
                Process.Start(Application.ExecutablePath, args.ToString());
            }
            catch { return; } // yenisi başlamadıysa bu tepsi çalışmaya devam eder.
            // After a successful launch, the icon is removed before Environment.Exit so it does
            // not linger in the notification area.
            pollTimer.Stop();
            tray.Visible = false;
            tray.Dispose();
            Environment.Exit(0); // süreci hemen sonlandırır.
        }
    }
}
