/*
 * Dialogs for the machine's options and the admin password. SettingsForm reads each option's
 * starting value once and builds the layout downward, adding a running y offset. On save, it
 * gathers only the options that changed, plus any password change, into one "set_settings"
 * request. After a successful write it may ask the tray app to start the service or forget cached
 * admin auth, then closes. Any validation or write error stays on the form. OfferForm is a small
 * Yes/No dialog offering to set an admin password.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ValleVan
{
    internal class SettingsForm : Form
    {
        private readonly TrayApp app;
        private readonly Store store;
        private readonly CheckBox chkAuto;
        private readonly CheckBox chkUpd;
        private readonly CheckBox chkSnap;
        private readonly CheckBox chkLive;
        private readonly CheckBox chkRec;
        private readonly CheckBox chkBil;
        /// <summary>
        /// Starting values used as the baseline in OnSave. A key is sent only when its checkbox
        /// differs from its original value.
        /// </summary>
        private readonly bool origLive;
        private readonly bool origRec;
        private readonly bool origBil;
        private readonly TextBox txtCur;
        private readonly TextBox txtNew;
        private readonly TextBox txtNew2;
        private readonly CheckBox chkRemove;
        private readonly Label err;
        private readonly bool origAutostart;
        private readonly bool origAutoUpdate;
        private readonly bool hasPw;

        public SettingsForm(TrayApp app, Store store)
        {
            this.app = app;
            this.store = store;

            object s = store.Settings;
            // Each value comes first from store.Settings, then from the "settings" section of the
            // state, and finally defaults to true.
            origAutostart = JsonHelper.Bool(s, "autostart", JsonHelper.Bool(JsonHelper.Get(store.State, "settings"), "autostart", true));
            origAutoUpdate = JsonHelper.Bool(s, "auto_update", JsonHelper.Bool(JsonHelper.Get(store.State, "settings"), "auto_update", true));
            hasPw = store.HasAdminPassword;
            object ss = JsonHelper.Get(store.State, "settings");
            origLive = JsonHelper.Bool(s, "live_video", JsonHelper.Bool(ss, "live_video", true));
            origRec = JsonHelper.Bool(s, "recording", JsonHelper.Bool(ss, "recording", true));
            origBil = JsonHelper.Bool(s, "billiards", JsonHelper.Bool(ss, "billiards", true));

            // The height given here is only provisional; the final ClientSize is set from the last
            // y offset.
            Ui.Setup(this, "Dortevo Canlı - Ayarlar", 420, !hasPw ? 320 : 360);

            int y = 14;
            Label ml = Ui.MakeLabel("Bu bilgisayarın yaptıkları", 16, y, 380, 22);
            ml.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            Controls.Add(ml);
            y += 26;
            chkSnap = new CheckBox();
            chkSnap.Text = "Sunucu isteyince kameralardan tek kare fotoğraf gönder";
            // Always checked and disabled. It is never read in OnSave, so it cannot change any
            // setting.
            chkSnap.Left = 16; chkSnap.Top = y; chkSnap.Width = 380; chkSnap.Checked = true; chkSnap.Enabled = false;
            Controls.Add(chkSnap);
            y += 22;
            Label snapNote = Ui.MakeLabel("Kapatılamaz: Dortevo kameranın çalıştığını bununla anlar.", 34, y, 366, 20);
            snapNote.ForeColor = Color.DimGray;
            Controls.Add(snapNote);
            y += 26;
            chkLive = new CheckBox();
            chkLive.Text = "Canlı video gönder (İzleme Odası, yerel ağda izleme)";
            chkLive.Left = 16; chkLive.Top = y; chkLive.Width = 380; chkLive.Checked = origLive;
            Controls.Add(chkLive);
            y += 28;
            chkRec = new CheckBox();
            chkRec.Text = "Kayıt (İzleme Odası'nda Kaydet, kayıt işleri)";
            chkRec.Left = 16; chkRec.Top = y; chkRec.Width = 380; chkRec.Checked = origRec;
            Controls.Add(chkRec);
            y += 28;
            chkBil = new CheckBox();
            chkBil.Text = "Bilardo takibi (topları tarayıp anlar, yalnız veri gönderir)";
            chkBil.Left = 16; chkBil.Top = y; chkBil.Width = 380; chkBil.Checked = origBil;
            Controls.Add(chkBil);
            y += 38;
            Label gl = Ui.MakeLabel("Genel", 16, y, 380, 22);
            gl.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            Controls.Add(gl);
            y += 26;
            chkAuto = new CheckBox();
            chkAuto.Text = "Bilgisayar açılınca başlat";
            chkAuto.Left = 16; chkAuto.Top = y; chkAuto.Width = 380; chkAuto.Checked = origAutostart;
            y += 28;
            chkUpd = new CheckBox();
            chkUpd.Text = "Güncellemeleri otomatik kur";
            chkUpd.Left = 16; chkUpd.Top = y; chkUpd.Width = 380; chkUpd.Checked = origAutoUpdate;
            y += 38;

            Label pl = Ui.MakeLabel(!hasPw ? "Yönetici şifresi belirle" : "Yönetici şifresini değiştir", 16, y, 380, 22);
            pl.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            y += 26;
            // Stays null when no password exists. OnSave reads it only under hasPw, so it is never
            // dereferenced in that case.
            txtCur = null;
            if (hasPw)
            {
                Controls.Add(Ui.MakeLabel("Mevcut şifre", 16, y + 3, 130, 22));
                txtCur = new TextBox();
                txtCur.Left = 150; txtCur.Top = y; txtCur.Width = 250; txtCur.UseSystemPasswordChar = true;
                Controls.Add(txtCur);
                y += 32;
            }
            Controls.Add(Ui.MakeLabel("Yeni şifre", 16, y + 3, 130, 22));
            txtNew = new TextBox();
            txtNew.Left = 150; txtNew.Top = y; txtNew.Width = 250; txtNew.UseSystemPasswordChar = true;
            Controls.Add(txtNew);
            y += 32;
            Controls.Add(Ui.MakeLabel("Yeni şifre (tekrar)", 16, y + 3, 130, 22));
            txtNew2 = new TextBox();
            txtNew2.Left = 150; txtNew2.Top = y; txtNew2.Width = 250; txtNew2.UseSystemPasswordChar = true;
            Controls.Add(txtNew2);
            y += 32;
            chkRemove = new CheckBox();
            chkRemove.Text = "Şifreyi kaldır";
            chkRemove.Left = 16; chkRemove.Top = y; chkRemove.Width = 380;
            // Hidden when there is no password, and OnSave also requires hasPw for removal, so a
            // hidden box can never request removal.
            chkRemove.Visible = hasPw;
            if (hasPw) y += 28;
            err = Ui.MakeLabel(string.Empty, 16, y, 384, 22);
            err.ForeColor = Color.Firebrick;
            y += 28;
            Button ok = Ui.MakeButton("Kaydet", 210, y, 90);
            Button cc = Ui.MakeButton("İptal", 310, y, 90);

            ok.Click += OnSave;
            cc.Click += delegate { Close(); };
            AcceptButton = ok;
            CancelButton = cc;
            // The buttons sit at the final y, and 44 more pixels hold their 30-pixel height plus a
            // margin.
            ClientSize = new Size(420, y + 44);
            Controls.Add(chkAuto);
            Controls.Add(chkUpd);
            Controls.Add(pl);
            Controls.Add(chkRemove);
            Controls.Add(err);
            Controls.Add(ok);
            Controls.Add(cc);
        }

        /// <summary>
        /// Gathers changes into one dictionary and writes it in a single request. Each error return
        /// leaves the form open with the message in err.
        /// </summary>
        private void OnSave(object sender, EventArgs e)
        {
            Dictionary<string, object> pending = new Dictionary<string, object>();
            if (chkAuto.Checked != origAutostart) pending["autostart"] = chkAuto.Checked;
            if (chkUpd.Checked != origAutoUpdate) pending["auto_update"] = chkUpd.Checked;
            if (chkLive.Checked != origLive) pending["live_video"] = chkLive.Checked;
            if (chkRec.Checked != origRec) pending["recording"] = chkRec.Checked;
            if (chkBil.Checked != origBil) pending["billiards"] = chkBil.Checked;
            // Typing in either new-password box counts as an intent to set a password, so a single
            // filled box still reaches the mismatch check.
            bool wantSet = txtNew.Text.Length > 0 || txtNew2.Text.Length > 0;
            bool wantRemove = hasPw && chkRemove.Checked;
            if (wantSet && wantRemove)
            {
                err.Text = "Hem yeni şifre hem de kaldırma seçilemez.";
                return;
            }
            if (wantSet || wantRemove)
            {
                // Both setting and removing need the current password when one exists. When none
                // exists, setting needs no check.
                if (hasPw && !Auth.Verify(txtCur.Text))
                {
                    err.Text = "Mevcut şifre yanlış.";
                    return;
                }
                if (wantSet)
                {
                    if (txtNew.Text != txtNew2.Text) { err.Text = "Yeni şifreler aynı değil."; return; }
                    // The match check runs before the length check. For example, "abc" typed twice
                    // fails on length, while "abcd" and "abce" fail as a mismatch.
                    if (txtNew.Text.Length < 4) { err.Text = "Şifre en az 4 karakter olmalı."; return; }
                    pending["admin_password"] = Pbkdf2.MakeHashObject(txtNew.Text);
                    pending["admin_password_updated_at"] = Requests.IsoNow();
                }
                else
                {
                    // A null value together with a fresh timestamp requests removal of the
                    // password.
                    pending["admin_password"] = null;
                    pending["admin_password_updated_at"] = Requests.IsoNow();
                }
            }
            // If nothing changed, no request is written and the form simply closes.
            if (pending.Count > 0)
            {
                // Writes nothing else and starts nothing if the request cannot be written.
                try { Requests.Write("set_settings", pending); }
                catch (Exception ex) { err.Text = "İstek yazılamadı: " + ex.Message; return; }
                // Starts the service only when autostart was just switched on and the service is
                // not running.
                if (pending.ContainsKey("autostart") && chkAuto.Checked && !store.ServiceRunning)
                    app.StartServiceTask();
                if (wantSet || wantRemove)
                    app.ForgetAdminAuth();
            }
            Close();
        }
    }

    /// <summary>
    /// The buttons' DialogResult values close the form with Yes or No when it is shown modally, and
    /// Enter and Esc map to the same two buttons.
    /// </summary>
    internal class OfferForm : Form
    {
        public OfferForm()
        {
            Ui.Setup(this, "Dortevo Canlı", 400, 150);
            Label t = Ui.MakeLabel("Ayarları ve yayını başkalarının değiştirmesini önlemek için bir yönetici şifresi belirleyebilirsiniz.", 16, 14, 368, 56);
            Button yes = Ui.MakeButton("Yönetici şifresi belirleyin", 16, 100, 190);
            Button no = Ui.MakeButton("Şimdi değil", 216, 100, 100);
            yes.DialogResult = DialogResult.Yes;
            no.DialogResult = DialogResult.No;
            Controls.Add(t);
            Controls.Add(yes);
            Controls.Add(no);
            AcceptButton = yes;
            CancelButton = no;
            ShowInTaskbar = false;
            TopMost = true;
        }
    }
}
