/*
 * Serves blob downloads from a per-user temp cache. A request for an API blob URL
 * (Host.ApiBaseUrl + "/2/blob/", where RequestHandler sends blob requests) is answered from the
 * cached file when one exists. Otherwise a background download starts and CEF
 * loads the URL itself. The constructor creates the cache folder up front so later lookups and
 * downloads have a directory.
 */
using System.IO;
using System.Text.RegularExpressions;
using CefSharp;

namespace Desktop.WebViewHandlers
{
    class ResourceHandlerFactory : IResourceHandlerFactory
    {
        private readonly Syncer _syncer;

        public ResourceHandlerFactory(Syncer syncer)
        {
            _syncer = syncer;

            string path = IoUtils.GetTempFolderPath(syncer.User.UserId);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        public void RegisterHandler(string url, ResourceHandler handler)
        {
        }

        public void UnregisterHandler(string url)
        {
        }

        public IResourceHandler GetResourceHandler(IWebBrowser browserControl, IBrowser browser, IFrame frame,
            IRequest request)
        {
            // Returning null lets CEF fetch every non-blob URL normally.
            if (!Regex.Match(request.Url, Regex.Escape(Host.ApiBaseUrl + "/2/blob/"), RegexOptions.IgnoreCase).Success)
                return null;
            var filePath = BlobDownloader.GetInstance(_syncer).GetFilePath(request.Url);
            if (new FileInfo(filePath).Exists)
            {
                return ResourceHandler.FromFileName(filePath, null);
            }

            // The first request for an uncached blob still goes to the network; only later
            // requests can be served from the file.
            BlobDownloader.GetInstance(_syncer).DownloadFileAsync(request.Url, null);
            return null;
        }

        public bool HasHandlers
        {
            get { return true; }
        }
    }
}
