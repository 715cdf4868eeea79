/*
 * Holds the last good copy of state.json and its settings section. Each Poll re-reads the file and
 * replaces State only when the file parses to a JSON object, so a failed or malformed read keeps
 * the previous state. The properties derive status flags from whatever State and Settings hold at
 * the moment they are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ValleVan
{
    /// <summary>Servisin yazdığı state.json'dan okunan durum.</summary>
    internal class Store
    {
        public object State;
        public object Settings;

        public Store() { }

        private static object ReadJson(string path)
        {
            // Sharing read, write and delete lets the file be opened while another process holds
            // it open for writing or is replacing it.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete))
            using (StreamReader sr = new StreamReader(fs, new UTF8Encoding(false), true))
            {
                object o = JsonHelper.Parse(sr.ReadToEnd());
                // A top-level array or scalar counts as no state, and Poll leaves State unchanged.
                return o is Dictionary<string, object> ? o : null;
            }
        }

        public void Poll()
        {
            try
            {
                object s = ReadJson(Paths.State);
                if (s != null) State = s;
            }
            catch { }
            // Settings likewise keeps the last value from any state that had a settings entry.
            object st = JsonHelper.Get(State, "settings");
            if (st != null) Settings = st;
        }

        /// <summary>Son 20 sn içinde güncellendiyse hizmet çalışıyor sayılır.</summary>
        public bool ServiceRunning
        {
            get
            {
                if (State == null) return false;
                DateTime? u = JsonHelper.Time(State, "updated_at");
                // A missing, unparsable or older-than-20-seconds updated_at means the service is
                // not running. A timestamp in the future counts as running.
                return u != null && (DateTime.UtcNow - u.Value).TotalSeconds <= 20;
            }
        }

        public bool Paired { get { return JsonHelper.Bool(State, "paired", false); } }
        public bool Paused { get { return JsonHelper.Bool(State, "paused", false); } }
        public bool HasAdminPassword { get { return JsonHelper.Bool(Settings, "has_admin_password", false); } }
        public string WorkspaceName
        {
            get { return JsonHelper.Str(JsonHelper.Get(State, "station"), "workspace_name"); }
        }
    }
}
