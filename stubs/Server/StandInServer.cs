// Stand-in for the servers that can't be had here: the site (pets.example: pet link flow, /api/pet/me,
// stay, usage, the pet socket), the hub (garlanix.example: computer link, /api/computers/me) and the
// download host (downloads.pets.example: latest.json and files), all on one loopback HttpListener.
// Admin calls under /admin/ (and the public members of the same names) let a run or a test play the site.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PipServer
{
    public sealed class StandInServer : IDisposable
    {
        sealed class Link
        {
            public string Code, Secret, Kind;   // Kind: "pet" or "hub"
            public DateTime Expires;
            public bool Confirmed, Expired, Taken;
        }

        sealed class Socket
        {
            public WebSocket Ws;
            public readonly SemaphoreSlim Sending = new SemaphoreSlim(1, 1);
        }

        readonly object _lock = new object();
        readonly Random _random = new Random();
        readonly List<Link> _links = new List<Link>();
        readonly HashSet<string> _petTokens = new HashSet<string>(), _hubTokens = new HashSet<string>();
        readonly List<Socket> _sockets = new List<Socket>();
        readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        readonly Dictionary<string, (int status, int count)> _fails = new Dictionary<string, (int, int)>();
        readonly JObject _account = new JObject { ["hatched"] = true };
        readonly JObject _received = JObject.Parse("{usage:[],stay:[],socketIn:[],revoked:[],requests:[]}");
        HttpListener _listener;
        JToken _latest;
        string _hubEmail = "friend@example.com", _hubPetToken;
        bool _hubTester, _hello = true;
        int _expiresIn = 600;

        public int Port { get; private set; }
        public string Origin => "http://127.0.0.1:" + Port;

        // Whether a new socket gets pet.hello (off: the client keeps the legacy event names).
        public bool Hello { get { lock (_lock) return _hello; } set { lock (_lock) _hello = value; } }

        // Port 0 picks a free one.
        public void Start(int port)
        {
            for (int attempt = 0; ; attempt++)
            {
                int p = port;
                if (p == 0)
                {
                    var probe = new TcpListener(IPAddress.Loopback, 0);
                    probe.Start();
                    p = ((IPEndPoint)probe.LocalEndpoint).Port;
                    probe.Stop();
                }
                var l = new HttpListener();
                l.Prefixes.Add($"http://127.0.0.1:{p}/");
                try { l.Start(); }
                catch (HttpListenerException) when (port == 0 && attempt < 10) { l.Close(); continue; }
                (_listener, Port) = (l, p);
                break;
            }
            Task.Run(Accept);
        }

        public void Dispose()
        {
            try { _listener?.Close(); } catch (Exception) { }
            Socket[] all;
            lock (_lock) { all = _sockets.ToArray(); _sockets.Clear(); }
            foreach (var s in all) s.Ws.Abort();
        }

        // ---- admin members (the same as the /admin/ calls) ----

        // Merges fields into the pet account: hatched, look, unread, locale, model, minBuild, provider,
        // pipNull (true: pip is null); a JSON null removes a field; expiresIn sets the life of new link codes.
        public void SetAccount(JObject fields)
        {
            lock (_lock)
                foreach (var p in fields.Properties())
                {
                    if (p.Name == "expiresIn") _expiresIn = (int)p.Value;
                    else if (p.Value.Type == JTokenType.Null) _account.Remove(p.Name);
                    else _account[p.Name] = p.Value.DeepClone();
                }
        }

        // Sends {"event":name,"data":data} (no data when null) to every open socket; returns how many got it.
        public int Push(string name, JToken data)
        {
            var msg = new JObject { ["event"] = name };
            if (data != null && data.Type != JTokenType.Null) msg["data"] = data.DeepClone();
            Socket[] all;
            lock (_lock) all = _sockets.ToArray();
            var sends = all.Select(s => SendTo(s, msg)).ToArray();
            Task.WaitAll(sends, 5000);
            return sends.Count(t => t.IsCompletedSuccessfully && t.Result);
        }

        // The hub account; a petToken is handed out by /api/computers/me (and accepted by the site).
        public void SetHub(string email, bool tester, string petToken)
        {
            lock (_lock)
            {
                _hubEmail = email ?? _hubEmail;
                _hubTester = tester;
                _hubPetToken = string.IsNullOrEmpty(petToken) ? null : petToken;
                if (_hubPetToken != null) _petTokens.Add(_hubPetToken);
            }
        }

        public void SetLatest(JToken json) { lock (_lock) _latest = json?.DeepClone(); }

        public void SetFile(string path, byte[] bytes) { lock (_lock) _files[path] = bytes; }

        // The next count requests to path answer status (0: the connection is cut before a whole response).
        public void Fail(string path, int status, int count) { lock (_lock) _fails[path] = (status, count); }

        // Confirms a site or hub link code, as the person on the page does; false when unknown or expired.
        public bool Confirm(string code) => Mark(code, l => l.Confirmed = true);

        public bool Expire(string code) => Mark(code, l => l.Expired = true);

        // A copy of what came in: {usage, stay, socketIn, revoked, requests ("METHOD /path"), sockets (open
        // now), codes: {pet, hub} (the newest link code of each kind, or null)}.
        public JObject Received()
        {
            lock (_lock)
            {
                var o = (JObject)_received.DeepClone();
                o["sockets"] = _sockets.Count;
                o["codes"] = new JObject
                {
                    ["pet"] = _links.LastOrDefault(l => l.Kind == "pet")?.Code,
                    ["hub"] = _links.LastOrDefault(l => l.Kind == "hub")?.Code,
                };
                return o;
            }
        }

        bool Mark(string code, Action<Link> act)
        {
            lock (_lock)
            {
                var l = _links.LastOrDefault(x => string.Equals(x.Code, code?.Trim(), StringComparison.OrdinalIgnoreCase));
                if (l == null || l.Taken || l.Expired || DateTime.UtcNow > l.Expires) return false;
                act(l);
                return true;
            }
        }

        void Record(string list, JToken item) { lock (_lock) ((JArray)_received[list]).Add(item); }

        // ---- HTTP ----

        async Task Accept()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        async Task Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var path = req.Url.AbsolutePath;
            int status = 0;
            try
            {
                (int status, int count) fail = (0, 0);
                lock (_lock)
                {
                    ((JArray)_received["requests"]).Add(req.HttpMethod + " " + path);
                    if (!path.StartsWith("/admin/") && _fails.TryGetValue(path, out fail))
                    {
                        if (fail.count <= 1) _fails.Remove(path);
                        else _fails[path] = (fail.status, fail.count - 1);
                    }
                }
                if (fail.count > 0 && fail.status == 0)
                {
                    // HttpListener answers even an aborted response, so promise a body and cut it short.
                    ctx.Response.ContentLength64 = 1000;
                    ctx.Response.OutputStream.Write(new byte[1], 0, 1);
                    ctx.Response.Abort();
                }
                else if (fail.count > 0) status = Reply(ctx, fail.status, Error("injected failure"));
                else if (path == "/api/pet/socket" && req.IsWebSocketRequest)
                {
                    Log(req, 101);
                    await Socketed(ctx);
                    return;
                }
                else status = await Route(ctx, path);
            }
            catch (Exception e)
            {
                status = 500;
                Console.WriteLine("  " + e.GetBaseException().Message);
                try { Reply(ctx, 500, Error(e.GetBaseException().Message)); } catch (Exception) { }
            }
            Log(req, status);
        }

        static void Log(HttpListenerRequest req, int status)
        {
            var host = req.Headers["X-Forwarded-Host"];
            Console.WriteLine($"{req.HttpMethod} {req.Url.PathAndQuery}{(host != null ? " (" + host + ")" : "")} -> {status}");
        }

        async Task<int> Route(HttpListenerContext ctx, string path)
        {
            var req = ctx.Request;
            var input = new MemoryStream();
            await req.InputStream.CopyToAsync(input);
            var raw = Encoding.UTF8.GetString(input.ToArray());
            JObject body = null;
            try { if (raw.TrimStart().StartsWith("{")) body = JObject.Parse(raw); } catch (JsonException) { }

            byte[] file;
            lock (_lock) _files.TryGetValue(path, out file);
            if (file != null && req.HttpMethod == "GET") return Reply(ctx, 200, file, "application/octet-stream");

            // The confirm pages: /my/pet (site) and /link, /de/link, ... (hub).
            if (path == "/my/pet" || path == "/link" || (path.EndsWith("/link") && path.Count(c => c == '/') == 2))
            {
                bool post = req.HttpMethod == "POST";
                return Page(ctx, path, post ? FormCode(raw, body) : req.QueryString["code"], post || req.QueryString["confirm"] == "1");
            }

            var (status, json) = path.StartsWith("/admin/")
                ? Admin(req, path, raw, body, input.ToArray())
                : Api(req.HttpMethod + " " + path, BearerToken(req), body, raw);
            return Reply(ctx, status, json);
        }

        (int, JToken) Api(string call, string token, JObject body, string raw)
        {
            var ok = new JObject { ["ok"] = true };
            string kind = call.Contains("/api/pet/") ? "pet" : "hub";
            lock (_lock)
            {
                var tokens = kind == "pet" ? _petTokens : _hubTokens;
                bool known = token != null && tokens.Contains(token);
                switch (call)
                {
                    case "POST /api/pet/link/start":
                    case "POST /api/computers/link/start":
                    {
                        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
                        string code;
                        do code = new string(Enumerable.Range(0, 6).Select(_ => chars[_random.Next(chars.Length)]).ToArray());
                        while (_links.Any(l => l.Code == code));
                        var link = new Link { Code = code, Secret = Guid.NewGuid().ToString("N"), Kind = kind, Expires = DateTime.UtcNow.AddSeconds(_expiresIn) };
                        _links.Add(link);
                        return (200, new JObject { ["code"] = code, ["secret"] = link.Secret, ["expiresIn"] = _expiresIn });
                    }
                    case "POST /api/pet/link/poll":
                    case "POST /api/computers/link/poll":
                    {
                        var l = _links.FirstOrDefault(x => x.Secret == (string)body?["secret"] && x.Kind == kind);
                        if (l == null || l.Taken) return (404, new JObject { ["status"] = "unknown" });
                        if (l.Expired || DateTime.UtcNow > l.Expires) return (200, new JObject { ["status"] = "expired" });
                        if (!l.Confirmed) return (200, new JObject { ["status"] = "pending" });
                        // The token is handed out once; the secret is unknown after that.
                        l.Taken = true;
                        var t = kind + "_" + Guid.NewGuid().ToString("N");
                        tokens.Add(t);
                        return (200, new JObject { ["status"] = "linked", ["token"] = t });
                    }
                    case "GET /api/pet/me":
                        return known ? (200, PetState()) : (401, Error("unauthorized"));
                    case "DELETE /api/pet/me":
                    case "DELETE /api/computers/me":
                        if (!known) return (401, Error("unauthorized"));
                        tokens.Remove(token);
                        ((JArray)_received["revoked"]).Add(token);
                        return (200, ok);
                    case "POST /api/pet/me/stay":
                        if (!known) return (401, Error("unauthorized"));
                        ((JArray)_received["stay"]).Add(body ?? new JObject());
                        return (200, ok);
                    case "POST /api/pet/usage":
                        ((JArray)_received["usage"]).Add(body ?? (JToken)raw);
                        return (200, ok);
                    case "GET /api/computers/me":
                    {
                        if (!known) return (401, Error("unauthorized"));
                        var o = new JObject { ["account"] = new JObject { ["email"] = _hubEmail, ["tester"] = _hubTester } };
                        if (_hubPetToken != null) o["sellalor"] = new JObject { ["pipName"] = "Pip", ["token"] = _hubPetToken };
                        return (200, o);
                    }
                    case "GET /latest.json":
                        return _latest == null ? (404, Error("not found")) : (200, _latest.DeepClone());
                }
            }
            return (404, Error("not found"));
        }

        (int, JToken) Admin(HttpListenerRequest req, string path, string raw, JObject body, byte[] bytes)
        {
            var ok = new JObject { ["ok"] = true };
            switch (req.HttpMethod + " " + path)
            {
                case "POST /admin/account": SetAccount(body ?? new JObject()); return (200, ok);
                case "POST /admin/push": return (200, new JObject { ["sent"] = Push((string)body?["event"], body?["data"]) });
                case "POST /admin/hub": SetHub((string)body?["email"], (bool?)body?["tester"] == true, (string)body?["petToken"]); return (200, ok);
                case "POST /admin/latest": SetLatest(JToken.Parse(raw)); return (200, ok);
                case "PUT /admin/file":
                    if (string.IsNullOrEmpty(req.QueryString["path"])) return (400, Error("path missing"));
                    SetFile(req.QueryString["path"], bytes);
                    return (200, ok);
                case "POST /admin/fail": Fail((string)body?["path"], (int?)body?["status"] ?? 500, (int?)body?["count"] ?? 1); return (200, ok);
                case "POST /admin/confirm": return Confirm((string)body?["code"]) ? (200, ok) : (404, Error("unknown code"));
                case "POST /admin/expire": return Expire((string)body?["code"]) ? (200, ok) : (404, Error("unknown code"));
                case "POST /admin/hello": Hello = (bool?)body?["on"] != false; return (200, ok);
                case "GET /admin/received": return (200, Received());
            }
            return (404, Error("no such admin call"));
        }

        // Under the lock.
        JObject PetState()
        {
            var o = new JObject();
            if ((bool?)_account["pipNull"] == true) o["pip"] = null;
            else
            {
                var pip = new JObject();
                foreach (var k in new[] { "hatched", "look" })
                    if (_account[k] != null) pip[k] = _account[k].DeepClone();
                o["pip"] = pip;
            }
            if (_account["unread"] != null) o["unread"] = new JObject { ["count"] = _account["unread"].DeepClone() };
            foreach (var k in new[] { "locale", "model", "minBuild", "provider" })
                if (_account[k] != null) o[k] = _account[k].DeepClone();
            return o;
        }

        int Page(HttpListenerContext ctx, string path, string code, bool confirm)
        {
            string text, c = WebUtility.HtmlEncode(code ?? "");
            int status = 200;
            if (string.IsNullOrEmpty(code)) (status, text) = (400, "<p>No code given.</p>");
            else if (!confirm)
                text = $"<p>Link this computer with code <b>{c}</b>?</p><form method=\"post\" action=\"{WebUtility.HtmlEncode(path)}\">" +
                       $"<input type=\"hidden\" name=\"code\" value=\"{c}\"><button type=\"submit\">Confirm</button></form>";
            else if (Confirm(code)) text = $"<p>Code {c} confirmed. You can close this page.</p>";
            else (status, text) = (404, $"<p>Code {c} is unknown or expired.</p>");
            var html = $"<!doctype html><html><head><meta charset=\"utf-8\"><title>Link</title></head><body>{text}</body></html>";
            return Reply(ctx, status, Encoding.UTF8.GetBytes(html), "text/html; charset=utf-8");
        }

        static string FormCode(string raw, JObject body)
        {
            if (body != null) return (string)body["code"];
            var kv = raw.Split('&').Select(p => p.Split('=', 2)).FirstOrDefault(p => p.Length == 2 && p[0] == "code");
            return kv == null ? null : WebUtility.UrlDecode(kv[1]);
        }

        static string BearerToken(HttpListenerRequest req)
        {
            var h = req.Headers["Authorization"];
            if (h != null && h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return h.Substring(7).Trim();
            return req.QueryString["token"];
        }

        static JObject Error(string why) => new JObject { ["error"] = why };

        static int Reply(HttpListenerContext ctx, int status, JToken json) =>
            Reply(ctx, status, Encoding.UTF8.GetBytes(json.ToString(Formatting.None)), "application/json");

        static int Reply(HttpListenerContext ctx, int status, byte[] bytes, string type)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
            return status;
        }

        // ---- the pet socket ----

        async Task Socketed(HttpListenerContext ctx)
        {
            var token = BearerToken(ctx.Request);
            bool known;
            lock (_lock) known = token != null && _petTokens.Contains(token);
            if (!known) { Reply(ctx, 401, Error("unauthorized")); return; }

            var s = new Socket { Ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket };
            JObject hello = null;
            lock (_lock)
            {
                _sockets.Add(s);
                if (_hello)
                {
                    hello = JObject.Parse("{event:'pet.hello',data:{protocol:1}}");
                    if (_account["provider"] != null) hello["data"]["provider"] = _account["provider"].DeepClone();
                }
            }
            try
            {
                if (hello != null) await SendTo(s, hello);
                var buffer = new byte[8192];
                var message = new MemoryStream();
                while (s.Ws.State == WebSocketState.Open)
                {
                    var r = await s.Ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        await s.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                        break;
                    }
                    message.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    var text = Encoding.UTF8.GetString(message.ToArray());
                    message.SetLength(0);
                    Console.WriteLine("socket <- " + text);
                    JToken got;
                    try { got = JToken.Parse(text); } catch (JsonException) { got = text; }
                    Record("socketIn", got);
                }
            }
            catch (Exception) { }
            finally
            {
                lock (_lock) _sockets.Remove(s);
                s.Ws.Dispose();
                Console.WriteLine("socket closed");
            }
        }

        static async Task<bool> SendTo(Socket s, JObject msg)
        {
            var bytes = Encoding.UTF8.GetBytes(msg.ToString(Formatting.None));
            await s.Sending.WaitAsync();
            try
            {
                await s.Ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
                return true;
            }
            catch (Exception) { return false; }
            finally { s.Sending.Release(); }
        }
    }
}
