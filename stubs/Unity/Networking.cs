// Stand-in for UnityEngine.Networking: real HTTP through HttpClient. When the environment variable
// STANDIN_API_URL is set, every https:// request goes to that base instead, path and query kept.
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWWForm
    {
        internal readonly MultipartFormDataContent content = new MultipartFormDataContent();

        public void AddField(string fieldName, string value) => content.Add(new StringContent(value ?? ""), fieldName);

        public void AddBinaryData(string fieldName, byte[] contents) =>
            content.Add(new ByteArrayContent(contents), fieldName, fieldName);
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly CancellationTokenSource abort = new CancellationTokenSource();
        readonly HttpRequestMessage message = new HttpRequestMessage();

        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public string url { get; set; }
        public string method { get; set; } = "GET";
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandler();
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest { url = uri };

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            var request = new UnityWebRequest { url = uri, method = "POST" };
            request.message.Content = formData.content;
            return request;
        }

        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            var request = new UnityWebRequest { url = uri, method = "POST" };
            request.message.Content = new StringContent(postData, Encoding.UTF8);
            request.message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
            return request;
        }

        /// <summary>
        /// Content headers such as Content-Type cannot go on the request headers and are silently
        /// dropped here, whereas Unity sets them.
        /// </summary>
        public void SetRequestHeader(string name, string value) => message.Headers.TryAddWithoutValidation(name, value);

        /// <summary>Completes on the caller's SynchronizationContext; the download handler gets data there too.</summary>
        public async Task SendWebRequest()
        {
            // Unity's SendWebRequest returns an AsyncOperation; this version is a Task that
            // callers await directly.
            var standIn = Environment.GetEnvironmentVariable("STANDIN_API_URL");
            var uri = new Uri(url);
            message.RequestUri = uri.Scheme == "https" && !string.IsNullOrEmpty(standIn)
                ? new Uri(standIn.TrimEnd('/') + uri.PathAndQuery) : uri;
            message.Method = new HttpMethod(method);
            try
            {
                using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, abort.Token);
                using var body = await response.Content.ReadAsStreamAsync(abort.Token);
                var buffer = new byte[8192];
                int read;
                while ((read = await body.ReadAsync(buffer, abort.Token)) > 0)
                {
                    abort.Token.ThrowIfCancellationRequested();
                    downloadHandler.Receive(buffer, read);
                }
                result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                if (!response.IsSuccessStatusCode)
                    error = $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
            }
            catch (Exception e) when (e is HttpRequestException || e is OperationCanceledException || e is IOException)
            {
                result = Result.ConnectionError;
                error = abort.IsCancellationRequested ? "Request aborted" : e.Message;
            }
        }

        public void Abort() => abort.Cancel();

        public void Dispose() => message.Dispose();
    }

    /// <summary>Keeps the whole answer for data and text.</summary>
    public class DownloadHandler
    {
        readonly MemoryStream received = new MemoryStream();
        public byte[] data => received.ToArray();
        public string text => Encoding.UTF8.GetString(data);

        /// <summary>
        /// The return value of ReceiveData is dropped, so returning false does not stop the
        /// download as it does in Unity.
        /// </summary>
        internal void Receive(byte[] data, int dataLength) => ReceiveData(data, dataLength);

        protected virtual bool ReceiveData(byte[] data, int dataLength)
        {
            received.Write(data, 0, dataLength);
            return true;
        }
    }

    /// <summary>Hands each piece of the answer to ReceiveData as it arrives.</summary>
    public abstract class DownloadHandlerScript : DownloadHandler
    {
    }
}
