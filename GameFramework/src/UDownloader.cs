/*
 * Downloads one URL to a file on a worker thread that only writes shared byte counters, a state
 * code and an exception, while Update, run from the owner's frame loop, reads them and raises the
 * events. DownloadAsync must be called first, and after that Update once per frame. Release makes
 * the worker stop at its next read and makes Update return early. The state moves from Running to
 * Completed or Failed on the worker, then to Reported on the frame side.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace Common
{
    /// <summary>
    /// Downloads one URL to a file on a background thread. Its events are raised only from Update,
    /// which the owner calls every frame: progress, then once completed or failed.
    /// </summary>
    public class UDownloader
    {
        /// <summary>
        /// Running is 0, the field's default, so a new instance counts as running. Reported means
        /// Update has raised the outcome or Release was called, and after that Update does nothing.
        /// </summary>
        private const int Running = 0;
        private const int Completed = 1;
        private const int Failed = 2;
        private const int Reported = 3;

        /// <summary>
        /// One client shared by every instance in the process.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        private readonly Stopwatch _stopwatch = new Stopwatch();
        private Exception _exception;
        /// <summary>
        /// _received and _total are written by the worker and read by Update, so every access goes
        /// through Interlocked, because 64-bit reads are not atomic on every platform.
        /// </summary>
        private long _received;
        /// <summary>
        /// Volatile, so the worker's read loop and its catch block see a Release made on another
        /// thread.
        /// </summary>
        private volatile bool _released;
        private string _savePath;
        private volatile int _state;
        private long _total;

        public string Url { get; private set; }

        public event Action<string, string, float> OnDownloadCompleted;
        public event Action<string, string, Exception> OnDownloadFailed;
        public event Action<string, long, long, float> OnDownloadProgress;

        /// <summary>
        /// With resume, a file already at savePath is continued where the server allows it.
        /// </summary>
        public void DownloadAsync(string url, string savePath, bool resume)
        {
            Url = url;
            _savePath = savePath;
            _stopwatch.Start();
            new Thread(() => Download(resume)) { IsBackground = true }.Start();
        }

        private void Download(bool resume)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_savePath));
                // The resume offset is the length of the partial file, or 0 when resume is off or
                // no file exists; a 3000-byte file sends "Range: bytes=3000-".
                var offset = resume && File.Exists(_savePath) ? new FileInfo(_savePath).Length : 0;
                using var request = new HttpRequestMessage(HttpMethod.Get, Url);
                if (offset > 0)
                    request.Headers.Range = new RangeHeaderValue(offset, null);
                using var response = Client.Send(request, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                // A 200 reply means the server ignored the Range header and is sending the whole
                // file, so the offset drops to 0 and the file is recreated instead of appended to.
                if (response.StatusCode != HttpStatusCode.PartialContent)
                    offset = 0;
                Interlocked.Exchange(ref _received, offset);
                // The total is the bytes already on disk plus the length still to come. Offset
                // 3000 with Content-Length 7000 gives 10000. An unknown length on a fresh download
                // gives 0, which stops Update from reporting progress.
                Interlocked.Exchange(ref _total, offset + (response.Content.Headers.ContentLength ?? 0));
                using (var input = response.Content.ReadAsStream())
                using (var output = new FileStream(_savePath, offset > 0 ? FileMode.Append : FileMode.Create))
                {
                    var buffer = new byte[81920];
                    int read;
                    // _released is checked before each read, so Release ends the loop after at
                    // most one more 80 KB chunk, and the partial file is left for a later resume.
                    while (!_released && (read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        Interlocked.Add(ref _received, read);
                    }
                }

                if (!_released)
                    _state = Completed;
            }
            catch (Exception e)
            {
                // An error raised after Release is dropped, so the owner hears nothing.
                if (_released) return;
                _exception = e;
                _state = Failed;
            }
        }

        public void Update()
        {
            if (_state == Reported) return;
            // The state is read once into a local, so the progress and the outcome below agree
            // even if the worker changes it meanwhile.
            var state = _state;
            var seconds = (float)_stopwatch.Elapsed.TotalSeconds;
            var received = Interlocked.Read(ref _received);
            var total = Interlocked.Read(ref _total);
            if (total > 0)
                OnDownloadProgress?.Invoke(Url, received, total, received / Math.Max(seconds, 0.001f));
            if (state == Completed)
            {
                // Reported is set before the event, so a handler that calls Update again does not
                // raise it twice.
                _state = Reported;
                OnDownloadCompleted?.Invoke(Url, _savePath, seconds);
            }
            else if (state == Failed)
            {
                _state = Reported;
                OnDownloadFailed?.Invoke(Url, _savePath, _exception);
            }
        }

        /// <summary>
        /// Stops a running download; no event follows.
        /// </summary>
        public void Release()
        {
            _released = true;
            _state = Reported;
        }

        /// <summary>
        /// A byte count for display, such as "1.5 MB".
        /// </summary>
        public static string GetShownSize(double bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            var unit = 0;
            // Divides by 1024 until the value is below 1024 or the unit is TB, then prints at most
            // two decimals with invariant culture. 1572864 gives "1.5 MB", 0 gives "0 B", and 2048
            // TB stays "2048 TB".
            while (bytes >= 1024 && unit < units.Length - 1)
            {
                bytes /= 1024;
                unit += 1;
            }

            return bytes.ToString("0.##", CultureInfo.InvariantCulture) + " " + units[unit];
        }
    }
}
