/*
 * Runs the built tray exe with command-line switches and checks its exit code, what it printed and
 * the files it left under the test folder. Where the agent must answer, the test calls Agent()
 * before Exe and then polls the agent's state with Until.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace ValleVan
{
    /// <summary>The command-line jobs, through the built exe.</summary>
    public class CommandLineTests : TrayTest
    {
        [Fact]
        public void SelfTest_PrintsVectorOk()
        {
            Assert.Equal(0, Exe("/selftest"));
            Assert.Equal("PBKDF2 vector OK", Output.Trim());
        }

        [Fact]
        public void Request_WritesOneJsonUnderBaseWithTheGivenMembers()
        {
            Assert.Equal(0, Exe("/request", "check_update", "{\"reason\":\"menu\"}"));
            // The printed line is the path of the one request file, so a caller can find what was
            // written.
            Assert.Equal(Directory.GetFiles(Path.Combine(Dir, "control", "requests")).Single(), Output.Trim());
            Dictionary<string, object> r = Written().Single();
            Assert.Equal("check_update", r["type"]);
            Assert.Equal("menu", r["reason"]);
            // The id is 32 characters and created_at must parse as a time. Members given as JSON
            // on the command line sit beside them.
            Assert.Equal(32, ((string)r["id"]).Length);
            Assert.NotNull(JsonHelper.Time(r, "created_at"));
        }

        [Fact]
        public void SetPassword_AgentStoresIt()
        {
            Agent();
            // The agent accepts this first password without one, because it checks protected
            // requests only once it holds a hash.
            Assert.Equal(0, Exe("/setpassword", "abcd"));
            Assert.True(Until(AgentHasPassword));
        }

        [Fact]
        public void Password_IsCheckedByAgentAndAttachedToProtectedRequests()
        {
            Agent();
            Exe("/setpassword", "abcd");
            Assert.True(Until(AgentHasPassword));

            // A wrong password is reported, yet the pause is still written. The agent refuses it,
            // so last_request shows ok false.
            Exe("/password", "abce", "/request", "pause");
            Assert.StartsWith("password rejected", Output);
            Assert.True(Until(delegate { return JsonHelper.Str(AgentState("last_request"), "type") == "pause"; }));
            Assert.False(JsonHelper.Bool(AgentState("last_request"), "ok", true));

            Exe("/password", "abcd", "/request", "pause");
            Assert.StartsWith("password accepted", Output);
            Assert.True(Until(delegate { return (bool)AgentState("paused"); }));
        }

        [Fact]
        public void ScreenshotPairing_SavesPng()
        {
            State("'pairing':{'state':'pending','user_code':'ABCD-1234'}");
            string png = Path.Combine(Dir, "pairing.png");
            Assert.Equal(0, Exe("/screenshot-pairing", png));
            using (Image i = Image.FromFile(png))
            {
                Assert.Equal(ImageFormat.Png.Guid, i.RawFormat.Guid);
                Assert.Equal(new Size(540, 320), i.Size);
            }
        }
    }
}
