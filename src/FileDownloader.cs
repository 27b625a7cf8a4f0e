/*
 * Fetches a file to disk or an address into memory for the updater, building a new WebClient for
 * every call. CreateWebClient routes the client through the system proxy with the default
 * credentials and adds headers from the flags and user list captured at construction. Both
 * download methods loop: they try the given address first, and after any failure they try once
 * more with a lower-cased copy of it. If that second attempt also fails, the exception is rethrown
 * to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Splat;
using Squirrel;

namespace Desktop
{
    class FileDownloader : IFileDownloader, IEnableLogger
    {
        private readonly bool _employee;
        private readonly bool _tester;
        private readonly List<string> _users;

        public FileDownloader(bool employee, bool tester, IEnumerable<string> users)
        {
            _employee = employee;
            _tester = tester;
            // The user list is copied once here, so later changes to the caller's sequence never
            // reach requests; a null sequence throws at this point.
            _users = users.ToList();
        }

        public async Task DownloadFile(string url, string targetFile, Action<int> progress)
        {
            using(var wc = CreateWebClient()) {
                string retryUrl = null;
                // Starting at MinValue means the first progress event always passes the throttle
                // below.
                var lastSignalled = DateTime.MinValue;

                wc.DownloadProgressChanged += (sender, args) => {
                    var now = DateTime.Now;
                    // For example, with events at 300 ms and 600 ms after the last report, only
                    // the 600 ms event reaches the callback.
                    if (now - lastSignalled > TimeSpan.FromMilliseconds(500)) {
                        lastSignalled = now;
                        progress(args.ProgressPercentage);
                    }
                };

                while (true) {
                    try {
                        this.Log().Info("Downloading file: " + (retryUrl ?? url));
                        await wc.DownloadFileTaskAsync(retryUrl ?? url, targetFile);
                        return;
                    } catch (Exception) {
                        Logging.Warn("Failed downloading URL: " + (retryUrl ?? url));
                        // A non-null retryUrl means the lower-cased attempt has failed as well, so
                        // the exception goes to the caller.
                        if (retryUrl != null) {
                            throw;
                        }

                        // A second attempt is made even when lower-casing leaves the address
                        // unchanged.
                        retryUrl = url.ToLower();
                        // Resets the caller's progress to zero before the second download starts
                        // over.
                        progress(0);
                    }
                }
            }
        }

        public async Task<byte[]> DownloadUrl(string url)
        {
            using(var wc = CreateWebClient()) {
                string retryUrl = null;

                while (true) {
                    try {
                        this.Log().Info("Downloading url: " + (retryUrl ?? url));
                        return await wc.DownloadDataTaskAsync(retryUrl ?? url);
                    } catch (Exception) {
                        Logging.Warn("Failed downloading URL: " + (retryUrl ?? url));
                        // As in DownloadFile, a second failure is rethrown and the first one only
                        // leads to the retry.
                        if (retryUrl != null) {
                            throw;
                        }

                        retryUrl = url.ToLower();
                    }
                }
            }
        }

        private WebClient CreateWebClient()
        {
            var wc = new WebClient();

            var defaultWebProxy = WebRequest.DefaultWebProxy;
            // When there is no default proxy, the WebClient keeps its own proxy setting.
            if (defaultWebProxy != null) {
                defaultWebProxy.Credentials = CredentialCache.DefaultCredentials;
                wc.Proxy = defaultWebProxy;
            }

            if (_employee) {
                wc.Headers["X-Jaltetra-Employee"] = "1";
            }

            if (_tester) {
                wc.Headers["X-Jaltetra-Trusted-Tester"] = "1";
            }

            // The header is left out for an empty list; users "a" and "b" are sent as "a,b".
            if (_users.Any()) {
                wc.Headers["X-Jaltetra-Users"] = string.Join(",", _users);
            }

            return wc;
        }
    }
}
