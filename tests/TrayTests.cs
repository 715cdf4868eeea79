/*
 * Drives the running tray through its menu items and forms, mostly against the test agent, which
 * shares the requests folder and state.json with the tray. Each test clicks a menu item, finds the
 * form that opens, and polls with Until for the text, balloon or agent state the request should
 * bring. Answer is called before the click that opens a form, to say how that form is handled when
 * it shows.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;

namespace ValleVan
{
    /// <summary>The tray's jobs, each through its menu and windows, with the agent stand-in where it takes part.</summary>
    public class TrayTests : TrayTest
    {
        [Fact]
        public void Start_KeepsTrayRunningPastItsVersionCheck()
        {
            // The check every 10 s finds the exe on disk unchanged and leaves the tray running.
            using (Process p = Start())
                Assert.False(p.WaitForExit(11000));
        }

        [Fact]
        public void Status_ShowsAgentState()
        {
            Agent();
            Tray();
            // A fresh agent is unpaired with no pairing under way, which shows as orange. In
            // WindowTests, last_error brings red instead.
            Assert.Equal("Bağlı değil", Status);
            Assert.Equal("Bağlı değil", Icon.Text);
            Assert.Equal(Orange.ToArgb(), IconColor.ToArgb());
        }

        [Fact]
        public void Open_FollowsOpenUrl()
        {
            State("'paired':true");
            Tray();
            // With paired set but no open_url the item stays off. It turns on once the URL
            // appears.
            Assert.False(Menu("Dortevo'da aç").Enabled);
            State("'paired':true,'open_url':'http://127.0.0.1:1/station'");
            Assert.True(Until(delegate { return Menu("Dortevo'da aç").Enabled; }));
            Menu("Dortevo'da aç").PerformClick();
        }

        [Fact]
        public void Pair_ShowsCodeUntilApprovedThenRepairAsksPassword()
        {
            // /workspace sets the name the agent's approve page stores as workspace_name, which
            // the form, the balloon and the status then show.
            Agent("/workspace", "Salon A");
            Tray();
            Menu("Hesaba bağla").PerformClick();
            PairingForm f = Open<PairingForm>();
            string code = null;
            Assert.True(Until(delegate { code = JsonHelper.Str(AgentState("pairing"), "user_code"); return code != null && Find(f, code) != null; }));
            // The approve link of the page behind verification_uri_complete.
            using (WebClient w = new WebClient())
            {
                // The page behind verification_uri_complete links to /approve with the same code.
                // Loading that link marks the pairing approved and the agent paired.
                Assert.Contains("/approve?code=" + code, w.DownloadString(JsonHelper.Str(AgentState("pairing"), "verification_uri_complete")));
                w.DownloadString("http://127.0.0.1:" + Port + "/approve?code=" + code);
            }
            Assert.True(Until(delegate { return Find(f, "Bağlandı: Salon A") != null; }));
            Assert.True(Until(delegate { return Balloon("Dortevo hesabına bağlandı: Salon A"); }));
            // The agent reports no cameras and a live_count of 0, hence the two zeros.
            Assert.Equal("Bağlı: Salon A · 0 kamera · 0 canlı", Status);
            Assert.True(Until(delegate { return f.IsDisposed; }, 5));

            Requests.SetPassword("abcd");
            Assert.True(Until(delegate { return App.Store.HasAdminPassword; }));
            // Once paired, the item reads "Yeniden bağla" and needs the admin password. Closing
            // the prompt unanswered must open no pairing form.
            Answer<PasswordPromptForm>(delegate (PasswordPromptForm p) { p.Close(); });
            Menu("Yeniden bağla").PerformClick();
            Assert.Null(Open<PairingForm>());
        }

        [Fact]
        public void Update_ShowsNewVersionAndInstallsIt()
        {
            // The agent starts at 1.0.0, so a latest of 2.0.0 makes check_update report an update
            // with these notes. Installing moves the version to 2.0.0, which the balloon shows.
            Agent("/latest", "2.0.0", "/notes", "Daha hızlı");
            Tray();
            Menu("Güncellemeleri denetle").PerformClick();
            UpdateForm f = Open<UpdateForm>();
            Assert.True(Until(delegate { return Find(f, "Yeni sürüm var: 2.0.0 (mevcut: 1.0.0)") != null; }));
            Assert.NotNull(Find(f, "Daha hızlı"));
            Click(f, "İndir ve kur");
            Assert.True(Until(delegate { return Balloon("Dortevo Canlı 2.0.0 sürümüne güncellendi"); }));
        }

        [Fact]
        public void Settings_StartsAgentTaskWhenAutostartTurnsOnWhileAgentDown()
        {
            // A state 30 s old makes the agent count as down, with autostart off.
            State("'settings':{'autostart':false}", 30);
            // These are set before Tray(), so whatever the tray runs to start the agent task uses
            // this test's folder and a free port.
            Environment.SetEnvironmentVariable("PATH", Root + "/stubs:" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("AGENT_BASE", Dir);
            Environment.SetEnvironmentVariable("AGENT_PORT", FreePort().ToString());
            Tray();
            Menu("Ayarlar").PerformClick();
            SettingsForm f = Open<SettingsForm>();
            ((CheckBox)Find(f, "Bilgisayar açılınca başlat")).Checked = true;
            Click(f, "Kaydet");
            Assert.True(f.IsDisposed);
            // The set_settings request waits in the requests folder until the started agent reads
            // it. Both must therefore hold before autostart shows true.
            Assert.True(Until(delegate { return JsonHelper.Str(AgentState("last_request"), "type") == "set_settings" && AgentUp(); }));
            Assert.True(JsonHelper.Bool(AgentState("settings"), "autostart", false));
        }

        [Fact]
        public void Pause_AndResumeFollowAgent()
        {
            Agent();
            Tray();
            Menu("Yayını duraklat").PerformClick();
            Assert.True(Until(delegate { return Status == "Duraklatıldı"; }));
            Menu("Yayını sürdür").PerformClick();
            // After resuming, the item is back to pause and the status falls back to the unpaired
            // text.
            Assert.True(Until(delegate { return Menu("Yayını duraklat") != null && Status == "Bağlı değil"; }));
        }

        [Fact]
        public void Exit_EndsTray()
        {
            State("'paired':false");
            Tray();
            bool ended = false;
            // The handler goes in before the click because the assertion right after PerformClick
            // needs the event already raised.
            App.ThreadExit += delegate { ended = true; };
            Menu("Çıkış").PerformClick();
            Assert.True(ended);
        }

        [Fact]
        public void AdminGuard_AsksOnceIn5Minutes()
        {
            Agent();
            Requests.SetPassword("abcd");
            Assert.True(Until(AgentHasPassword));
            Tray();
            string wrong = null;
            // The same prompt first gets a wrong password, whose red error text is kept, and then
            // the right one, which lets settings open.
            Answer<PasswordPromptForm>(delegate (PasswordPromptForm p)
            {
                TextBox t = p.Controls.OfType<TextBox>().Single();
                t.Text = "abce";
                Click(p, "Tamam");
                wrong = p.Controls.OfType<Label>().Single(l => l.ForeColor == Color.Firebrick).Text;
                t.Text = "abcd";
                Click(p, "Tamam");
            });
            Menu("Ayarlar").PerformClick();
            Assert.Equal("Şifre yanlış.", wrong);
            Open<SettingsForm>().Close();
            // Within 5 minutes pause asks no more; a prompt would be closed unanswered and nothing paused.
            Answer<PasswordPromptForm>(delegate (PasswordPromptForm p) { p.Close(); });
            Menu("Yayını duraklat").PerformClick();
            Assert.True(Until(delegate { return Status == "Duraklatıldı"; }));
        }

        [Fact]
        public void FirstRunOffer_OpensSettingsOncePerUser()
        {
            // Deleting tray.json makes this the user's first run. With no admin password the offer
            // appears, and its button opens settings.
            System.IO.File.Delete(Paths.TrayJson);
            State("'settings':{'has_admin_password':false}");
            Answer<OfferForm>(delegate (OfferForm o) { Click(o, "Yönetici şifresi belirleyin"); });
            Tray();
            Assert.True(Until(delegate { return Open<SettingsForm>() != null; }));
            Open<SettingsForm>().Close();
            bool offered = false;
            Answer<OfferForm>(delegate (OfferForm o) { offered = true; o.Close(); });
            // Nothing is cleared before the second start, so the offer must not return. Two
            // seconds without it passes.
            Tray();
            Until(delegate { return offered; }, 2);
            Assert.False(offered);
        }
    }
}
