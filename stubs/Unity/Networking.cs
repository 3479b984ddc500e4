// Stand-in for UnityEngine.Networking: real HTTP. UNITY_URL_REWRITE holding FROM=TO rewrites a URL that
// starts with FROM, e.g. https://patch-storage.example=http://127.0.0.1:8000 reaches the patch server stand-in.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }

        public string text => data == null ? null : Encoding.UTF8.GetString(data);
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        /// <summary>
        /// HttpClient's default 100-second timeout limits the wait for response headers here,
        /// whereas UnityWebRequest has no timeout unless its timeout property is set.
        /// </summary>
        static readonly HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false });

        readonly string url;
        readonly CancellationTokenSource cancel = new();
        UnityWebRequestAsyncOperation operation;

        /// <summary>
        /// Requests can be made here only through Get, while Unity also offers public constructors
        /// and other HTTP verbs.
        /// </summary>
        UnityWebRequest(string url)
        {
            this.url = url;
        }

        public DownloadHandler downloadHandler { get; set; } = new DownloadHandlerBuffer();

        public Result result { get; private set; } = Result.InProgress;

        public string error { get; private set; }

        public float downloadProgress { get; private set; }

        public bool isDone => operation != null && operation.isDone;

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri);
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            operation = new UnityWebRequestAsyncOperation();
            Task.Run(Fetch);
            return operation;
        }

        async Task Fetch()
        {
            try
            {
                using var response = await client.GetAsync(Rewrite(url), HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                long? length = response.Content.Headers.ContentLength;
                var body = new MemoryStream();
                using (var stream = await response.Content.ReadAsStreamAsync())
                {
                    var buffer = new byte[16384];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancel.Token)) > 0)
                    {
                        body.Write(buffer, 0, read);
                        downloadProgress = length > 0 ? (float)body.Length / length.Value : 0.5f;
                    }
                }
                downloadHandler.data = body.ToArray();
                downloadProgress = 1f;
                if (response.IsSuccessStatusCode)
                {
                    result = Result.Success;
                }
                else
                {
                    result = Result.ProtocolError;
                    error = $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
                }
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host: " + e.GetBaseException().Message;
            }
            operation.isDone = true;
        }

        static string Rewrite(string url)
        {
            string[] rule = (Environment.GetEnvironmentVariable("UNITY_URL_REWRITE") ?? "").Split(new[] { '=' }, 2);
            return rule.Length == 2 && url.StartsWith(rule[0]) ? rule[1] + url.Substring(rule[0].Length) : url;
        }

        public void Dispose()
        {
            cancel.Cancel();
        }
    }
}
