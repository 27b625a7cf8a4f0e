/*
 * The single shared downloader for static resources. An id serves both as the relative file path
 * under the cdn folder and as the path appended to the CDN base URL.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Desktop
{
    /// <summary>
    /// A singleton class that handles all interaction with CDN resources.
    /// It associates each resource id (url) with its local path, minimizes disk I/O,
    /// and guards against multiple concurrent queries (but does not cache files,
    /// that is done at a higher layer).
    /// </summary>
    class CdnDownloader : Downloader
    {
        private static readonly CdnDownloader Instance = new CdnDownloader();
        private readonly Dictionary<string, List<Action<string>>> _inProgressPaths =
            new Dictionary<string, List<Action<string>>>();
        private readonly object _inProgressPathsLockObject = new object();

        public static CdnDownloader GetInstance()
        {
            return Instance;
        }

        public CdnDownloader()
            : base("cdn", "cdnTmp")
        {
        }

        protected override string GetFilePathSuffix(string subfolder, string id)
        {
            return Path.Combine(subfolder, id);
        }

        protected override Uri GetUri(string id)
        {
            // The id follows the base URL directly, with a #noloop fragment. The fragment stays
            // part of the Uri but is not sent in the HTTP request.
            return new Uri(string.Format("{0}/{1}#noloop", Host.CdnBaseUrl, id));
        }
    }
}
