// Stand-in for the Unity engine's UnityWebRequest: http:// through HttpClient, file:// from disk, on a
// background task; isError when the request could not be made.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Send starts the transfer on the thread pool and returns an operation that is done when that
    /// task completes. The body lands in the download handler, or the exception message lands in
    /// error. When a body is uploaded, each header is tried as a content header first and falls
    /// back to the request headers.
    /// </summary>
    public class UnityWebRequest
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; }
        public string method { get; }
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool isError { get; private set; }
        public string error { get; private set; }

        public static UnityWebRequest Get(string url)
        {
            return new UnityWebRequest(url, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        }

        public void SetRequestHeader(string name, string value)
        {
            _headers[name] = value;
        }

        public AsyncOperation Send()
        {
            return new UnityWebRequestAsyncOperation(Task.Run(Run));
        }

        private async Task Run()
        {
            try
            {
                byte[] data;
                if (url.StartsWith("file://", StringComparison.Ordinal))
                {
                    data = File.ReadAllBytes(new Uri(url).LocalPath);
                }
                else
                {
                    using var request = new HttpRequestMessage(new HttpMethod(method), url);
                    if (uploadHandler != null)
                        request.Content = new ByteArrayContent(uploadHandler.data);
                    foreach (var header in _headers)
                        if (request.Content == null || !request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value))
                            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    using var cancel = new CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan);
                    using var response = await Client.SendAsync(request, cancel.Token);
                    data = await response.Content.ReadAsByteArrayAsync(cancel.Token);
                }

                if (downloadHandler != null)
                    downloadHandler.data = data;
            }
            catch (Exception e)
            {
                error = e.Message;
                isError = true;
            }
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        private readonly Task _task;

        internal UnityWebRequestAsyncOperation(Task task)
        {
            _task = task;
        }

        public override bool isDone => _task.IsCompleted;
    }

    public class UploadHandler
    {
        public byte[] data { get; protected set; }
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
        public byte[] data { get; internal set; }
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }
}
