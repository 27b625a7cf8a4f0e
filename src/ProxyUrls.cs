/*
 * API calls the page makes on the web host are sent to the API host instead.
 */
using System;

namespace Desktop
{
    static class ProxyUrls
    {
        private const string ApiPath = "/2/";

        public static bool ShouldProxy(string url)
        {
            return url.StartsWith(Host.WebBaseUrl + ApiPath);
        }

        /// <summary>
        /// The same path and query on the API host.
        /// </summary>
        public static string GetProxiedUrl(string url)
        {
            return Host.ApiBaseUrl + new Uri(url).PathAndQuery;
        }
    }
}
