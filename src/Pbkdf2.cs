/*
 * Derives and checks admin password hashes with PBKDF2 over HMAC-SHA256. MakeHashObject salts and
 * hashes a new password into a dictionary holding the iteration count, a base64 salt and a base64
 * hash. Verify reads the same three keys back through JsonHelper, re-derives a hash with the
 * stored count and salt, and compares the bytes.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace ValleVan
{
    /// <summary>
    /// Yönetici şifresi özeti (PBKDF2-HMAC-SHA256, 120.000 tur):
    /// hash = PBKDF2-HMAC-SHA256(utf8(parola), tuz, 120000, 32 bayt); karşılaştırma constant-time.
    /// </summary>
    internal static class Pbkdf2
    {
        public const int Iterations = 120000;

        public static byte[] Derive(byte[] password, byte[] salt, int iterations, int dkLen)
        {
            // The password bytes are the HMAC key, so one keyed instance serves every block and
            // every round.
            using (HMACSHA256 mac = new HMACSHA256(password))
            {
                int hLen = 32;
                // Rounds up to whole 32-byte blocks. For dkLen 32 this is one block; for dkLen 40
                // it is two blocks, and the last 24 bytes of the second block are dropped when
                // copying out.
                int nBlocks = (dkLen + hLen - 1) / hLen;
                byte[] blocks = new byte[nBlocks * hLen];
                for (int i = 1; i <= nBlocks; i++)
                {
                    byte[] seed = new byte[salt.Length + 4];
                    Buffer.BlockCopy(salt, 0, seed, 0, salt.Length);
                    // The 1-based block index is appended big-endian after the salt, so block 1
                    // hashes the salt followed by the bytes 00 00 00 01.
                    seed[salt.Length] = (byte)(i >> 24);
                    seed[salt.Length + 1] = (byte)(i >> 16);
                    seed[salt.Length + 2] = (byte)(i >> 8);
                    seed[salt.Length + 3] = (byte)i;
                    byte[] lastHash = mac.ComputeHash(seed);
                    byte[] curHash = (byte[])lastHash.Clone();
                    // Each round hashes the previous round's output and XORs it into the running
                    // result. With iterations 1 (or less) this loop does not run, and the block is
                    // just the first HMAC.
                    for (int j = 1; j < iterations; j++)
                    {
                        lastHash = mac.ComputeHash(lastHash);
                        for (int k = 0; k < curHash.Length; k++)
                            curHash[k] ^= lastHash[k];
                    }
                    Buffer.BlockCopy(curHash, 0, blocks, (i - 1) * hLen, hLen);
                }
                byte[] output = new byte[dkLen];
                Buffer.BlockCopy(blocks, 0, output, 0, dkLen);
                return output;
            }
        }

        public static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < b.Length; i++)
                sb.Append(b[i].ToString("x2"));
            return sb.ToString();
        }

        /// <summary>PBKDF2-HMAC-SHA256 öz testi ("password","salt", c=1, 32 bayt).</summary>
        public static bool SelfTest()
        {
            byte[] dk = Derive(Encoding.UTF8.GetBytes("password"), Encoding.UTF8.GetBytes("salt"), 1, 32);
            // Runs a single round over fixed inputs and compares the hex of the result with a
            // stored expected value.
            return Hex(dk) == "120fb6cffcf8b32c43e7225256c4f837a86548c92ccc35480805987cb70be17b";
        }

        /// <summary>Ayarlar için {"pbkdf2_sha256": 120000, "salt": base64, "hash": base64}.</summary>
        public static Dictionary<string, object> MakeHashObject(string password)
        {
            // A fresh 16-byte random salt on each call means that hashing the same password twice
            // gives different objects.
            byte[] salt = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(salt);
            byte[] hash = Derive(Encoding.UTF8.GetBytes(password), salt, Iterations, 32);
            Dictionary<string, object> o = new Dictionary<string, object>();
            o["pbkdf2_sha256"] = Iterations;
            o["salt"] = Convert.ToBase64String(salt);
            o["hash"] = Convert.ToBase64String(hash);
            return o;
        }

        public static bool Verify(string password, object hashObj)
        {
            if (hashObj == null || password == null) return false;
            try
            {
                int it = JsonHelper.GetInt(hashObj, "pbkdf2_sha256", 0);
                string saltB64 = JsonHelper.Str(hashObj, "salt");
                string hashB64 = JsonHelper.Str(hashObj, "hash");
                // A missing key, a zero or negative count, or a count that is not a number rejects
                // the password without deriving anything.
                if (it <= 0 || saltB64 == null || hashB64 == null) return false;
                // Invalid base64 in either field throws, and the catch turns that into false.
                byte[] expected = Convert.FromBase64String(hashB64);
                // Derives exactly as many bytes as the stored hash decodes to, so a stored hash of
                // any length can be checked.
                byte[] derived = Derive(Encoding.UTF8.GetBytes(password), Convert.FromBase64String(saltB64), it, expected.Length);
                if (derived.Length != expected.Length) return false;
                int diff = 0;
                // ORs together every byte difference instead of returning at the first mismatch,
                // so the loop runs the same length wherever the bytes differ.
                for (int i = 0; i < derived.Length; i++)
                    diff |= derived[i] ^ expected[i];
                return diff == 0;
            }
            catch { return false; }
        }
    }
}
