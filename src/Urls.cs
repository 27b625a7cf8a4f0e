/*
 * Recognizes the web app's desktop sign-in result pages.
 */
namespace Desktop
{
    static class Urls
    {
        public static bool IsLoginCompleteUrl(string url)
        {
            return url.StartsWith(Host.WebBaseUrl + "/account/desktop-login-complete");
        }

        /// <summary>
        /// The page the server sends a refused sign-in to.
        /// </summary>
        public static bool IsIllegalUrl(string url)
        {
            return url.StartsWith(Host.WebBaseUrl + "/account/desktop-login-illegal");
        }
    }
}
