// Stand-in for the agent service (the "ValleVan Agent" scheduled task) that the tray talks to.
// It drives no cameras and reaches no account: it does the file protocol for real (control/state.json,
// control/requests/) and serves a small page on 127.0.0.1 in place of the account website.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace AgentStub
{
    internal static class Agent
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static readonly string[] Protected = { "pair", "unpair", "pause", "resume", "set_settings" };
        private static readonly string[] Switches = { "autostart", "auto_update", "live_video", "recording", "billiards" };
        private static readonly object Gate = new object();
        private static string baseDir = ".", workspace = "Salon", latest, notes;
        private static int port = 8765, codeTtl = 600;
        // What agent.json keeps across restarts: settings, admin_password, paired, paused, workspace_name, pairing, version.
        private static Dictionary<string, object> data;
        private static object update, lastRequest;
        private static string kept;

        private static void Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i++)
            {
                string a = args[i].ToLowerInvariant();
                if (a == "/base") baseDir = args[++i];
                else if (a == "/port") port = int.Parse(args[++i]);
                else if (a == "/workspace") workspace = args[++i];
                else if (a == "/latest") latest = args[++i];
                else if (a == "/notes") notes = args[++i];
                else if (a == "/code-ttl") codeTtl = int.Parse(args[++i]);
            }
            string requests = Path.Combine(baseDir, "control", "requests");
            Directory.CreateDirectory(requests);
            string saved = Path.Combine(baseDir, "agent.json");
            data = File.Exists(saved) ? Json.DeserializeObject(File.ReadAllText(saved)) as Dictionary<string, object> : null;
            if (data == null)
            {
                Dictionary<string, object> settings = new Dictionary<string, object>();
                foreach (string s in Switches) settings[s] = true;
                data = new Dictionary<string, object>();
                data["settings"] = settings;
                data["paired"] = false;
                data["paused"] = false;
                data["version"] = "1.0.0";
            }

            HttpListener http = new HttpListener();
            http.Prefixes.Add(Url("/"));
            http.Start();
            Thread web = new Thread(delegate () { while (true) try { Serve(http.GetContext()); } catch (Exception) { } });
            web.IsBackground = true;
            web.Start();

            while (true)
            {
                lock (Gate)
                {
                    string[] files = Directory.GetFiles(requests, "*.json");
                    Array.Sort(files, StringComparer.Ordinal);
                    foreach (string f in files)
                    {
                        Dictionary<string, object> r = null;
                        try { r = Json.DeserializeObject(File.ReadAllText(f)) as Dictionary<string, object>; }
                        catch (Exception) { }
                        File.Delete(f);
                        if (r == null) continue;
                        string error;
                        try { error = Handle(r); }
                        catch (Exception x) { error = x.Message; }
                        Dictionary<string, object> last = new Dictionary<string, object>();
                        last["id"] = Get(r, "id");
                        last["type"] = Get(r, "type");
                        last["ok"] = error == null;
                        last["error"] = error;
                        lastRequest = last;
                    }
                    Dictionary<string, object> pairing = Get(data, "pairing") as Dictionary<string, object>;
                    if (pairing != null && (string)pairing["state"] == "pending"
                        && DateTime.Parse((string)pairing["expires_at"], null, DateTimeStyles.RoundtripKind) < DateTime.UtcNow)
                        pairing["state"] = "expired";
                    // agent.json is written only when what it keeps has changed.
                    string now = Json.Serialize(data);
                    if (now != kept) Save(saved, data);
                    kept = now;
                    Save(Path.Combine(baseDir, "control", "state.json"), State());
                }
                Thread.Sleep(200);
            }
        }

        private static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) ? v : null;
        }

        private static string Url(string path) { return "http://127.0.0.1:" + port + path; }

        private static string Iso(DateTime t) { return t.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture); }

        /// <summary>Writes a temp file, then puts it in place, so a reader never sees half a file.</summary>
        private static void Save(string path, object o)
        {
            File.WriteAllText(path + ".tmp", Json.Serialize(o), new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(path + ".tmp", path, null);
            else File.Move(path + ".tmp", path);
        }

        private static Dictionary<string, object> State()
        {
            Dictionary<string, object> settings = new Dictionary<string, object>((Dictionary<string, object>)data["settings"]);
            settings["has_admin_password"] = Get(data, "admin_password") != null;
            bool paired = (bool)data["paired"];
            Dictionary<string, object> st = new Dictionary<string, object>();
            st["updated_at"] = Iso(DateTime.UtcNow);
            st["paired"] = paired;
            st["paused"] = data["paused"];
            st["pairing"] = Get(data, "pairing");
            st["station"] = new Dictionary<string, object> { { "workspace_name", Get(data, "workspace_name") } };
            st["open_url"] = paired ? Url("/station") : null;
            st["cameras"] = new object[0];
            st["live_count"] = 0;
            st["last_error"] = null;
            st["service"] = new Dictionary<string, object> { { "version", data["version"] } };
            st["settings"] = settings;
            st["update"] = update;
            st["last_request"] = lastRequest;
            return st;
        }

        /// <summary>Password check with .NET's own PBKDF2, on the hash object's count and salt.</summary>
        private static bool Verify(object password, object hashObj)
        {
            Dictionary<string, object> h = hashObj as Dictionary<string, object>;
            if (!(password is string) || h == null) return false;
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes((string)password),
                Convert.FromBase64String((string)h["salt"]), (int)h["pbkdf2_sha256"], HashAlgorithmName.SHA256))
                return Convert.ToBase64String(kdf.GetBytes(32)) == (string)h["hash"];
        }

        /// <returns>null when the request was carried out, else why not.</returns>
        private static string Handle(Dictionary<string, object> r)
        {
            string type = Get(r, "type") as string;
            object hash = Get(data, "admin_password");
            bool passwordOk = hash != null && Verify(Get(r, "password"), hash);
            if (hash != null && !passwordOk && Array.IndexOf(Protected, type) >= 0) return "admin password required";
            Dictionary<string, object> u = update as Dictionary<string, object>;
            switch (type)
            {
                case "verify_password":
                    return passwordOk ? null : "wrong password";
                case "set_settings":
                    foreach (string s in Switches)
                        if (Get(r, s) is bool) ((Dictionary<string, object>)data["settings"])[s] = r[s];
                    if (r.ContainsKey("admin_password")) data["admin_password"] = r["admin_password"];
                    return null;
                case "pair":
                    string code = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant().Insert(4, "-");
                    Dictionary<string, object> p = new Dictionary<string, object>();
                    p["state"] = "pending";
                    p["user_code"] = code;
                    p["verification_uri"] = Url("/pair");
                    p["verification_uri_complete"] = Url("/pair?code=" + code);
                    p["expires_at"] = Iso(DateTime.UtcNow.AddSeconds(codeTtl));
                    data["pairing"] = p;
                    return null;
                case "unpair":
                    data["paired"] = false;
                    data["workspace_name"] = null;
                    data["pairing"] = null;
                    return null;
                case "pause":
                case "resume":
                    data["paused"] = type == "pause";
                    return null;
                case "check_update":
                    u = new Dictionary<string, object>();
                    u["checked_at"] = Iso(DateTime.UtcNow);
                    u["current"] = data["version"];
                    u["latest"] = latest ?? data["version"];
                    u["available"] = latest != null && latest != (string)data["version"];
                    u["notes"] = notes;
                    update = u;
                    return null;
                case "install_update":
                    if (u == null || !(bool)u["available"]) return "no update available";
                    // Installing only swaps the stored version string for the /latest argument.
                    // Nothing is fetched or replaced, so a later check_update reports no update.
                    data["version"] = u["current"] = latest;
                    u["available"] = false;
                    return null;
                default:
                    return "unknown request type";
            }
        }

        /// <summary>The account website's part: the verification link approves or denies the pending code.</summary>
        private static void Serve(HttpListenerContext c)
        {
            string path = c.Request.Url.AbsolutePath, code = c.Request.QueryString["code"], html;
            int status = 200;
            lock (Gate)
            {
                Dictionary<string, object> p = Get(data, "pairing") as Dictionary<string, object>;
                bool known = p != null && (string)p["state"] == "pending" && code == (string)p["user_code"];
                if (path == "/station")
                    html = "<h1>" + WebUtility.HtmlEncode(Get(data, "workspace_name") as string) + "</h1>";
                else if (path == "/pair" && code == null)
                    html = "<form><input name=\"code\"><button>Devam</button></form>";
                else if (known && path == "/pair")
                    html = "<p>Kod " + code + "</p><a href=\"/approve?code=" + code + "\">Onayla</a> <a href=\"/deny?code=" + code + "\">Reddet</a>";
                else if (known && path == "/approve")
                {
                    // Approval happens on this local page instead of an account. Whoever opens the
                    // link pairs the station under the /workspace name given on the command line,
                    // which defaults to Salon.
                    p["state"] = "approved";
                    data["paired"] = true;
                    data["workspace_name"] = workspace;
                    html = "<p>Bağlandı: " + WebUtility.HtmlEncode(workspace) + "</p>";
                }
                else if (known && path == "/deny")
                {
                    p["state"] = "denied";
                    html = "<p>Reddedildi.</p>";
                }
                else
                {
                    status = 404;
                    html = "<p>Kod bulunamadı.</p>";
                }
            }
            byte[] body = Encoding.UTF8.GetBytes("<!DOCTYPE html><meta charset=\"utf-8\">" + html);
            c.Response.StatusCode = status;
            c.Response.ContentType = "text/html; charset=utf-8";
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }
    }
}
