// Stand-in for the game's relay server (https://relay.example), which these machines lack: the three
// calls FeedbackPanel, CrashReporter and AnalyticsClient make, served over HTTP on 127.0.0.1 with
// checks of its own.
//   GET  /api/feedback-token  -> {t, nonce, sig}: t in unix ms, sig = HMAC-SHA256 of "t.nonce" under a
//                                secret made at each start.
//   POST /api/feedback        -> the report JSON with that token: signature, reuse and minimum age checked,
//                                empty message 400, oversized 413, a client past its rate 429; 201 {id}
//                                once stored as feedback-<id>.json.
//   POST /api/run             -> RunRecord's JSON: required keys, v, id and killsTotal == sum(kills)
//                                checked, stored as run-<id>.json; 400 {error} otherwise.
// With Fail set (--fail 503) every call answers that status.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace MeltavikRelay
{
    public sealed class RelayServer
    {
        // The panel waits 2.1 s before posting and refetches a token after 5 h.
        public const long TokenMinAgeMs = 2000;
        public const long TokenMaxAgeMs = 6L * 3600 * 1000;
        public const int MaxMessageChars = 1000;      // FeedbackPanel.MaxChars
        public const int MaxReportBytes = 65536;
        public const int MaxRunBytes = 24000;         // RunRecord.MaxJsonBytes
        public const int RateLimit = 5;               // reports per client per window
        public static readonly TimeSpan RateWindow = TimeSpan.FromMinutes(10);

        static readonly string[] RunKeys =
        {
            "v", "id", "tester", "build", "bstamp", "plat", "layout", "seed",
            "startedAt", "end", "seconds", "level", "chosen", "capstones",
            "augments", "offers", "kills", "killsTotal", "dmgDealt", "dmgTaken",
            "shots", "salvage", "tree", "peakSwarm", "avgSwarm", "ticks"
        };
        static readonly Regex RunId = new Regex(@"^\d{8}T\d{6}Z-[0-9a-f]{6}$");

        readonly byte[] _secret = RandomNumberGenerator.GetBytes(32);
        readonly HashSet<string> _usedNonces = new HashSet<string>();
        readonly Dictionary<string, List<DateTime>> _accepted = new Dictionary<string, List<DateTime>>();
        HttpListener _listener;
        Thread _loop;

        public int Port { get; private set; }
        public string Store { get; private set; }
        public int Fail { get; set; }

        public RelayServer(int port, string store, int fail = 0)
        {
            Port = port;
            Store = store;
            Fail = fail;
        }

        public void Start()
        {
            Directory.CreateDirectory(Store);
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture) + "/");
            _listener.Start();
            _loop = new Thread(Serve) { IsBackground = true, Name = "relay" };
            _loop.Start();
        }

        public void Stop()
        {
            if (_listener == null) return;
            _listener.Close();
            _loop.Join(2000);
            _listener = null;
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; }
                try { Handle(ctx); }
                catch (Exception e) { Reply(ctx, 500, "{\"error\":" + JsonSerializer.Serialize(e.Message) + "}"); }
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string path = req.Url.AbsolutePath;
            Console.WriteLine("relay " + req.HttpMethod + " " + path);
            if (Fail != 0) { Reply(ctx, Fail, Error("relay offline")); return; }

            if (req.HttpMethod == "GET" && path == "/api/feedback-token") { Reply(ctx, 200, IssueToken()); return; }
            if (req.HttpMethod != "POST" || (path != "/api/feedback" && path != "/api/run")) { Reply(ctx, 404, Error("not found")); return; }

            byte[] body = ReadBody(req, path == "/api/run" ? MaxRunBytes : MaxReportBytes);
            if (body == null) { Reply(ctx, 413, Error("body too large")); return; }
            JsonDocument doc;
            try { doc = JsonDocument.Parse(body); }
            catch (JsonException) { Reply(ctx, 400, Error("body is not JSON")); return; }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) { Reply(ctx, 400, Error("body is not an object")); return; }
                if (path == "/api/run") PostRun(ctx, doc.RootElement, body);
                else PostFeedback(ctx, doc.RootElement, body);
            }
        }

        string IssueToken()
        {
            long t = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
            return "{\"t\":" + t.ToString(CultureInfo.InvariantCulture) + ",\"nonce\":\"" + nonce + "\",\"sig\":\"" + Sign(t, nonce) + "\"}";
        }

        string Sign(long t, string nonce)
        {
            using (HMACSHA256 h = new HMACSHA256(_secret))
                return Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(t.ToString(CultureInfo.InvariantCulture) + "." + nonce))).ToLowerInvariant();
        }

        void PostFeedback(HttpListenerContext ctx, JsonElement root, byte[] body)
        {
            string client = ctx.Request.RemoteEndPoint.Address.ToString();
            DateTime now = DateTime.UtcNow;
            List<DateTime> times;
            if (!_accepted.TryGetValue(client, out times)) _accepted[client] = times = new List<DateTime>();
            times.RemoveAll(x => now - x > RateWindow);
            if (times.Count >= RateLimit) { Reply(ctx, 429, Error("too many reports")); return; }

            JsonElement el;
            string message = root.TryGetProperty("message", out el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
            if (string.IsNullOrWhiteSpace(message)) { Reply(ctx, 400, Error("message empty")); return; }
            if (message.Length > MaxMessageChars) { Reply(ctx, 413, Error("message too long")); return; }

            JsonElement tok, te, ne, se;
            long t;
            if (!root.TryGetProperty("token", out tok) || tok.ValueKind != JsonValueKind.Object
                || !tok.TryGetProperty("t", out te) || !te.TryGetInt64(out t)
                || !tok.TryGetProperty("nonce", out ne) || ne.ValueKind != JsonValueKind.String
                || !tok.TryGetProperty("sig", out se) || se.ValueKind != JsonValueKind.String)
            { Reply(ctx, 400, Error("token missing")); return; }
            string nonce = ne.GetString();
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Sign(t, nonce)), Encoding.ASCII.GetBytes(se.GetString())))
            { Reply(ctx, 400, Error("token invalid")); return; }
            if (_usedNonces.Contains(nonce)) { Reply(ctx, 400, Error("token already used")); return; }
            long age = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - t;
            if (age < TokenMinAgeMs) { Reply(ctx, 400, Error("token too young")); return; }
            if (age > TokenMaxAgeMs) { Reply(ctx, 400, Error("token expired")); return; }

            string id = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
            File.WriteAllBytes(Path.Combine(Store, "feedback-" + id + ".json"), body);
            _usedNonces.Add(nonce);
            times.Add(now);
            Reply(ctx, 201, "{\"id\":\"" + id + "\"}");
        }

        void PostRun(HttpListenerContext ctx, JsonElement root, byte[] body)
        {
            JsonElement el;
            foreach (string key in RunKeys)
                if (!root.TryGetProperty(key, out el)) { Reply(ctx, 400, Error("missing key " + key)); return; }
            int v;
            if (!root.GetProperty("v").TryGetInt32(out v) || v != 1) { Reply(ctx, 400, Error("v must be 1")); return; }
            el = root.GetProperty("id");
            string id = el.ValueKind == JsonValueKind.String ? el.GetString() : "";
            if (!RunId.IsMatch(id)) { Reply(ctx, 400, Error("id is not <yyyyMMddTHHmmssZ>-<6 hex>")); return; }

            JsonElement kills = root.GetProperty("kills");
            int total, sum = 0;
            if (kills.ValueKind != JsonValueKind.Object || !root.GetProperty("killsTotal").TryGetInt32(out total))
            { Reply(ctx, 400, Error("kills malformed")); return; }
            foreach (JsonProperty p in kills.EnumerateObject())
            {
                int n;
                if (!p.Value.TryGetInt32(out n) || n < 0) { Reply(ctx, 400, Error("kills malformed")); return; }
                sum += n;
            }
            if (sum != total) { Reply(ctx, 400, Error("killsTotal != sum(kills)")); return; }

            File.WriteAllBytes(Path.Combine(Store, "run-" + id + ".json"), body);
            Reply(ctx, 200, "{\"id\":\"" + id + "\"}");
        }

        // The body, or null when it is over max bytes.
        static byte[] ReadBody(HttpListenerRequest req, int max)
        {
            if (req.ContentLength64 > max) return null;
            MemoryStream ms = new MemoryStream();
            byte[] buf = new byte[8192];
            int n;
            while ((n = req.InputStream.Read(buf, 0, buf.Length)) > 0)
            {
                ms.Write(buf, 0, n);
                if (ms.Length > max) return null;
            }
            return ms.ToArray();
        }

        static string Error(string why)
        {
            return "{\"error\":" + JsonSerializer.Serialize(why) + "}";
        }

        static void Reply(HttpListenerContext ctx, int status, string json)
        {
            Console.WriteLine("relay -> " + status + " " + json);
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
