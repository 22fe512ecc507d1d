// Stand-in for UnityEngine.Networking (UnityWebRequest and its handlers): real HTTP through
// System.Net.Http.HttpClient, sent in the background; the operation that SendWebRequest returns
// is done when the answer or the failure has come, so a coroutine that yields it waits for it.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        // One client for every request, as HttpClient is meant to be used; no proxy, since the
        // site is on loopback.
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { UseProxy = false, UseCookies = false })
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };

        private readonly string _url;
        private readonly string _method;
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private HttpResponseMessage _response;
        private volatile bool _done;

        public UnityWebRequest(string url, string method)
        {
            _url = url;
            _method = method;
        }

        public UploadHandler uploadHandler { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        /// <summary>Seconds before the request is given up; 0 waits for ever.</summary>
        public int timeout { get; set; }

        public Result result { get; private set; } = Result.InProgress;

        public long responseCode { get; private set; }

        public string error { get; private set; }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        }

        public void SetRequestHeader(string name, string value)
        {
            _headers[name] = value;
        }

        public string GetResponseHeader(string name)
        {
            if (_response == null)
            {
                return null;
            }
            if (_response.Headers.TryGetValues(name, out IEnumerable<string> values)
                || (_response.Content != null && _response.Content.Headers.TryGetValues(name, out values)))
            {
                return string.Join(", ", values);
            }
            return null;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // A second call starts another send of the same request in this stub, unlike Unity,
            // which throws an InvalidOperationException once a request has already been sent.
            Task.Run(Send);
            return new UnityWebRequestAsyncOperation(this);
        }

        internal bool Done => _done;

        private async Task Send()
        {
            try
            {
                var ask = new HttpRequestMessage(new HttpMethod(_method), _url);
                if (uploadHandler != null)
                {
                    ask.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]);
                }
                foreach (KeyValuePair<string, string> header in _headers)
                {
                    // Content headers (Content-Type) belong to the body in HttpClient.
                    if (!ask.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    {
                        ask.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                if (timeout > 0)
                {
                    _stop.CancelAfter(TimeSpan.FromSeconds(timeout));
                }
                _response = await Client.SendAsync(ask, _stop.Token).ConfigureAwait(false);
                byte[] body = await _response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                if (downloadHandler != null)
                {
                    downloadHandler.data = body;
                }
                responseCode = (long)_response.StatusCode;
                // As Unity: any answer is a success unless its status is 400 or above.
                if (responseCode >= 400)
                {
                    result = Result.ProtocolError;
                    error = "HTTP/1.1 " + responseCode + " " + _response.ReasonPhrase;
                }
                else
                {
                    result = Result.Success;
                }
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = _stop.IsCancellationRequested ? "Request timeout" : (e.InnerException ?? e).Message;
            }
            _done = true;
        }

        public void Dispose()
        {
            // The upload and download handlers are left alone here, so their data stays readable
            // after Dispose, unlike Unity, which disposes them by default along with the request.
            _stop.Cancel();
            _response?.Dispose();
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        private readonly UnityWebRequest _request;

        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            _request = request;
        }

        public override bool isDone => _request.Done;
    }

    public class UploadHandler
    {
        internal byte[] data;
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    public class DownloadHandler
    {
        internal byte[] data;

        public string text => data == null ? null : Encoding.UTF8.GetString(data);
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }
}
