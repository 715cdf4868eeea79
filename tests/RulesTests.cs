/*
 * Checks the helpers the tray rests on: Pbkdf2 derivation and hash objects, JsonHelper's strict
 * reads, and how Store reads state.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace ValleVan
{
    /// <summary>The hashing, JSON and state rules that the jobs rest on.</summary>
    public class RulesTests : TrayTest
    {
        [Fact]
        public void Pbkdf2_DerivesTwoBlocksOfPublishedVector()
        {
            // Forty bytes take the derivation past its first block, so the expected hex also
            // checks how blocks are numbered and joined.
            byte[] dk = Pbkdf2.Derive(Encoding.UTF8.GetBytes("passwordPASSWORDpassword"),
                Encoding.UTF8.GetBytes("saltSALTsaltSALTsaltSALTsaltSALTsalt"), 4096, 40);
            Assert.Equal("348c89dbcbd32b2f32d814b8116e84cf2b17347ebc1800181c4e2a1fb8dd53e1c635518c7dac47e9", Pbkdf2.Hex(dk));
        }

        [Fact]
        public void Pbkdf2_VerifiesOwnHashOnly()
        {
            Dictionary<string, object> h = Pbkdf2.MakeHashObject("abcd");
            // The hash object must still verify after a JSON round trip. A salt that is not
            // Base64, or a count given as a string, gives false rather than an exception.
            Assert.True(Pbkdf2.Verify("abcd", JsonHelper.Parse(JsonHelper.ToJson(h))));
            Assert.False(Pbkdf2.Verify("abce", h));
            h["salt"] = "not base64!";
            Assert.False(Pbkdf2.Verify("abcd", h));
            Assert.False(Pbkdf2.Verify("abcd", JsonHelper.Parse("{\"pbkdf2_sha256\":\"120000\",\"salt\":\"\",\"hash\":\"\"}")));
        }

        [Fact]
        public void JsonHelper_ReadsWithoutCoercion()
        {
            object o = JsonHelper.Parse("{\"n\":\"5\",\"a\":{},\"t\":\"2026-01-01T12:00:00+02:00\"}");
            // "5" is a string, so GetInt returns the default -1 rather than 5. 12:00 at +02:00
            // comes back as 10:00 with Kind Utc.
            Assert.Equal(-1, JsonHelper.GetInt(o, "n", -1));
            Assert.Empty(JsonHelper.Arr(o, "a"));
            Assert.Empty(JsonHelper.Arr(o, "missing"));
            Assert.Equal(new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc), JsonHelper.Time(o, "t"));
            Assert.Equal(DateTimeKind.Utc, JsonHelper.Time(o, "t").Value.Kind);
        }

        [Fact]
        public void Store_CountsAgentDownAfter20sAndKeepsLastGoodState()
        {
            Store s = new Store();
            // The second argument ages the state: 25 s old counts the agent as down and 5 s old as
            // running. A half-written file afterwards leaves the last good state in place.
            State("'paired':true", 25);
            s.Poll();
            Assert.False(s.ServiceRunning);
            State("'paired':true", 5);
            s.Poll();
            Assert.True(s.ServiceRunning);
            File.WriteAllText(Paths.State, "{\"paired\":fal");
            s.Poll();
            Assert.True(s.Paired);
        }
    }
}
