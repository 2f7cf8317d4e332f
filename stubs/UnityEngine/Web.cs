// Stand-in for the Unity engine's web requests (UnityEngine.Networking): UnityWebRequest, its
// download/upload handlers and the AsyncOperation a coroutine yields on. Requests are sent for
// real over HTTP with HttpClient on a background task. The player's `-hosts NAME=127.0.0.1:PORT`
// setting fills HostMap: an https://NAME/... URL is sent as http://127.0.0.1:PORT/...; no other
// URL is redirected.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public static readonly Dictionary<string, string> HostMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        static int _inFlight;
        static long _lastFinished = long.MinValue / 2;
        // Requests sent and not finished.
        public static int InFlight { get { return Volatile.Read(ref _inFlight); } }

        // How long the clock keeps following real time after a request finishes: longer than the relay's
        // token minimum age (2 s), so an age the game measures between two requests (the panel's token
        // fetched at open, its report posted later) is never shorter in real time than the game thinks.
        const double RealTimeHoldSeconds = 3.0;

        // True while a request is in flight or finished less than RealTimeHoldSeconds ago; the frame loop
        // makes the clock follow real time while this holds.
        public static bool HoldsRealTime
        {
            get
            {
                return InFlight > 0
                    || Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastFinished)).TotalSeconds < RealTimeHoldSeconds;
            }
        }

        // A new start: no request's real-time hold carries over.
        internal static void Reset() { Interlocked.Exchange(ref _lastFinished, long.MinValue / 2); }

        static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        public string url;
        public string method;
        public int timeout;
        public UploadHandler uploadHandler;
        public DownloadHandler downloadHandler;

        readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        readonly CancellationTokenSource _abort = new CancellationTokenSource();
        UnityWebRequestAsyncOperation _op;
        volatile bool _done;

        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone { get { return _done; } }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        }

        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            return new UnityWebRequest(uri, "POST")
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = contentType },
                downloadHandler = new DownloadHandlerBuffer()
            };
        }

        public void SetRequestHeader(string name, string value)
        {
            _headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_op != null) return _op;
            _op = new UnityWebRequestAsyncOperation(this);
            Interlocked.Increment(ref _inFlight);
            Task.Run(SendAsync);
            return _op;
        }

        async Task SendAsync()
        {
            CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(_abort.Token);
            if (timeout > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            try
            {
                HttpRequestMessage msg = new HttpRequestMessage(new HttpMethod(method ?? "GET"), MapUrl(url));
                if (uploadHandler != null && uploadHandler.data != null)
                {
                    msg.Content = new ByteArrayContent(uploadHandler.data);
                    if (!string.IsNullOrEmpty(uploadHandler.contentType))
                        msg.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                }
                foreach (KeyValuePair<string, string> h in _headers)
                {
                    if (msg.Headers.TryAddWithoutValidation(h.Key, h.Value) || msg.Content == null) continue;
                    msg.Content.Headers.Remove(h.Key);
                    msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                using (HttpResponseMessage resp = await Client.SendAsync(msg, cts.Token))
                {
                    byte[] body = await resp.Content.ReadAsByteArrayAsync(cts.Token);
                    if (downloadHandler != null) downloadHandler.data = body;
                    responseCode = (long)resp.StatusCode;
                    if (responseCode < 200 || responseCode >= 300) error = "HTTP/1.1 " + responseCode + " " + resp.ReasonPhrase;
                }
            }
            catch (Exception e)
            {
                responseCode = 0;
                error = _abort.IsCancellationRequested ? "Request aborted"
                    : cts.IsCancellationRequested ? "Request timeout"
                    : e is HttpRequestException ? "Cannot connect to destination host"
                    : e.Message;
            }
            finally
            {
                cts.Dispose();
                Interlocked.Exchange(ref _lastFinished, Stopwatch.GetTimestamp());
                _done = true;
                Interlocked.Decrement(ref _inFlight);
            }
        }

        static Uri MapUrl(string url)
        {
            Uri u = new Uri(url);
            string hostPort;
            if (u.Scheme == "https" && HostMap.TryGetValue(u.Host, out hostPort))
                return new Uri("http://" + hostPort + u.PathAndQuery);
            return u;
        }

        public void Abort()
        {
            if (_op != null && !_done) _abort.Cancel();
        }

        public void Dispose()
        {
            Abort();
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; private set; }

        public UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }

        public override bool isDone { get { return webRequest.isDone; } }
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text { get { return data == null ? null : Encoding.UTF8.GetString(data); } }
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UploadHandler
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }
}
