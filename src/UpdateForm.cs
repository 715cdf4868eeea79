/*
 * Waits for an update check to finish and shows the result. The constructor records the state's
 * current "update.checked_at"; once the form is shown, a 500 ms timer watches for that value to
 * change. A change means a new result, which ShowResult renders as an error, an available version
 * with notes and an install button, or up to date. After 30 seconds without a change it gives up.
 * Install writes an "install_update" request and disables the button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValleVan
{
    internal class UpdateForm : Form
    {
        private readonly Store store;
        private readonly Label lblMain;
        private readonly ProgressBar bar;
        private readonly TextBox txtNotes;
        private readonly Button btnInstall;
        private readonly Button btnClose;
        private readonly Timer timer;
        /// <summary>
        /// Baseline timestamp: a different checked_at value, including a change from null to a
        /// value, counts as a finished check.
        /// </summary>
        private readonly string prevChecked;
        private bool done;
        /// <summary>
        /// Set when the form is constructed, not when it is shown, so the 30-second limit counts
        /// from construction.
        /// </summary>
        private readonly DateTime started = DateTime.UtcNow;

        public UpdateForm(Store store)
        {
            this.store = store;
            prevChecked = JsonHelper.Str(JsonHelper.Get(store.State, "update"), "checked_at");

            Ui.Setup(this, "Dortevo Canlı - Güncelleme", 440, 130);

            lblMain = Ui.MakeLabel("Güncellemeler denetleniyor…", 16, 14, 408, 40);
            bar = new ProgressBar();
            bar.Left = 16; bar.Top = 58; bar.Width = 408; bar.Height = 16;
            bar.Style = ProgressBarStyle.Marquee;

            txtNotes = new TextBox();
            txtNotes.Multiline = true;
            txtNotes.ReadOnly = true;
            txtNotes.ScrollBars = ScrollBars.Vertical;
            txtNotes.Left = 16; txtNotes.Top = 60; txtNotes.Width = 408; txtNotes.Height = 110;
            txtNotes.Visible = false;

            btnInstall = Ui.MakeButton("İndir ve kur", 214, 90, 110);
            btnInstall.Visible = false;
            btnClose = Ui.MakeButton("Kapat", 334, 90, 90);

            btnInstall.Click += OnInstall;
            btnClose.Click += delegate { Close(); };
            CancelButton = btnClose;

            Controls.Add(lblMain);
            Controls.Add(bar);
            Controls.Add(txtNotes);
            Controls.Add(btnInstall);
            Controls.Add(btnClose);

            timer = new Timer();
            timer.Interval = 500;
            timer.Tick += delegate { Tick(); };
            FormClosed += delegate { timer.Stop(); timer.Dispose(); };
            // The timer starts only once the form is shown, so no result can arrive before the
            // window exists.
            Shown += delegate { timer.Start(); };
        }

        private void Tick()
        {
            // Once a result or timeout has been shown, later ticks do nothing, even though the
            // timer keeps running until the form closes.
            if (done) return;
            object u = JsonHelper.Get(store.State, "update");
            string checkedAt = JsonHelper.Str(u, "checked_at");
            if (checkedAt != prevChecked)
            {
                done = true;
                ShowResult(u);
            }
            else if ((DateTime.UtcNow - started).TotalSeconds > 30)
            {
                done = true;
                bar.Visible = false;
                // On timeout, a stopped service gets its own message; otherwise the user is told
                // to retry later.
                lblMain.Text = !store.ServiceRunning
                    ? "Hizmet çalışmıyor; güncelleme denetlenemedi."
                    : "Güncelleme denetimi zaman aşımına uğradı. Daha sonra tekrar deneyin.";
            }
        }

        private void ShowResult(object u)
        {
            bar.Visible = false;
            string error = JsonHelper.Str(u, "error");
            string current = JsonHelper.Str(u, "current");
            string latest = JsonHelper.Str(u, "latest");
            bool available = JsonHelper.Bool(u, "available", false);
            // An error takes precedence over "available", and a missing "available" flag counts as
            // up to date.
            if (!string.IsNullOrEmpty(error))
            {
                lblMain.Text = "Güncelleme denetlenemedi: " + error;
            }
            else if (available)
            {
                ClientSize = new Size(440, 240);
                lblMain.Text = string.Format("Yeni sürüm var: {0} (mevcut: {1})", latest, current);
                string notes = JsonHelper.Str(u, "notes");
                // Line endings are first collapsed to LF, then expanded to CRLF so the TextBox
                // breaks lines. For example, "a\nb\r\nc" becomes "a\r\nb\r\nc" with no doubled CR.
                txtNotes.Text = !string.IsNullOrEmpty(notes)
                    ? notes.Replace("\r\n", "\n").Replace("\n", "\r\n") : string.Empty;
                txtNotes.Visible = true;
                // Moves both buttons below the notes box, which spans 60 to 170 in the enlarged
                // 240-pixel client area.
                btnInstall.Top = 200; btnClose.Top = 200;
                btnInstall.Visible = true;
            }
            else
            {
                lblMain.Text = string.Format("Dortevo Canlı güncel (sürüm {0})", !string.IsNullOrEmpty(current) ? current : "?");
            }
        }

        private void OnInstall(object sender, EventArgs e)
        {
            // If the write fails, the button stays enabled so the user can try again.
            try { Requests.Write("install_update", null); }
            catch (Exception ex) { lblMain.Text = "İstek yazılamadı: " + ex.Message; return; }
            btnInstall.Enabled = false;
            lblMain.Text = "Güncelleme başlatıldı. Kurulum bitince Dortevo Canlı kendini yeniden başlatır.";
        }
    }
}
