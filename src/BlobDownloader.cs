/*
 * Downloads attachment blobs for one signed-in user into blobs/<userId>, sending that user's
 * bearer token. One downloader is kept per user id. The web URL given as the id is rewritten to
 * the API blob URL for fetching, while the local file name is the URL's last path segment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;

namespace Desktop
{
    /// <summary>
    /// This class handles all interaction with the blob content subfolder.
    /// It associates each blob id (url) with its local path, minimizes disk I/O,
    /// and guards against multiple concurrent queries (but does not cache files,
    /// that is done at a higher layer).
    /// </summary>
    class BlobDownloader : Downloader
    {
        private static readonly object Lock = new object();
        private static readonly Dictionary<string, BlobDownloader> Instances = new Dictionary<string, BlobDownloader>();
        private readonly Syncer _syncer;

        private BlobDownloader(Syncer syncer)
            : base(Path.Combine("blobs", syncer.User.UserId), Path.Combine("blobsTmp", syncer.User.UserId))
        {
            _syncer = syncer;
        }

        /// <summary>
        /// Keyed by user id, so a later Syncer for the same user reuses the downloader built with
        /// the first Syncer and takes its token from that Syncer.
        /// </summary>
        public static BlobDownloader GetInstance(Syncer syncer)
        {
            lock (Lock)
            {
                if (!Instances.ContainsKey(syncer.User.UserId))
                {
                    Instances[syncer.User.UserId] = new BlobDownloader(syncer);
                }
                return Instances[syncer.User.UserId];
            }
        }

        protected override string GetFilePathSuffix(string subfolder, string id)
        {
            // Only the last segment is used, so two URLs ending in the same hash share one local
            // file.
            return Path.Combine(subfolder, new Uri(id).Segments.Last());
        }

        protected override Uri GetUri(string id)
        {
            return new Uri(TransformBlobUrl(id));
        }

        /// <summary>
        /// Web version URLS have a deterministic form:
        ///     {web host}/{threadId}/{title}/blob/{...}/{hash}
        /// Transform to API blob url:
        ///     {api host}/2/blob/{threadId}/{hash}
        /// </summary>
        public static string TransformBlobUrl(string webBlobUrl)
        {
            // Uses the last two path segments as the thread id and the hash. For example,
            // /p/q/r?s=k gives threadId q, hash r and secret k. A path with only one segment
            // returns null.
            var uri = new Uri(webBlobUrl);
            var parts = uri.AbsolutePath.Substring(1).Split('/');
            if (parts.Length < 2)
                return null;
            var threadId = parts[parts.Length - 2];
            var hash = parts[parts.Length - 1];
            string secret = null;
            if (uri.Query.Length > 0)
            {
                var queryCollection = HttpUtility.ParseQueryString(uri.Query);
                secret = queryCollection.Get("s");
            }
            return GetBlobUrl(threadId, secret, hash);
        }
        
        public static string GetBlobUrl(string threadId, string secretPath, string hash)
        {
            // The secret is appended as the s parameter only when it is non-empty.
            if (!string.IsNullOrEmpty(secretPath))
            {
                return string.Format("{0}/2/blob/{1}/{2}?s={3}", Host.ApiBaseUrl, threadId,
                    hash, secretPath);
            }
            return string.Format("{0}/2/blob/{1}/{2}", Host.ApiBaseUrl, threadId, hash);
        }

        /// <summary>
        /// Adds the user's bearer token and the client identification headers to every blob
        /// request.
        /// </summary>
        protected override WebClient NewWebClient()
        {
            var webClient = base.NewWebClient();
            webClient.Headers.Add("Authorization", string.Format("Bearer {0}", _syncer.User.AuthToken));
            webClient.Headers.Add("User-Agent", Build.GetMiscUserAgent());
            webClient.Headers.Add("X-Quip-Device-Version", DeviceVersion.Instance().GetDeviceVersion());
            return webClient;
        }
    }
}
