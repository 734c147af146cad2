// Stand-in for UnityEngine.Networking: UnityWebRequest really fetches http(s) and file:// URLs (a file URL's
// query is ignored); a malformed or relative URL ends in an error result. An asset bundle request reads a
// stand-in bundle, a plain text file naming one asset a line, and Caching remembers it with its hash.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        public string url { get; }
        public int timeout { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public float downloadProgress { get; private set; }
        public DownloadHandler downloadHandler { get; }

        internal UnityWebRequest(string url, DownloadHandler downloadHandler)
        {
            this.url = url;
            this.downloadHandler = downloadHandler;
        }

        public static UnityWebRequest Get(string url) => new UnityWebRequest(url, new DownloadHandler());

        public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation(this, Fetch());

        async Task Fetch()
        {
            try
            {
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || !(uri.IsFile || uri.Scheme == "http" || uri.Scheme == "https"))
                    throw new IOException("Cannot resolve destination host: " + url);
                downloadHandler.Receive(uri.IsFile ? await File.ReadAllBytesAsync(uri.LocalPath) : await Download(uri), uri);
                downloadProgress = 1f;
                result = Result.Success;
            }
            catch (HttpRequestException e) when (e.StatusCode != null)
            {
                result = Result.ProtocolError;
                error = "HTTP/1.1 " + (int)e.StatusCode + " " + e.StatusCode;
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e.Message;
            }
        }

        async Task<byte[]> Download(Uri uri)
        {
            using CancellationTokenSource timeoutSource = new CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan);
            using HttpResponseMessage response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeoutSource.Token);
            response.EnsureSuccessStatusCode();
            long length = response.Content.Headers.ContentLength ?? 0;
            using Stream stream = await response.Content.ReadAsStreamAsync(timeoutSource.Token);
            MemoryStream received = new MemoryStream();
            byte[] buffer = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(buffer, timeoutSource.Token)) > 0)
            {
                received.Write(buffer, 0, read);
                if (length > 0)
                    downloadProgress = (float)received.Length / length;
            }
            return received.ToArray();
        }

        /// <summary>
        /// Does nothing in this stub; Unity's Dispose aborts a request that is still running and
        /// frees its resources.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; }

        internal UnityWebRequestAsyncOperation(UnityWebRequest webRequest, Task task) : base(task)
        {
            this.webRequest = webRequest;
        }
    }

    public class DownloadHandler
    {
        public byte[] data { get; private set; }
        public string text => data == null ? null : Encoding.UTF8.GetString(data);

        internal virtual void Receive(byte[] data, Uri uri)
        {
            this.data = data;
        }
    }

    public class DownloadHandlerAssetBundle : DownloadHandler
    {
        readonly Hash128 hash;
        AssetBundle assetBundle;

        internal DownloadHandlerAssetBundle(Hash128 hash)
        {
            this.hash = hash;
        }

        internal override void Receive(byte[] data, Uri uri)
        {
            // Keeps the raw bytes readable through data and text, whereas Unity's asset bundle
            // handler does not allow raw data access.
            base.Receive(data, uri);
            assetBundle = new AssetBundle(Path.GetFileName(uri.LocalPath), text);
            if (hash.isValid)
                Caching.Remember(uri.GetLeftPart(UriPartial.Path), hash);
        }

        public static AssetBundle GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAssetBundle)?.assetBundle;
    }

    public static class UnityWebRequestAssetBundle
    {
        public static UnityWebRequest GetAssetBundle(string uri) => GetAssetBundle(uri, new Hash128(), 0);

        /// <summary>
        /// The crc is ignored here; Unity fails the request when a nonzero crc does not match the
        /// downloaded bundle.
        /// </summary>
        public static UnityWebRequest GetAssetBundle(string uri, Hash128 hash, uint crc) => new UnityWebRequest(uri, new DownloadHandlerAssetBundle(hash));
    }
}
