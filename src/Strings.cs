/*
 * String helpers for building request URLs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Desktop
{
    static class Strings
    {
        /// <summary>
        /// Appends each pair URL-encoded, after ? or after &amp; when the URL has a query already.
        /// </summary>
        public static string AddQueryString(string url, Dictionary<string, string> args)
        {
            if (args == null || args.Count == 0)
            {
                return url;
            }
            var query = string.Join("&",
                args.Select(arg => HttpUtility.UrlEncode(arg.Key) + "=" + HttpUtility.UrlEncode(arg.Value)));
            return url + (url.Contains("?") ? "&" : "?") + query;
        }
    }
}
