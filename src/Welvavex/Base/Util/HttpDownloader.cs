using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace Welvavex.Base.Util
{
    /// <summary>
    /// Downloads on its own thread, asking with a Range header for the bytes after those already on
    /// disk. The callbacks of all downloaders run under one shared lock, as their owner's counters
    /// are not thread-safe.
    /// </summary>
    public class HttpDownloader : IDownloader
    {
        private static readonly HttpClient client = new HttpClient();
        private static readonly object callbackLock = new object();
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();

        public string url { get; set; }
        public Void_Bool_Object finCB { get; set; }
        public Void_Bytes_Int_Object downBytesCB { get; set; }
        public object userData { get; set; }

        public void Start(int existSize)
        {
            Thread thread = new Thread(() => Run(existSize));
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Does not wait for the thread, since it is called from inside the last finCB; a destroyed
        /// downloader calls back no more.
        /// </summary>
        public void Destroy()
        {
            lock (callbackLock)
            {
                cancel.Cancel();
            }
        }

        private void Run(int existSize)
        {
            bool succ = false;
            try
            {
                HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url);
                if (existSize > 0)
                    req.Headers.Range = new RangeHeaderValue(existSize, null);
                using (HttpResponseMessage resp = client.Send(req, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                using (Stream stream = resp.EnsureSuccessStatusCode().Content.ReadAsStream(cancel.Token))
                {
                    // A server that ignores Range sends the whole file, so the bytes already on
                    // disk are skipped.
                    int skip = resp.StatusCode == HttpStatusCode.PartialContent ? 0 : existSize;
                    byte[] buffer = new byte[64 * 1024];
                    int len;
                    while ((len = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        int skipped = Math.Min(skip, len);
                        skip -= skipped;
                        len -= skipped;
                        if (len == 0)
                            continue;
                        Buffer.BlockCopy(buffer, skipped, buffer, 0, len);
                        lock (callbackLock)
                        {
                            cancel.Token.ThrowIfCancellationRequested();
                            downBytesCB(buffer, len, userData);
                        }
                    }
                }
                succ = true;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("download failed: " + url + ": " + ex.Message);
            }

            lock (callbackLock)
            {
                if (!cancel.IsCancellationRequested)
                    finCB(succ, userData);
            }
        }
    }
}
