// Stand-in of the maker's IP camera: answers on 127.0.0.1 the CGI and /vb.htm calls the project makes, behind HTTP Basic credentials.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Stubs.Camera
{
    /// <summary>
    /// One request that passed the credential check.
    /// </summary>
    public sealed class CameraRequest
    {
        public string Method;
        public string Path;     // "/cgi-bin/admin/admin.cgi", "/cgi-bin/operator/operator.cgi" or "/vb.htm"
        public string Query;    // raw query, without '?'
        public string Action;   // the CGI action, or the /vb.htm command (checkupdate, updateonline, updateprogress, reloadflag)
        public string Body;
    }

    /// <summary>
    /// get.X answers Settings[X] (404 when the camera has no X), set.X and the other CGI actions
    /// merge the top-level fields of their JSON body into Settings[X without "set."] and answer
    /// {"result":"succeed"}. get.system.information is built from Model, MsType and
    /// FirmwareVersion. The firmware upgrade runs through /vb.htm as CameraUpgradeService polls it.
    /// </summary>
    public sealed class CameraStub : IDisposable
    {
        private const int ProgressStep = 25;

        private readonly HttpListener _listener = new HttpListener();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private readonly List<CameraRequest> _requests = new List<CameraRequest>();
        private readonly object _lock = new object();
        private string _offeredUrl;
        private bool _downloading;
        private int _progress;
        private bool _rebooting;

        public CameraStub(int port)
        {
            Port = port;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public int Port { get; }
        public string Address => "http://127.0.0.1:" + Port;
        public string Username { get; set; }
        public string Password { get; set; }
        public string Model { get; set; }
        public string MsType { get; set; }
        public string FirmwareVersion { get; set; }
        /// <summary>
        /// The version the update server offers; null or equal to FirmwareVersion means none.
        /// </summary>
        public string OnlineVersion { get; set; }

        /// <summary>
        /// JSON object text per setting name, e.g. "privacy.protection", "ai.application.options".
        /// </summary>
        public ConcurrentDictionary<string, string> Settings { get; } = new ConcurrentDictionary<string, string>();

        public IReadOnlyList<CameraRequest> Requests
        {
            get { lock (_lock) return _requests.ToArray(); }
        }

        public void Start()
        {
            _listener.Start();
            _ = Task.Run(Loop);
        }

        public void Stop()
        {
            _listener.Stop();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string body;
            // Read as the bytes came, a byte order mark included.
            using (var reader = new StreamReader(req.InputStream, new UTF8Encoding(false), false))
                body = reader.ReadToEnd();

            if (!Authorized(req.Headers["Authorization"]))
            {
                ctx.Response.AddHeader("WWW-Authenticate", "Basic realm=\"camera\"");
                Reply(ctx.Response, 401, "");
                return;
            }

            string raw = req.RawUrl;
            int q = raw.IndexOf('?');
            string path = q < 0 ? raw : raw.Substring(0, q);
            string query = q < 0 ? "" : raw.Substring(q + 1);

            // /vb.htm takes one command: "checkupdate=<server>", "&updateonline=<url>",
            // "&updateprogress", "&reloadflag".
            string command = query.TrimStart('&');
            int eq = command.IndexOf('=');
            string value = eq < 0 ? "" : command.Substring(eq + 1);
            if (eq >= 0) command = command.Substring(0, eq);

            bool cgi = path == "/cgi-bin/admin/admin.cgi" || path == "/cgi-bin/operator/operator.cgi";
            string action = cgi ? req.QueryString["action"] : path == "/vb.htm" ? command : null;
            lock (_lock)
                _requests.Add(new CameraRequest { Method = req.HttpMethod, Path = path, Query = query, Action = action, Body = body });

            string answer = cgi ? Cgi(action, body) : path == "/vb.htm" ? VbHtm(command, value) : null;
            if (answer == null)
                Reply(ctx.Response, 404, "");
            else
                Reply(ctx.Response, 200, answer);
        }

        private bool Authorized(string header)
        {
            if (Username == null || header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return false;
            string pair;
            try
            {
                pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
            }
            catch (FormatException)
            {
                return false;
            }
            return pair == Username + ":" + Password;
        }

        private string Cgi(string action, string body)
        {
            if (string.IsNullOrEmpty(action))
                return null;

            if (action.StartsWith("get.", StringComparison.Ordinal))
            {
                string name = action.Substring(4);
                if (name == "system.information")
                {
                    lock (_lock)
                        return _json.Serialize(new Dictionary<string, object> { ["model"] = Model, ["msType"] = MsType, ["firmwareVersion"] = FirmwareVersion });
                }
                return Settings.TryGetValue(name, out string kept) ? kept : null;
            }

            string key = action.StartsWith("set.", StringComparison.Ordinal) ? action.Substring(4) : action;
            if (!string.IsNullOrEmpty(body))
            {
                Dictionary<string, object> sent;
                try
                {
                    sent = _json.DeserializeObject(body) as Dictionary<string, object>;
                }
                catch (ArgumentException)
                {
                    sent = null;
                }
                if (sent == null)
                    return "{\"result\":\"failed\"}";

                lock (_lock)
                {
                    var merged = Settings.TryGetValue(key, out string old)
                        ? (Dictionary<string, object>)_json.DeserializeObject(old)
                        : new Dictionary<string, object>();
                    foreach (var field in sent)
                        merged[field.Key] = field.Value;
                    Settings[key] = _json.Serialize(merged);
                }
            }
            return "{\"result\":\"succeed\"}";
        }

        private string VbHtm(string command, string value)
        {
            lock (_lock)
            {
                switch (command)
                {
                    case "checkupdate":
                        // The camera asks the update server named in value; here OnlineVersion is
                        // its answer.
                        if (string.IsNullOrEmpty(OnlineVersion) || OnlineVersion == FirmwareVersion)
                        {
                            _offeredUrl = null;
                            return "checkupdate=" + _json.Serialize(new Dictionary<string, object> { ["updateState"] = 0 });
                        }
                        _offeredUrl = value + "/" + OnlineVersion;
                        return "checkupdate=" + _json.Serialize(new Dictionary<string, object> { ["updateState"] = 1, ["softversion"] = OnlineVersion, ["url"] = _offeredUrl });

                    case "updateonline":
                        if (_offeredUrl == null || value != _offeredUrl)
                            return "UW NG updateonline";
                        _downloading = true;
                        _progress = 0;
                        return "UW OK updateonline";

                    case "updateprogress":
                        // Each poll advances the download; at 100 the camera goes down to reboot.
                        if (_downloading)
                        {
                            _progress = Math.Min(100, _progress + ProgressStep);
                            if (_progress == 100)
                            {
                                _downloading = false;
                                _rebooting = true;
                            }
                        }
                        return "updateprogress=" + _progress;

                    case "reloadflag":
                        // One empty answer while rebooting, then the new firmware is running.
                        if (_rebooting)
                        {
                            _rebooting = false;
                            FirmwareVersion = OnlineVersion;
                            return "";
                        }
                        return "reloadflag=0";

                    default:
                        return null;
                }
            }
        }

        private static void Reply(HttpListenerResponse resp, int status, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            resp.StatusCode = status;
            resp.ContentType = "application/json; charset=utf-8";
            resp.ContentLength64 = bytes.Length;
            resp.OutputStream.Write(bytes, 0, bytes.Length);
            resp.Close();
        }
    }
}
