/*
 * Checks how the tray turns state.json into status text and icon colour, that it ends at once when
 * autostart is off, and how the pairing, update and settings forms handle failures. Most tests
 * write state.json directly with State, so no agent runs. The password test starts one to hold the
 * hash.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ValleVan
{
    /// <summary>The rules and error paths of the tray's status, start and windows.</summary>
    public class WindowTests : TrayTest
    {
        /// <summary>
        /// Waits for the status text, passing the current text as the failure message, then
        /// requires the icon colour to match exactly by ARGB.
        /// </summary>
        private void Shows(string status, Color color)
        {
            Assert.True(Until(delegate { return Status == status; }), Status);
            Assert.Equal(color.ToArgb(), IconColor.ToArgb());
        }

        [Fact]
        public void Status_ColourFollowsEachState()
        {
            Color red = Color.FromArgb(214, 48, 49);
            // An old state shows the service as down even while paired. Standby, pause,
            // last_error, a pending code, a healthy station and a camera in error then each give
            // their own text and colour.
            State("'paired':true", 25);
            Tray();
            Shows("Hizmet çalışmıyor", Color.Gray);
            State("'paired':true,'standby':{'active_hostname':'KASA-PC'}");
            Shows("Yedek: salonu şu an KASA-PC yönetiyor", Color.FromArgb(48, 135, 206));
            State("'paused':true");
            Shows("Duraklatıldı", Color.Gray);
            State("'last_error':'kamera yok'");
            Shows("Bağlı değil", red);
            // A pending code turns red into orange and adds a suffix, even with last_error still
            // set.
            State("'last_error':'kamera yok','pairing':{'state':'pending'}");
            Shows("Bağlı değil · onay bekleniyor", Orange);
            State("'paired':true,'station':{'workspace_name':'Salon A'},'cameras':[{},{}],'live_count':1");
            Shows("Bağlı: Salon A · 2 kamera · 1 canlı", Color.FromArgb(46, 160, 67));
            // One camera in state error turns a paired station red, and a missing workspace name
            // shows as a dash.
            State("'paired':true,'cameras':[{'state':'error'}]");
            Shows("Bağlı: - · 1 kamera · 0 canlı", red);
        }

        [Fact]
        public void TrayStart_EndsAtOnceWhenAutostartOff()
        {
            State("'settings':{'autostart':false}");
            using (Process p = Start("/tray"))
            {
                Assert.True(p.WaitForExit(5000));
                Assert.Equal(0, p.ExitCode);
            }
        }

        [Fact]
        public void Pairing_FailuresOfferNewCode()
        {
            State("'paired':false");
            Tray();
            Menu("Hesaba bağla").PerformClick();
            PairingForm f = Open<PairingForm>();
            // The form shows a waiting text until the state carries a code.
            Assert.NotNull(Find(f, "Kod alınıyor…"));
            State("'pairing':{'state':'expired'}");
            Assert.True(Until(delegate { return Find(f, "Kodun süresi doldu.") != null && Find(f, "Yeni kod al").Visible; }));
            Click(f, "Yeni kod al");
            // There are two pair requests in all: one from the menu and one from the button.
            Assert.Equal(new[] { "pair", "pair" }, Written().Select(r => r["type"]));
            State("'pairing':{'state':'denied'}");
            Assert.True(Until(delegate { return Find(f, "Bağlantı reddedildi.") != null && Find(f, "Yeni kod al").Visible; }));
            State("'pairing':{'state':'error','error':'sunucuya ulaşılamadı'}");
            // The agent's error text follows the fixed message.
            Assert.True(Until(delegate { return Find(f, "Bağlantı kurulamadı. sunucuya ulaşılamadı") != null; }));
        }

        private UpdateForm CheckUpdate()
        {
            Menu("Güncellemeleri denetle").PerformClick();
            return Open<UpdateForm>();
        }

        [Fact]
        public void Update_ShowsUpToDateErrorAndTimeout()
        {
            // Every step writes a different checked_at, so each answer differs from the update
            // already present when the form opened.
            State("'update':{'checked_at':'1'}");
            Tray();
            UpdateForm f = CheckUpdate();
            State("'update':{'checked_at':'2','current':'1.0.0','available':false}");
            Assert.True(Until(delegate { return Find(f, "Dortevo Canlı güncel (sürüm 1.0.0)") != null; }));
            f.Close();
            f = CheckUpdate();
            State("'update':{'checked_at':'3','error':'ağ yok'}");
            Assert.True(Until(delegate { return Find(f, "Güncelleme denetlenemedi: ağ yok") != null; }));
            f.Close();
            // The agent stops answering.
            f = CheckUpdate();
            // No state is written any more, so the form must give up on its own. Up to 35 s is
            // allowed for that.
            Assert.True(Until(delegate { return Find(f, "Hizmet çalışmıyor; güncelleme denetlenemedi.") != null; }, 35));
        }

        [Fact]
        public void Settings_SendsOnlyChangedSwitchesInOneRequest()
        {
            State("'settings':{'live_video':true,'recording':false}");
            Tray();
            Menu("Ayarlar").PerformClick();
            SettingsForm f = Open<SettingsForm>();
            ((CheckBox)Find(f, "Canlı video gönder (İzleme Odası, yerel ağda izleme)")).Checked = false;
            Click(f, "Kaydet");
            Dictionary<string, object> r = Written().Single();
            // Only the switch that changed is sent, beside id, type and created_at; recording,
            // left false, is absent. Assert.Equal on the key sequence also checks their order.
            Assert.Equal(new[] { "id", "type", "created_at", "live_video" }, r.Keys);
            Assert.Equal(false, r["live_video"]);
        }

        [Fact]
        public void Settings_RefusesBadPasswordChanges()
        {
            Agent();
            Requests.SetPassword("abcd");
            Assert.True(Until(AgentHasPassword));
            // The prompt is answered with the right password so that settings opens.
            Answer<PasswordPromptForm>(delegate (PasswordPromptForm p) { p.Controls.OfType<TextBox>().Single().Text = "abcd"; Click(p, "Tamam"); });
            Tray();
            Menu("Ayarlar").PerformClick();
            SettingsForm f = Open<SettingsForm>();
            TextBox[] t = f.Controls.OfType<TextBox>().ToArray();
            Label err = f.Controls.OfType<Label>().Single(l => l.ForeColor == Color.Firebrick);
            // Each row gives the current, new and repeated password, whether removal is ticked,
            // and the error expected, one rule per row.
            string[][] cases =
            {
                new[] { "abcd", "efgh", "efgh", "remove", "Hem yeni şifre hem de kaldırma seçilemez." },
                new[] { "abce", "efgh", "efgh", "", "Mevcut şifre yanlış." },
                new[] { "abcd", "efgh", "efgi", "", "Yeni şifreler aynı değil." },
                new[] { "abcd", "efg", "efg", "", "Şifre en az 4 karakter olmalı." },
            };
            foreach (string[] c in cases)
            {
                t[0].Text = c[0]; t[1].Text = c[1]; t[2].Text = c[2];
                ((CheckBox)Find(f, "Şifreyi kaldır")).Checked = c[3] == "remove";
                Click(f, "Kaydet");
                Assert.Equal(c[4], err.Text);
            }
            // No case may save, so the form stays open.
            Assert.False(f.IsDisposed);
        }
    }
}
