/*
 * Confirms an admin password through the service. Verify writes a verify_password request, then
 * polls a private Store until last_request in state.json carries the same id. A confirmed password
 * is kept for five minutes and read back through Password.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ValleVan
{
    /// <summary>Doğrulanan yönetici parolasını 5 dk önbellekte tutar.</summary>
    internal static class Auth
    {
        private static string cached;
        private static DateTime cachedUntil = DateTime.MinValue;

        /// <summary>
        /// Returns null once the five-minute window has passed, so nothing has to clear the stored
        /// value.
        /// </summary>
        public static string Password { get { return DateTime.UtcNow < cachedUntil ? cached : null; } }

        /// <summary>Parolayı servise verify_password isteğiyle doğrulatır; yanıt için en fazla 8 sn bekler.</summary>
        public static bool Verify(string password)
        {
            if (string.IsNullOrEmpty(password)) return false;
            Dictionary<string, object> extra = new Dictionary<string, object>();
            extra["password"] = password;
            try { Requests.Write("verify_password", extra); }
            catch { return false; }
            // Read right after Write, because Write stores the id it generated in LastId.
            string id = Requests.LastId;
            DateTime deadline = DateTime.UtcNow.AddSeconds(8);
            Store local = new Store(); // ayrı Store; paylaşılan durum etkilenmesin
            while (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(250);
                local.Poll();
                object last = JsonHelper.Get(local.State, "last_request");
                // Older results left in the file have other ids and are skipped. If no match
                // arrives within 8 seconds, the answer is false.
                if (JsonHelper.Str(last, "id") == id)
                {
                    bool ok = JsonHelper.Bool(last, "ok", false);
                    if (ok) { cached = password; cachedUntil = DateTime.UtcNow.AddMinutes(5); }
                    return ok;
                }
            }
            return false;
        }
    }
}
