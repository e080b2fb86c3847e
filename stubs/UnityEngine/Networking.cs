// Stand-in for Unity's UnityWebRequest, handing on to System.Net.Http. SendWebRequest starts the
// exchange in the background; isDone turns true when the answer (or the failure) is in, and the
// code reads it from the frame loop as it would in the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class AsyncOperation
    {
    }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbPOST = "POST";

        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        // One client follows redirects and one doesn't; the follow limit is checked per request.
        private static readonly HttpClient s_follow = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true, MaxAutomaticRedirections = 32, UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };
        private static readonly HttpClient s_stay = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };

        private readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        private Dictionary<string, string> _responseHeaders;
        private CancellationTokenSource _cancel;
        private volatile bool _done;
        private bool _sent, _aborted, _disposed;
        private long _responseCode;
        private string _error;
        private Result _result = Result.InProgress;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        private readonly string url, method;
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        // Seconds; 0 waits for as long as it takes.
        public int timeout { get; set; }
        /// <summary>
        /// Any positive value selects the handler that follows up to 32 redirects, so other limits
        /// are not applied. A 3xx answer still left after those 32 ends as Success here.
        /// UnityWebRequest stops at the set limit with a redirect-limit error.
        /// </summary>
        public int redirectLimit { get; set; } = 32;

        public bool isDone => _done;
        public long responseCode => _responseCode;
        public string error => _done ? _error : null;
        public Result result => _done ? _result : Result.InProgress;

        public void SetRequestHeader(string name, string value)
        {
            if (_sent) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot modify headers");
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with a null or empty name");
            if (value is null) throw new ArgumentException("Cannot set a request header with a null value");
            _headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            _headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public string GetResponseHeader(string name)
        {
            if (_responseHeaders is null || name is null) return null;
            return _responseHeaders.TryGetValue(name, out var v) ? v : null;
        }

        /// <summary>
        /// The returned operation carries no isDone, progress or completed event, and a coroutine
        /// yielding it does not wait. Poll the request's own isDone instead. In Unity, yielding
        /// this operation waits until the request finishes.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (_sent) throw new InvalidOperationException("UnityWebRequest has already been sent");
            _sent = true;
            var op = new UnityWebRequestAsyncOperation();
            HttpRequestMessage message;
            try { message = Build(); }
            catch (Exception e) { Finish(0, Result.ConnectionError, e is UriFormatException ? "Malformed URL" : e.Message); return op; }
            _cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            var token = _cancel.Token;
            _ = Task.Run(() => Exchange(message, token));
            return op;
        }

        private HttpRequestMessage Build()
        {
            var message = new HttpRequestMessage(new HttpMethod(method ?? "GET"), new Uri(url));
            byte[] body = uploadHandler?.data;
            if (body is not null)
            {
                message.Content = new ByteArrayContent(body);
                if (!string.IsNullOrEmpty(uploadHandler.contentType))
                    message.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
            }
            foreach (var h in _headers)
            {
                if (message.Content is not null && IsContentHeader(h.Key))
                {
                    message.Content.Headers.Remove(h.Key);
                    message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                else if (!IsContentHeader(h.Key)) message.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            return message;
        }

        private static bool IsContentHeader(string name) => name.StartsWith("Content-", StringComparison.OrdinalIgnoreCase);

        private async Task Exchange(HttpRequestMessage message, CancellationToken token)
        {
            try
            {
                var client = redirectLimit > 0 ? s_follow : s_stay;
                using var response = await client.SendAsync(message, HttpCompletionOption.ResponseContentRead, token).ConfigureAwait(false);
                byte[] data = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var h in response.Headers.Concat(response.Content.Headers)) headers[h.Key] = string.Join(", ", h.Value);
                _responseHeaders = headers;
                downloadHandler?.Receive(data);
                int code = (int)response.StatusCode;
                if (code >= 300 && code < 400 && redirectLimit <= 0) Finish(code, Result.ConnectionError, "Redirect limit exceeded");
                else if (code >= 400) Finish(code, Result.ProtocolError, "HTTP/" + response.Version.ToString(2) + " " + code + " " + response.ReasonPhrase);
                else Finish(code, Result.Success, null);
            }
            catch (OperationCanceledException)
            {
                Finish(0, Result.ConnectionError, _aborted ? "Request aborted" : "Request timeout");
            }
            catch (HttpRequestException e)
            {
                Finish(0, Result.ConnectionError, e.InnerException is System.Net.Sockets.SocketException s && s.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound
                    ? "Cannot resolve destination host" : "Cannot connect to destination host");
            }
            catch (Exception e)
            {
                Finish(0, Result.ConnectionError, e.Message);
            }
            finally { message.Dispose(); }
        }

        private void Finish(long code, Result result, string error)
        {
            if (_done) return;
            _responseCode = code;
            _result = result;
            _error = error;
            _done = true;
        }

        public void Abort()
        {
            if (_done || !_sent) return;
            _aborted = true;
            try { _cancel?.Cancel(); } catch (ObjectDisposedException) { }
            Finish(_responseCode, Result.ConnectionError, "Request aborted");
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Abort();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
        }
    }

    public class UploadHandler
    {
        internal UploadHandler() { }

        internal byte[] data;
        public string contentType { get; set; }

        internal void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; contentType = "application/octet-stream"; }
    }

    public class DownloadHandler
    {
        internal DownloadHandler() { }

        private byte[] _data;

        internal byte[] data => _data;
        public string text => _data is null ? null : System.Text.Encoding.UTF8.GetString(_data);

        internal void Receive(byte[] bytes) => _data = bytes;

        internal void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public DownloadHandlerBuffer() { }
    }
}
