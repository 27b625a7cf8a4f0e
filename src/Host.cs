/*
 * Builds the application's server and page addresses from two user settings, which are read once
 * into static fields when the class is first used. ServerType chooses the web, API and CDN bases,
 * and EditorType chooses whether the UI page loads from a local dev server or a packaged HTML
 * file. Changing either setting takes effect only in a new process.
 */
using System;
using Desktop.Properties;

namespace Desktop
{
    internal enum HostType
    {
        HostProduction = 0,
        HostStaging = 1,
        HostLocal = 2
    }

    class Host
    {
        public const string Localhost = "http://localhost";

        /// <summary>
        /// UseLocalServer picks the local host, and otherwise production is used; EditorType
        /// follows UseLocalResources the same way.
        /// </summary>
        private static readonly HostType ServerType = Settings.Default.UseLocalServer ?
            HostType.HostLocal : HostType.HostProduction;

        private static readonly HostType EditorType = Settings.Default.UseLocalResources ?
            HostType.HostLocal : HostType.HostProduction;

        public static string ReactAppUrl
        {
            get
            {
                if (EditorType == HostType.HostLocal)
                {
                    return string.Format("{0}:9010/native", Localhost);
                }
                return string.Format("file:///{0}", Localization.GetHtmlPath().Replace("\\", "/"));
            }
        }

        public static string WebBaseUrl
        {
            get
            {
                switch (ServerType)
                {
                case HostType.HostProduction:
                    return "https://jaltetra.example";

                case HostType.HostStaging:
                    return "https://staging.jaltetra.example";

                case HostType.HostLocal:
                    return string.Format("{0}:9010", Localhost);

                // Reached only for a value outside the three enum members.
                default:
                    throw new InvalidOperationException("Invalid host type");
                }
            }
        }

        public static bool IsJaltetraWebUrl(string url)
        {
            var hostCheck = new UriBuilder(url);
            var jaltetraHost = new UriBuilder(WebBaseUrl);

            return hostCheck.Host == jaltetraHost.Host;
        }

        public static string ApiBaseUrl
        {
            get {
                switch (ServerType)
                {
                case HostType.HostProduction:
                    return "https://api.jaltetra.example";

                case HostType.HostStaging:
                    return "https://api-staging.jaltetra.example";

                case HostType.HostLocal:
                    return string.Format("{0}:9020", Localhost);

                default:
                    throw new InvalidOperationException("Invalid host type");
                }
            }
        }

        public static string CdnBaseUrl
        {
            get
            {
                switch (ServerType)
                {
                case HostType.HostProduction:
                case HostType.HostStaging:
                    return "https://cdn.jaltetra.example";

                case HostType.HostLocal:
                    return string.Format("{0}:7000", Localhost);

                default:
                    throw new InvalidOperationException("Invalid host type");
                }
            }
        }
    }
}
