/*
 * Reads values out of the loosely typed trees that JavaScriptSerializer produces: dictionaries for
 * objects, and object[] or ArrayList for lists. Each getter handles a missing key, a null
 * container or a value of the wrong type by returning null, an empty array or the caller's
 * default. Chained lookups such as Path therefore need no checks between levels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace ValleVan
{
    /// <summary>
    /// JSON okuma yardımcıları (sözlük/dizi/skaler). Değer bulunamazsa null ya da varsayılan döner.
    /// </summary>
    internal static class JsonHelper
    {
        private static readonly JavaScriptSerializer Ser = new JavaScriptSerializer();

        public static object Parse(string text) { return Ser.DeserializeObject(text); }
        public static string ToJson(object o) { return Ser.Serialize(o); }

        public static object Get(object d, string key)
        {
            Dictionary<string, object> x = d as Dictionary<string, object>;
            object v;
            // A container that is not a dictionary, such as a string or an array, is treated like
            // a missing key.
            return x != null && key != null && x.TryGetValue(key, out v) ? v : null;
        }

        public static object Path(object d, string k1, string k2) { return Get(Get(d, k1), k2); }

        public static string Str(object d, string key)
        {
            object v = Get(d, key);
            if (v == null) return null;
            string s = v as string;
            // Non-string values are formatted with the invariant culture, so the number 3 becomes
            // "3" and true becomes "True".
            return s != null ? s : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static bool Bool(object d, string key, bool def)
        {
            object v = Get(d, key);
            return v is bool ? (bool)v : def;
        }

        public static int GetInt(object d, string key, int def)
        {
            object v = Get(d, key);
            // Strings and booleans give the default instead of being converted. A number too large
            // for int makes Convert throw, and that also yields the default.
            if (v == null || v is bool || v is string) return def;
            try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); }
            catch { return def; }
        }

        public static object[] Arr(object d, string key)
        {
            object v = Get(d, key);
            object[] a = v as object[];
            if (a != null) return a;
            ArrayList al = v as ArrayList;
            // Anything that is neither array type, including null, gives an empty array, so
            // callers can loop over the result or take its Length without a null check.
            return al != null ? al.ToArray() : new object[0];
        }

        /// <summary>UTC zaman damgası; okunamazsa null.</summary>
        public static DateTime? Time(object d, string key)
        {
            string s = Str(d, key);
            if (string.IsNullOrEmpty(s)) return null;
            DateTime dt;
            // A value without zone information is taken as UTC, and a value with an offset is
            // shifted to UTC. Text that does not parse gives null.
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt))
                return dt;
            return null;
        }
    }
}
