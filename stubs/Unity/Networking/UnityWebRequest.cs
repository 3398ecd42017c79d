// Stand-in for Unity's UnityWebRequest: real HTTP (and file://) on System.Net.Http.HttpClient, run off the main thread and completed on it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        // Every host here is a local stand-in, so no proxy from the environment is used.
        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> requestHeaders = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> responseHeaders;
        CancellationTokenSource cts;
        UnityWebRequestAsyncOperation operation;
        volatile bool disposed;
        long received, expected = -1;
        string errorText;

        public string url { get; set; }
        public string method { get; set; } = "GET";
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; } = -1;
        public bool isDone { get; private set; }

        public float downloadProgress
        {
            get
            {
                if (isDone) return 1f;
                long e = Interlocked.Read(ref expected);
                return e > 0 ? Math.Min(1f, (float)Interlocked.Read(ref received) / e) : 0f;
            }
        }

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string url) => new UnityWebRequest(url, "GET", new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Delete(string url) => new UnityWebRequest(url, "DELETE");

        public static UnityWebRequest Post(string url, string postData, string contentType)
        {
            var upload = new UploadHandlerRaw(string.IsNullOrEmpty(postData) ? null : Encoding.UTF8.GetBytes(postData)) { contentType = contentType };
            return new UnityWebRequest(url, "POST", new DownloadHandlerBuffer(), upload);
        }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with a null or empty name");
            if (value == null) throw new ArgumentException("Cannot set a request header with a null value");
            // Only the null or empty checks above are made; Unity also throws for header names it
            // controls itself ("Cannot override system-specified headers") and for values
            // containing illegal characters.
            requestHeaders[name] = value;
        }

        public string GetResponseHeader(string name) =>
            responseHeaders != null && responseHeaders.TryGetValue(name, out var v) ? v : null;

        // UNITY_WEB_REDIRECT=BASE sends https://HOST[:PORT]/PATH?Q to BASE/HOST/PATH?Q (the port is dropped).
        // A rooted local path (Linux counterpart of "C:\...") is read as a file, as Unity does with drive paths.
        internal static Uri ResolveUri(string url)
        {
            if (url.StartsWith("//")) url = "https:" + url;
            else if (Path.IsPathFullyQualified(url) && !url.Contains("://")) return new Uri(Path.GetFullPath(url));
            var uri = new Uri(url, UriKind.Absolute);
            string redirect = Environment.GetEnvironmentVariable("UNITY_WEB_REDIRECT");
            if (uri.IsFile || string.IsNullOrEmpty(redirect)) return uri;
            return new Uri(redirect.TrimEnd('/') + "/" + uri.Host + uri.PathAndQuery);
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its URL cannot be changed");
            operation = new UnityWebRequestAsyncOperation(this);
            cts = new CancellationTokenSource();
            if (timeout > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            Uri uri;
            try { uri = ResolveUri(url ?? ""); }
            catch (Exception) { Complete(Result.ConnectionError, "Cannot resolve destination host", -1); return operation; }
            var token = cts.Token;
            Task.Run(() => Run(uri, token));
            return operation;
        }

        async Task Run(Uri uri, CancellationToken token)
        {
            Result res = Result.Success; string err = null; long code = -1;
            try
            {
                if (uri.IsFile) code = await ReadFile(uri.LocalPath, token);
                else code = await Fetch(uri, token);
                if (code >= 400) { res = Result.ProtocolError; err = errorText; }
            }
            catch (OperationCanceledException)
            {
                res = Result.ConnectionError;
                err = disposed ? "Request aborted" : "Request timeout";
            }
            catch (HttpRequestException e)
            {
                res = Result.ConnectionError;
                err = e.InnerException is SocketException se && se.SocketErrorCode == SocketError.HostNotFound
                    ? "Cannot resolve destination host" : "Cannot connect to destination host";
            }
            catch (FileNotFoundException) { res = Result.ConnectionError; err = "Cannot connect to destination host"; }
            catch (DirectoryNotFoundException) { res = Result.ConnectionError; err = "Cannot connect to destination host"; }
            catch (Exception e) { res = Result.DataProcessingError; err = e.Message; }
            MainThread.Post(() => Complete(res, err, code));
        }

        async Task<long> Fetch(Uri uri, CancellationToken token)
        {
            using var msg = new HttpRequestMessage(new HttpMethod(method ?? "GET"), uri);
            byte[] body = uploadHandler?.data;
            if (body != null)
            {
                msg.Content = new ByteArrayContent(body);
                requestHeaders.TryGetValue("Content-Type", out string type);
                msg.Content.Headers.TryAddWithoutValidation("Content-Type", type ?? uploadHandler.contentType ?? "application/octet-stream");
            }
            foreach (var h in requestHeaders)
            {
                if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
                if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value)) msg.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            using var resp = await client.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, token);
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var h in resp.Headers) headers[h.Key] = string.Join(", ", h.Value);
            foreach (var h in resp.Content.Headers) headers[h.Key] = string.Join(", ", h.Value);
            responseHeaders = headers;
            int status = (int)resp.StatusCode;
            errorText = $"HTTP/{resp.Version.Major}.{resp.Version.Minor} {status} {resp.ReasonPhrase}";
            using var stream = await resp.Content.ReadAsStreamAsync(token);
            await Receive(stream, resp.Content.Headers.ContentLength, token);
            return status;
        }

        async Task<long> ReadFile(string path, CancellationToken token)
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["Content-Length"] = stream.Length.ToString() };
            await Receive(stream, stream.Length, token);
            return 200;
        }

        async Task Receive(Stream stream, long? length, CancellationToken token)
        {
            var dh = downloadHandler;
            if (length.HasValue) { Interlocked.Exchange(ref expected, length.Value); dh?.OnContentLength((ulong)length.Value); }
            var buffer = new byte[65536];
            int n;
            while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
            {
                Interlocked.Add(ref received, n);
                if (dh != null && !dh.OnData(buffer, n))
                    throw new InvalidDataException(dh.error ?? "Download handler refused the received data");
            }
        }

        void Complete(Result res, string err, long code)
        {
            if (isDone) return;
            result = res; error = err; responseCode = code; isDone = true;
            if (!disposed) downloadHandler?.OnComplete(res == Result.ConnectionError);
            operation.Finish();
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (operation != null && !isDone) { cts?.Cancel(); Complete(Result.ConnectionError, "Request aborted", responseCode); }
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; }
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        internal void Finish() => SetDone();
    }
}
