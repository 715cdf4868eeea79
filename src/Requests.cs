using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ValleVan
{
    /// <summary>
    /// control\requests\ isteği yazıcı. Dosya önce .tmp olarak yazılır, sonra aynı dizinde
    /// .json olarak yeniden adlandırılır; böylece yarım dosya okunmaz.
    /// </summary>
    internal static class Requests
    {
        private static readonly Random Rnd = new Random();
        /// <summary>
        /// Overwritten by every Write. Auth reads it right after its own Write to learn that
        /// request's id.
        /// </summary>
        public static string LastId; // verify_password yanıtı için

        public static string IsoNow()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>Önbellekteki yönetici şifresinin eklendiği istek türleri.</summary>
        private static readonly string[] PasswordTypes = { "pair", "unpair", "pause", "resume", "set_settings" };

        /// <returns>Yazılan dosyanın tam yolu.</returns>
        public static string Write(string type, Dictionary<string, object> extra)
        {
            // 32 hex characters without dashes.
            string id = Guid.NewGuid().ToString("N");
            LastId = id;

            Dictionary<string, object> obj = new Dictionary<string, object>();
            obj["id"] = id;
            obj["type"] = type;
            obj["created_at"] = IsoNow();
            if (extra != null)
                foreach (KeyValuePair<string, object> kv in extra)
                    obj[kv.Key] = kv.Value;
            // Parola: korumalı istek türlerine, önbellekte doğrulanmış şifre varsa otomatik eklenir.
            if (!obj.ContainsKey("password") && Array.IndexOf(PasswordTypes, type) >= 0)
            {
                string cached = Auth.Password;
                if (cached != null) obj["password"] = cached;
            }

            byte[] sfx = new byte[4];
            lock (Rnd) { Rnd.NextBytes(sfx); }
            // The name is the UTC time to the millisecond plus 8 random hex characters. Names sort
            // by creation time, and the suffix keeps requests from the same millisecond apart.
            string baseName = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture)
                + "-" + Pbkdf2.Hex(sfx);
            string tmpPath = Path.Combine(Paths.Requests, baseName + ".tmp");
            string finalPath = Path.Combine(Paths.Requests, baseName + ".json");

            // The requests directory is not created here. Write and Move failures propagate to the
            // caller, and Move throws if the target already exists.
            File.WriteAllText(tmpPath, JsonHelper.ToJson(obj), new UTF8Encoding(false));
            File.Move(tmpPath, finalPath); // aynı dizinde rename; .json olunca sunucu tüketir
            return finalPath;
        }

        /// <summary>Yeni yönetici şifresinin PBKDF2 özetini set_settings isteğiyle yazar.</summary>
        public static void SetPassword(string password)
        {
            Dictionary<string, object> extra = new Dictionary<string, object>();
            extra["admin_password"] = Pbkdf2.MakeHashObject(password);
            extra["admin_password_updated_at"] = IsoNow();
            Write("set_settings", extra);
        }
    }
}
