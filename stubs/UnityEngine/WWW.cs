// Stands in for the engine's WWW download: a real HTTP GET (or a form POST) on a background task started at
// construction. A coroutine's `yield return www` waits until isDone.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW : IYieldDone, IDisposable
    {
        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseProxy = false });

        readonly string url;
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        volatile bool done;
        long received, total = -1;
        byte[] data = new byte[0];
        string err;
        bool bundleRead;
        AssetBundle bundle;

        public WWW(string url) : this(url, null) { }

        public WWW(string url, WWWForm form)
        {
            this.url = url;
            HttpContent content = form == null ? null : new FormUrlEncodedContent(form.fields);
            Task.Run(() => Fetch(content));
        }

        /// <summary>
        /// Ignores version and caches nothing, so each call downloads anew; Unity keeps the
        /// download in its cache under that version.
        /// </summary>
        public static WWW LoadFromCacheOrDownload(string url, int version)
        {
            return new WWW(url);
        }

        async Task Fetch(HttpContent content)
        {
            try {
                using (HttpRequestMessage request = new HttpRequestMessage(content == null ? HttpMethod.Get : HttpMethod.Post, url) { Content = content })
                using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token)) {
                    total = response.Content.Headers.ContentLength ?? -1;
                    MemoryStream body = new MemoryStream();
                    using (Stream stream = await response.Content.ReadAsStreamAsync(cancel.Token)) {
                        byte[] buffer = new byte[16384];
                        int n;
                        while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, cancel.Token)) > 0) {
                            body.Write(buffer, 0, n);
                            Interlocked.Add(ref received, n);
                        }
                    }
                    data = body.ToArray();
                    if (!response.IsSuccessStatusCode) err = (int)response.StatusCode + " " + response.ReasonPhrase;
                }
            } catch (Exception e) {
                err = e is OperationCanceledException ? "Aborted" : "Cannot connect to destination host (" + e.Message + ")";
            }
            done = true;
        }

        public bool isDone { get { return done; } }

        public float progress {
            get {
                if (done) return 1f;
                long t = Interlocked.Read(ref total);
                return t > 0 ? Math.Min(1f, (float)Interlocked.Read(ref received) / t) : 0f;
            }
        }

        public string error { get { return done ? err : null; } }

        public byte[] bytes { get { return done ? data : new byte[0]; } }

        public string text { get { return Encoding.UTF8.GetString(bytes); } }

        // A new texture each time it is read, sized from the picture's header (PNG or JPEG); a blank 8x8 one otherwise.
        public Texture2D texture {
            get {
                int width, height;
                if (!Texture2D.ReadSize(bytes, out width, out height)) width = height = 8;
                Texture2D t = new Texture2D(width, height);
                t.name = url == null ? "" : url.Substring(url.LastIndexOf('/') + 1);
                return t;
            }
        }

        // Built once from the downloaded bytes; null when the download failed or the bundle cannot be loaded.
        public AssetBundle assetBundle {
            get {
                if (!bundleRead && done && err == null) {
                    bundleRead = true;
                    bundle = AssetBundle.LoadFromBytes(data);
                }
                return bundle;
            }
        }

        public void Dispose()
        {
            cancel.Cancel();
        }
    }
}
