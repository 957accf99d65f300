// Stand-in for UnityEngine.Networking's UnityWebRequest (Unity is not available here): a real HTTP GET through one shared HttpClient.
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text { get; internal set; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        public UnityWebRequest webRequest { get; }
    }

    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Unity's Result also has DataProcessingError, which this stub lacks and never reports.
        /// </summary>
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        static readonly HttpClient client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        UnityWebRequestAsyncOperation operation;
        SynchronizationContext mainThread;
        volatile bool done;
        volatile bool aborted;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandler() };

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // A repeated call returns the first operation here, whereas Unity throws
            // InvalidOperationException once a request has already been sent.
            if (operation != null) return operation;
            operation = new UnityWebRequestAsyncOperation(this);
            mainThread = SynchronizationContext.Current;
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            Task.Run(Run);
            return operation;
        }

        async Task Run()
        {
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method ?? "GET"), url);
                using var response = await client.SendAsync(message, HttpCompletionOption.ResponseContentRead, cancel.Token).ConfigureAwait(false);
                responseCode = (long)response.StatusCode;
                byte[] body = await response.Content.ReadAsByteArrayAsync(cancel.Token).ConfigureAwait(false);
                if (downloadHandler != null)
                {
                    downloadHandler.data = body;
                    downloadHandler.text = Decode(body, response.Content.Headers.ContentType?.CharSet);
                }
                if (responseCode >= 400)
                {
                    result = Result.ProtocolError;
                    error = "HTTP/" + response.Version.ToString(2) + " " + responseCode + " " + response.ReasonPhrase;
                }
                else result = Result.Success;
            }
            catch (OperationCanceledException)
            {
                result = Result.ConnectionError;
                error = aborted ? "Request aborted" : "Request timeout";
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e is HttpRequestException && e.InnerException != null ? e.InnerException.Message : e.Message;
            }
            done = true;
            // The operation completes (and raises `completed`) on the main thread's frame loop when there is one, as in Unity.
            if (mainThread != null) mainThread.Post(_ => operation.SetDone(), null);
            else operation.SetDone();
        }

        static string Decode(byte[] body, string charset)
        {
            Encoding encoding = Encoding.UTF8;
            if (!string.IsNullOrEmpty(charset))
            {
                try { encoding = Encoding.GetEncoding(charset.Trim('"')); } catch (ArgumentException) { }
            }
            string text = encoding.GetString(body);
            return text.Length > 0 && text[0] == '\uFEFF' ? text.Substring(1) : text;
        }

        public void Dispose()
        {
            if (done || operation == null) return;
            aborted = true;
            cancel.Cancel();
        }
    }
}
