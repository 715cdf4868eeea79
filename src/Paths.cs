/*
 * Builds the fixed file locations shared with the service: a control folder holding state.json and
 * a requests directory, both under a machine-wide base, plus a per-user tray.json.
 */
using System;
using System.IO;

namespace ValleVan
{
    /// <summary>Sabit dosya yolları.</summary>
    internal static class Paths
    {
        /// <summary>
        /// Base is a writable field, and every derived path is recomputed from it each time it is
        /// read.
        /// </summary>
        public static string Base = @"C:\ProgramData\ValleVan";
        public static string Control { get { return Path.Combine(Base, @"control"); } }
        public static string State { get { return Path.Combine(Control, @"state.json"); } }
        public static string Requests { get { return Path.Combine(Control, @"requests"); } }

        // tray.json kullanıcının yerel uygulama verisindedir.
        public static string TrayJson
        {
            get
            {
                string lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(Path.Combine(lad, "ValleVan"), "tray.json");
            }
        }
    }
}
