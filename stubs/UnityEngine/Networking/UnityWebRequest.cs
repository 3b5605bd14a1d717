// Stand-in for UnityEngine.Networking.UnityWebRequest (Unity web module): real HTTP through HttpClient and real file reads for file:// URLs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbHEAD = "HEAD";
        public const string kHttpVerbPOST = "POST";

        private static readonly HttpClient Http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = true }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        private readonly Dictionary<string, string> _requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> _responseHeaders;
        private CancellationTokenSource _cancel;
        private UnityWebRequestAsyncOperation _operation;
        private long _downloadedBytes;
        private long _expectedBytes = -1;
        private bool _aborted;
        private bool _disposed;

        public UnityWebRequest() : this(null, kHttpVerbGET)
        {
        }

        public UnityWebRequest(string url, string method) : this(url, method, null, null)
        {
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }
        public string method { get; set; }
        /// <summary>
        /// Unity's timeout has a setter, but here it is get-only and stays 0. As a result,
        /// SendWebRequest never calls CancelAfter, and "Request timeout" can only come from a
        /// cancellation that was not caused by Abort.
        /// </summary>
        public int timeout { get; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        /// <summary>
        /// Both dispose flags are get-only and always true in this stub; in Unity they can be set,
        /// so a caller can keep a handler alive after Dispose.
        /// </summary>
        public bool disposeDownloadHandlerOnDispose { get; } = true;
        public bool disposeUploadHandlerOnDispose { get; } = true;
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public ulong downloadedBytes => (ulong)Math.Max(0L, Interlocked.Read(ref _downloadedBytes));
        public ulong uploadedBytes { get; private set; }

        // 0..1; -1 before the request starts, as in Unity.
        public float downloadProgress
        {
            get
            {
                if (_operation == null)
                {
                    return -1f;
                }
                if (isDone)
                {
                    return 1f;
                }
                long expected = Interlocked.Read(ref _expectedBytes);
                return expected > 0 ? Math.Min(1f, (float)downloadedBytes / expected) : 0f;
            }
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            UploadHandlerRaw upload = new UploadHandlerRaw(formData?.data) { contentType = formData?.ContentType };
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), upload);
        }

        public string GetResponseHeader(string name)
        {
            Dictionary<string, string> headers = _responseHeaders;
            return headers != null && name != null && headers.TryGetValue(name, out string v) ? v : null;
        }

        // Starts the request on a worker; the operation completes on the frame loop's thread (between frames).
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_operation != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent.");
            }
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(UnityWebRequest));
            }
            _operation = new UnityWebRequestAsyncOperation(this);
            _cancel = new CancellationTokenSource();
            if (timeout > 0)
            {
                _cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            }
            CancellationToken token = _cancel.Token;
            Task.Run(() => RunAsync(token));
            return _operation;
        }

        public void Abort()
        {
            if (_operation == null || isDone)
            {
                return;
            }
            _aborted = true;
            _cancel?.Cancel();
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            Abort();
            if (disposeDownloadHandlerOnDispose)
            {
                downloadHandler?.Dispose();
            }
            if (disposeUploadHandlerOnDispose)
            {
                uploadHandler?.Dispose();
            }
        }

        private async Task RunAsync(CancellationToken token)
        {
            Result outcome;
            long code = 0;
            string message = null;
            DownloadHandler handler = downloadHandler;
            try
            {
                Uri target = new Uri(url, UriKind.Absolute);
                if (target.IsFile)
                {
                    code = await ReadFileAsync(target.LocalPath, handler, token);
                    outcome = code == 200 ? Result.Success : Result.ConnectionError;
                    message = code == 200 ? null : "Cannot connect to destination host";
                }
                else
                {
                    code = await SendHttpAsync(target, handler, token);
                    outcome = code >= 400 ? Result.ProtocolError : Result.Success;
                    message = code >= 400 ? "HTTP/1.1 " + code + " " + ReasonPhrase(code) : null;
                }
                handler?.OnComplete();
            }
            catch (Exception ex) when (ex is OperationCanceledException || ex is TaskCanceledException)
            {
                outcome = Result.ConnectionError;
                message = _aborted ? "Request aborted" : "Request timeout";
                handler?.OnAbort();
            }
            catch (UriFormatException)
            {
                outcome = Result.ConnectionError;
                message = "Cannot resolve destination host";
                handler?.OnAbort(false);
            }
            catch (HttpRequestException ex)
            {
                outcome = Result.ConnectionError;
                message = "Cannot connect to destination host" + (ex.Message != null ? " (" + ex.Message + ")" : string.Empty);
                handler?.OnAbort(false);
            }
            catch (Exception ex)
            {
                outcome = Result.DataProcessingError;
                message = ex.Message;
                handler?.OnAbort(false);
            }
            Finish(outcome, code, message);
        }

        private void Finish(Result outcome, long code, string message)
        {
            void Complete(object _)
            {
                responseCode = code;
                error = message;
                result = outcome;
                isDone = true;
                _operation.Complete();
            }
            SynchronizationContext loop = EngineLoop.SynchronizationContext;
            if (loop != null)
            {
                loop.Post(Complete, null);
            }
            else
            {
                Complete(null);
            }
        }

        private async Task<long> ReadFileAsync(string path, DownloadHandler handler, CancellationToken token)
        {
            if (!File.Exists(path))
            {
                return 404;
            }
            _responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using FileStream file = File.OpenRead(path);
            _responseHeaders["Content-Length"] = file.Length.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Interlocked.Exchange(ref _expectedBytes, file.Length);
            if (method != kHttpVerbHEAD)
            {
                await CopyAsync(file, handler, token);
            }
            return 200;
        }

        private async Task<long> SendHttpAsync(Uri target, DownloadHandler handler, CancellationToken token)
        {
            using HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), target);
            byte[] body = uploadHandler?.data;
            if (body != null)
            {
                message.Content = new ByteArrayContent(body);
                string type = uploadHandler.contentType;
                if (!string.IsNullOrEmpty(type))
                {
                    message.Content.Headers.TryAddWithoutValidation("Content-Type", type);
                }
            }
            foreach (KeyValuePair<string, string> header in _requestHeaders)
            {
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                {
                    message.Content ??= new ByteArrayContent(new byte[0]);
                    message.Content.Headers.Remove(header.Key);
                    message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            using HttpResponseMessage response = await Http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token);
            uploadedBytes = (ulong)(body?.Length ?? 0);
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, IEnumerable<string>> h in response.Headers)
            {
                headers[h.Key] = string.Join(", ", h.Value);
            }
            foreach (KeyValuePair<string, IEnumerable<string>> h in response.Content.Headers)
            {
                headers[h.Key] = string.Join(", ", h.Value);
            }
            _responseHeaders = headers;
            Interlocked.Exchange(ref _expectedBytes, response.Content.Headers.ContentLength ?? -1);
            if (method != kHttpVerbHEAD)
            {
                using Stream stream = await response.Content.ReadAsStreamAsync(token);
                await CopyAsync(stream, handler, token);
            }
            return (long)response.StatusCode;
        }

        private async Task CopyAsync(Stream from, DownloadHandler handler, CancellationToken token)
        {
            handler?.OnBegin(Interlocked.Read(ref _expectedBytes));
            byte[] buffer = new byte[81920];
            int read;
            while ((read = await from.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
            {
                handler?.OnReceive(buffer, read);
                Interlocked.Add(ref _downloadedBytes, read);
                _operation.progress = Math.Min(0.99f, downloadProgress);
            }
        }

        private static string ReasonPhrase(long code) => code switch
        {
            400 => "Bad Request",
            401 => "Unauthorized",
            403 => "Forbidden",
            404 => "Not Found",
            500 => "Internal Server Error",
            503 => "Service Unavailable",
            _ => "Error"
        };
    }

    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        public UnityWebRequest webRequest { get; }
    }
}
