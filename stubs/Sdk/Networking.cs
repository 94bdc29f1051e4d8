// Stand-in for the engine's UnityEngine.Networking namespace: UnityWebRequest and its handlers as
// Https calls them. Requests are really sent through System.Net.Http; a refused or unreachable
// connection is a ConnectionError and an HTTP status of 400 or more a ProtocolError.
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
        /// <summary>
        /// This stub's Result has no DataProcessingError member, which UnityWebRequest.Result has
        /// in Unity.
        /// </summary>
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError
        }

        private static readonly HttpClient Client = new HttpClient();

        private readonly string url;
        private readonly string method;
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();

        private UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public bool disposeUploadHandlerOnDispose { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }

        public static UnityWebRequest PostWwwForm(string uri, string form)
        {
            UnityWebRequest request = new UnityWebRequest(uri, "POST");
            request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(form ?? string.Empty));
            request.downloadHandler = new DownloadHandlerBuffer();
            request.headers["Content-Type"] = "application/x-www-form-urlencoded";
            return request;
        }

        public void SetRequestHeader(string name, string value)
        {
            headers[name] = value;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            result = Result.InProgress;
            return new UnityWebRequestAsyncOperation(this, Send(cancel.Token));
        }

        /// <summary>
        /// Here Dispose only cancels the pending send and, when the flag is set, drops the upload
        /// handler reference without disposing it; Unity's Dispose also disposes the handlers its
        /// dispose flags select.
        /// </summary>
        public void Dispose()
        {
            cancel.Cancel();
            if (disposeUploadHandlerOnDispose)
            {
                uploadHandler = null;
            }
        }

        private async Task Send(CancellationToken token)
        {
            try
            {
                using HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.Data);
                }

                foreach (KeyValuePair<string, string> header in headers)
                {
                    if (message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    {
                        continue;
                    }

                    message.Content ??= new ByteArrayContent(Array.Empty<byte>());
                    message.Content.Headers.Remove(header.Key);
                    message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }

                using HttpResponseMessage response = await Client.SendAsync(message, token).ConfigureAwait(false);
                byte[] body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                responseCode = (long)response.StatusCode;
                downloadHandler?.Receive(body);
                if (responseCode >= 400)
                {
                    error = "HTTP/" + response.Version + " " + responseCode + " " + response.ReasonPhrase;
                    result = Result.ProtocolError;
                    return;
                }

                result = Result.Success;
            }
            catch (Exception exception)
            {
                responseCode = 0;
                error = exception.InnerException?.Message ?? exception.Message;
                result = Result.ConnectionError;
            }
        }
    }

    /// <summary>
    /// In Unity this class derives from AsyncOperation and offers webRequest, isDone, progress and
    /// a completed event; this stub only keeps the request and its sending task as internal
    /// members.
    /// </summary>
    public class UnityWebRequestAsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request, Task sending)
        {
            Request = request;
            Sending = sending;
        }

        internal UnityWebRequest Request { get; }
        internal Task Sending { get; }
    }

    public class DownloadHandler
    {
        private byte[] data = Array.Empty<byte>();

        public string text
        {
            get { return Encoding.UTF8.GetString(data); }
        }

        internal void Receive(byte[] body)
        {
            data = body ?? Array.Empty<byte>();
        }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UploadHandler
    {
        internal UploadHandler(byte[] data)
        {
            Data = data ?? Array.Empty<byte>();
        }

        internal byte[] Data { get; }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) : base(data)
        {
        }
    }
}
