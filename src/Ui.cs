/*
 * Shared helpers for building and behaving like the app's fixed-size dialogs. MakeLabel and
 * MakeButton create controls at absolute positions using one shared font. Setup gives a form its
 * title, size, border, centering and icon. OpenUrl launches only http and https links.
 * PasswordPromptForm asks for the admin password and closes with OK only when Auth.Verify accepts
 * the text.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace ValleVan
{
    internal static class Ui
    {
        /// <summary>
        /// A single Font instance shared by every form and control that uses it, so it must not be
        /// disposed by any of them.
        /// </summary>
        public static Font Normal = new Font("Segoe UI", 9.5f);

        public static Label MakeLabel(string text, int x, int y, int w, int h)
        {
            Label l = new Label();
            l.Text = text;
            l.Left = x;
            l.Top = y;
            l.Width = w;
            l.Height = h;
            l.Font = Normal;
            return l;
        }

        public static Button MakeButton(string text, int x, int y, int w)
        {
            Button b = new Button();
            b.Text = text;
            b.Left = x;
            b.Top = y;
            b.Width = w;
            // All buttons have the same 30-pixel height, which the callers' layouts assume.
            b.Height = 30;
            b.Font = Normal;
            b.UseVisualStyleBackColor = true;
            return b;
        }

        public static void Setup(Form f, string title, int w, int h)
        {
            f.Text = title;
            f.Font = Normal;
            // Sets the client area, not the outer window, so w and h exclude the title bar and
            // borders.
            f.ClientSize = new Size(w, h);
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            f.StartPosition = FormStartPosition.CenterScreen;
            f.Icon = TrayApp.AppIcon;
        }

        public static void OpenUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            try
            {
                if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    Process.Start(url);
            }
            catch (Exception) { }
        }
    }

    internal class PasswordPromptForm : Form
    {
        private readonly TextBox txt;
        private readonly Label err;
        private readonly object hashObj;

        public PasswordPromptForm(object hashObj, string reason)
        {
            this.hashObj = hashObj;
            Ui.Setup(this, "Yönetici şifresi", 360, 150);

            Controls.Add(Ui.MakeLabel(reason, 14, 12, 330, 20));
            txt = new TextBox();
            txt.Left = 14; txt.Top = 38; txt.Width = 330;
            txt.UseSystemPasswordChar = true;
            Controls.Add(txt);
            err = Ui.MakeLabel(string.Empty, 14, 66, 330, 20);
            err.ForeColor = Color.Firebrick;
            Controls.Add(err);

            Button okb = Ui.MakeButton("Tamam", 164, 100, 85);
            Button cb = Ui.MakeButton("İptal", 259, 100, 85);
            cb.DialogResult = DialogResult.Cancel;
            okb.Click += OnOk;
            Controls.Add(okb);
            Controls.Add(cb);
            AcceptButton = okb;
            CancelButton = cb;
            ShowInTaskbar = false;
            TopMost = true;
        }

        /// <summary>
        /// A wrong password clears the box and keeps the dialog open for another try. Cancel, or
        /// closing the window, is the only way out without OK.
        /// </summary>
        private void OnOk(object sender, EventArgs e)
        {
            if (Auth.Verify(txt.Text))
            {
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                err.Text = "Şifre yanlış.";
                txt.Clear();
                txt.Focus();
            }
        }
    }
}
