// Stand-in for Unity's web request module (UnityEngine.Networking): UnityWebRequest, its async
// operation and the buffer/file/raw handlers, running over one shared HttpClient on a background task.
// With PIP_ORIGIN set, https://HOST/path goes to PIP_ORIGIN/path with the header X-Forwarded-Host: HOST.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly UnityWebRequest _req;

        internal UnityWebRequestAsyncOperation(UnityWebRequest req) { _req = req; }

        public override bool isDone => _req.isDone;
        public override float progress => _req.isDone ? 1f : _req.downloadProgress;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public const string kHttpVerbGET = "GET";

        /// <summary>
        /// Redirects are not followed in this stub, unlike Unity, which by default follows up to 32
        /// redirects (its redirectLimit). Here a 3xx reply comes back as the response itself, and
        /// since its code is below 400 the request ends as Success.
        /// </summary>
        static readonly HttpClient Http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
        })
        { Timeout = Timeout.InfiniteTimeSpan };

        static readonly string MappedOrigin = Environment.GetEnvironmentVariable("PIP_ORIGIN")?.TrimEnd('/');

        readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        Dictionary<string, string> _responseHeaders;
        CancellationTokenSource _cts;
        UnityWebRequestAsyncOperation _op;
        volatile bool _done;
        bool _aborted;
        long _expected = -1;

        public string url;
        public string method;
        public DownloadHandler downloadHandler;
        public UploadHandler uploadHandler;
        /// <summary>Seconds for the whole request; 0 means no limit.</summary>
        public int timeout;

        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public ulong downloadedBytes { get; private set; }
        public bool isDone => _done;

        public float downloadProgress
        {
            get
            {
                if (_done) return 1f;
                return _expected > 0 ? Math.Min(1f, (float)downloadedBytes / _expected) : 0f;
            }
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string url)
        {
            return new UnityWebRequest(url, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };
        }

        public void SetRequestHeader(string name, string value)
        {
            _headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public string GetResponseHeader(string name)
        {
            if (_responseHeaders == null) return null;
            return _responseHeaders.TryGetValue(name, out var v) ? v : null;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_op != null) throw new InvalidOperationException("UnityWebRequest has already been sent");
            _op = new UnityWebRequestAsyncOperation(this);
            _cts = new CancellationTokenSource();
            if (timeout > 0) _cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            EngineHost.BeginPending();
            Task.Run(Run);
            return _op;
        }

        public void Abort()
        {
            if (_done || _cts == null) return;
            _aborted = true;
            try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            Abort();
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }

        async Task Run()
        {
            try
            {
                using var msg = BuildMessage();
                using var resp = await Http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, _cts.Token);
                responseCode = (int)resp.StatusCode;
                _expected = resp.Content.Headers.ContentLength ?? -1;
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var h in resp.Headers) headers[h.Key] = string.Join(", ", h.Value);
                foreach (var h in resp.Content.Headers) headers[h.Key] = string.Join(", ", h.Value);
                _responseHeaders = headers;

                downloadHandler?.Begin();
                using (var body = await resp.Content.ReadAsStreamAsync(_cts.Token))
                {
                    var buf = new byte[81920];
                    int n;
                    while ((n = await body.ReadAsync(buf, 0, buf.Length, _cts.Token)) > 0)
                    {
                        downloadHandler?.Receive(buf, n);
                        downloadedBytes += (ulong)n;
                    }
                }
                downloadHandler?.End(false);

                if (responseCode >= 400)
                {
                    result = Result.ProtocolError;
                    error = $"HTTP/1.1 {responseCode} {resp.ReasonPhrase}";
                }
                else result = Result.Success;
            }
            catch (Exception e)
            {
                // No (whole) response: a refused or dropped connection, a timeout or an abort.
                responseCode = 0;
                result = Result.ConnectionError;
                error = _aborted ? "Request aborted"
                    : e is OperationCanceledException ? "Request timeout"
                    : (e.GetBaseException().Message is string m && m.Length > 0 ? m : "Cannot connect to destination host");
                try { downloadHandler?.End(true); } catch (Exception) { }
            }
            finally
            {
                _done = true;
                EngineHost.EndPending();
            }
        }

        HttpRequestMessage BuildMessage()
        {
            var target = new Uri(url);
            string forwardedHost = null;
            if (MappedOrigin != null && (target.Scheme == "https" || target.Scheme == "wss"))
            {
                forwardedHost = target.Authority;
                target = new Uri(MappedOrigin + target.PathAndQuery);
            }

            var msg = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), target);
            string contentType = null;
            foreach (var h in _headers)
            {
                if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = h.Value;
                else msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            if (forwardedHost != null) msg.Headers.TryAddWithoutValidation("X-Forwarded-Host", forwardedHost);

            if (uploadHandler != null)
            {
                msg.Content = new ByteArrayContent(uploadHandler.data ?? Array.Empty<byte>());
                msg.Content.Headers.TryAddWithoutValidation("Content-Type",
                    contentType ?? uploadHandler.contentType ?? "application/octet-stream");
            }
            return msg;
        }
    }

    public abstract class DownloadHandler : IDisposable
    {
        internal virtual void Begin() { }
        internal abstract void Receive(byte[] buffer, int count);
        internal virtual void End(bool failed) { }

        public virtual byte[] data => null;
        /// <summary>
        /// In this stub the text is always decoded as UTF-8. Unity instead takes the encoding from
        /// the charset in the response's Content-Type header and falls back to UTF-8 only when none
        /// is given.
        /// </summary>
        public virtual string text => data == null ? null : Encoding.UTF8.GetString(data);

        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream _body = new MemoryStream();

        internal override void Receive(byte[] buffer, int count)
        {
            lock (_body) _body.Write(buffer, 0, count);
        }

        public override byte[] data
        {
            get { lock (_body) return _body.ToArray(); }
        }
    }

    /// <summary>Writes the body straight to a file (created or replaced when the response starts).</summary>
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string _path;
        FileStream _file;

        /// <summary>Delete the file when the request fails or is aborted.</summary>
        public bool removeFileOnAbort;

        public DownloadHandlerFile(string path) { _path = path; }

        internal override void Begin()
        {
            _file = new FileStream(_path, FileMode.Create, FileAccess.Write, FileShare.Read);
        }

        internal override void Receive(byte[] buffer, int count) => _file.Write(buffer, 0, count);

        internal override void End(bool failed)
        {
            _file?.Dispose();
            _file = null;
            if (failed && removeFileOnAbort && File.Exists(_path)) File.Delete(_path);
        }

        public override string text => null;

        public override void Dispose() => _file?.Dispose();
    }

    public abstract class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType;

        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }
}
