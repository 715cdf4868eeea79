/*
 * Shows the device-pairing code that the user must approve in their account, and keeps that
 * display in step with the "pairing" section of the store's state. A 500 ms timer calls
 * RefreshView, which reads the state and picks one of four views: waiting for a code, a pending
 * code with its verification link, approved, or failed. When the state is approved, the form
 * closes itself after three seconds. On failure it offers a new-code button, which writes a "pair"
 * request; the timer then shows whatever code the state reports next. The browser is opened
 * automatically only when autoOpen is set, and at most once per code.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValleVan
{
    internal class PairingForm : Form
    {
        private readonly TrayApp app;
        private readonly Store store;
        private readonly bool autoOpen;
        private readonly Label lblTitle;
        private readonly Label lblCode;
        private readonly LinkLabel lnkUri;
        private readonly Label lblHelp;
        private readonly Button btnBrowser;
        private readonly Button btnNew;
        private readonly Button btnClose;
        private readonly Timer timer;
        /// <summary>
        /// A user code that must never be opened automatically. It starts from the constructor
        /// argument, and OnNewCode replaces it with the code being abandoned.
        /// </summary>
        private string ignoredCode;
        /// <summary>
        /// The last code opened automatically, so that a code which stays pending across many ticks
        /// opens the browser only once.
        /// </summary>
        private string openedCode;
        /// <summary>
        /// The UTC time at which the approved state was first seen. It stays null until then and
        /// drives the three-second close.
        /// </summary>
        private DateTime? approvedAt;
        /// <summary>
        /// Recomputed on every refresh and null unless a code is pending; both link handlers pass
        /// it to Ui.OpenUrl, which does nothing on null or empty.
        /// </summary>
        private string completeUrl;
        private readonly Font codeFont = new Font("Consolas", 40f, FontStyle.Bold);
        private readonly Font msgFont = new Font("Segoe UI", 14f);

        public PairingForm(TrayApp app, Store store, bool autoOpen, string ignoredCode)
        {
            this.app = app;
            this.store = store;
            this.autoOpen = autoOpen;
            this.ignoredCode = ignoredCode;

            Ui.Setup(this, "Dortevo Canlı - Hesaba bağla", 540, 320);

            lblTitle = Ui.MakeLabel("Dortevo Canlı'yı Dortevo hesabınıza bağlayın", 20, 14, 500, 26);
            lblTitle.Font = new Font("Segoe UI", 12f, FontStyle.Bold);

            lblCode = new Label();
            lblCode.Left = 20; lblCode.Top = 50; lblCode.Width = 500; lblCode.Height = 80;
            lblCode.TextAlign = ContentAlignment.MiddleCenter;
            lblCode.Font = msgFont;

            lnkUri = new LinkLabel();
            lnkUri.Left = 20; lnkUri.Top = 138; lnkUri.Width = 500; lnkUri.Height = 22;
            lnkUri.TextAlign = ContentAlignment.MiddleCenter;
            lnkUri.Font = Ui.Normal;
            lnkUri.LinkClicked += delegate { Ui.OpenUrl(completeUrl); };

            lblHelp = Ui.MakeLabel("Dortevo hesabınızda bu kodu onaylayın. Telefonunuzdan da açabilirsiniz.", 20, 172, 500, 44);
            lblHelp.TextAlign = ContentAlignment.MiddleCenter;

            btnBrowser = Ui.MakeButton("Tarayıcıda aç", 20, 272, 130);
            btnNew = Ui.MakeButton("Yeni kod al", 160, 272, 130);
            btnClose = Ui.MakeButton("Kapat", 410, 272, 110);
            btnNew.Visible = false;

            btnBrowser.Click += delegate { Ui.OpenUrl(completeUrl); };
            btnNew.Click += delegate { OnNewCode(); };
            btnClose.Click += delegate { Close(); };
            CancelButton = btnClose;

            Controls.Add(lblTitle);
            Controls.Add(lblCode);
            Controls.Add(lnkUri);
            Controls.Add(lblHelp);
            Controls.Add(btnBrowser);
            Controls.Add(btnNew);
            Controls.Add(btnClose);

            // Polls every 500 ms. FormClosed stops and disposes the timer, so RefreshView no
            // longer runs on a closed form.
            timer = new Timer();
            timer.Interval = 500;
            timer.Tick += delegate { RefreshView(); };
            timer.Start();
            FormClosed += delegate { timer.Stop(); timer.Dispose(); };

            // Runs once straight away so the first view appears before the first tick.
            RefreshView();
        }

        private void OnNewCode()
        {
            // Records the code now on screen. If the state still reports that old code after the
            // request, the auto-open check in RefreshView skips it.
            ignoredCode = JsonHelper.Str(JsonHelper.Get(store.State, "pairing"), "user_code");
            try { Requests.Write("pair", null); }
            catch (Exception x)
            {
                MessageBox.Show("İstek yazılamadı: " + x.Message, "Dortevo Canlı",
                    MessageBoxButtons.OK, MessageBoxIcon.Error); return;
            }
            // This placeholder lasts only until the next tick, when RefreshView replaces it with
            // whatever the stored state then shows.
            lblCode.Font = msgFont;
            lblCode.Text = "Kod alınıyor…";
            btnNew.Visible = false;
        }

        private void ShowMessage(string msg, Color c)
        {
            lblCode.Font = msgFont;
            lblCode.ForeColor = c;
            lblCode.Text = msg;
            lnkUri.Text = string.Empty;
            btnBrowser.Enabled = false;
        }

        public void RefreshView()
        {
            object pairing = JsonHelper.Get(store.State, "pairing");
            string state = JsonHelper.Str(pairing, "state");
            // Every refresh resets the buttons and the URL first, so each branch below only turns
            // on what it needs.
            btnNew.Visible = false;
            btnBrowser.Enabled = false;
            completeUrl = null;
            // The service check applies only once state has loaded. A null state gives a null
            // "state" value and falls through to the waiting message.
            if (store.State != null && !store.ServiceRunning)
            {
                ShowMessage("Hizmet çalışmıyor", Color.Firebrick);
                return;
            }
            if (state == null || state == "starting")
            {
                ShowMessage("Kod alınıyor…", SystemColors.ControlText);
                return;
            }
            if (state == "pending")
            {
                string code = JsonHelper.Str(pairing, "user_code");
                string uri = JsonHelper.Str(pairing, "verification_uri");
                completeUrl = JsonHelper.Str(pairing, "verification_uri_complete");
                // Prefers the link that already carries the code and falls back to the bare
                // verification address.
                if (string.IsNullOrEmpty(completeUrl)) completeUrl = uri;
                if (string.IsNullOrEmpty(code))
                {
                    ShowMessage("Kod alınıyor…", SystemColors.ControlText);
                    return;
                }
                lblCode.Font = codeFont;
                lblCode.ForeColor = SystemColors.ControlText;
                lblCode.Text = code;
                lnkUri.Text = uri ?? string.Empty;
                btnBrowser.Enabled = !string.IsNullOrEmpty(completeUrl);
                // For example, if code "AB12" is first seen with autoOpen on, it opens once and
                // becomes openedCode; later ticks showing "AB12" skip it.
                if (autoOpen && code != openedCode && code != ignoredCode)
                {
                    openedCode = code;
                    Ui.OpenUrl(completeUrl);
                }
                return;
            }
            if (state == "approved")
            {
                string name = store.WorkspaceName;
                ShowMessage(!string.IsNullOrEmpty(name) ? "Bağlandı: " + name : "Bağlandı", Color.ForestGreen);
                // The time is taken from the first approved tick. With 500 ms ticks, the form
                // closes on the first tick at least 3 seconds later, about six ticks on.
                if (approvedAt == null) approvedAt = DateTime.UtcNow;
                TimeSpan el = DateTime.UtcNow - approvedAt.Value;
                if (el.TotalSeconds >= 3) Close();
                return;
            }
            // Any other state, including unknown ones, counts as a failure. Only the generic
            // message adds the "error" text, for example a state of "failed" with error "timeout"
            // gives the message plus " timeout".
            string err = JsonHelper.Str(pairing, "error");
            string msg;
            if (state == "expired") msg = "Kodun süresi doldu.";
            else if (state == "denied") msg = "Bağlantı reddedildi.";
            else msg = "Bağlantı kurulamadı." + (!string.IsNullOrEmpty(err) ? " " + err : string.Empty);
            ShowMessage(msg, Color.Firebrick);
            btnNew.Visible = true;
        }
    }
}
