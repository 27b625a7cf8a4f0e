/*
 * Stand-in for CefSharp's global entry points: Cef (start, stop, the cookie manager), the
 * resource handler types a factory hands back, and the browser extension methods the project
 * calls. The cookie store is one per process and shared by every stand-in browser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CefSharp.WinForms;

namespace CefSharp
{
    public class CefSettings
    {
    }

    public static class Cef
    {
        /// <summary>
        /// Cookies by host, then by name.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Cookies =
            new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// The stand-in has no engine to start or stop.
        /// </summary>
        public static bool Initialize(CefSettings settings)
        {
            return true;
        }

        public static void Shutdown()
        {
        }

        public static CookieManager GetGlobalCookieManager()
        {
            return new CookieManager();
        }

        /// <summary>
        /// Keeps the name and value of a Set-Cookie header for the host.
        /// </summary>
        internal static void SetCookie(string host, string setCookie)
        {
            var pair = setCookie.Split(';')[0].Split(new[] { '=' }, 2);
            lock (Cookies)
            {
                if (!Cookies.ContainsKey(host))
                {
                    Cookies[host] = new Dictionary<string, string>();
                }
                Cookies[host][pair[0].Trim()] = pair.Length > 1 ? pair[1].Trim() : "";
            }
        }

        /// <summary>
        /// The Cookie header for a request to the host, or null when there is none.
        /// </summary>
        internal static string GetCookieHeader(string host)
        {
            lock (Cookies)
            {
                Dictionary<string, string> cookies;
                if (!Cookies.TryGetValue(host, out cookies) || cookies.Count == 0)
                {
                    return null;
                }
                return string.Join("; ", cookies.Select(c => c.Key + "=" + c.Value));
            }
        }

        public class CookieManager
        {
            /// <summary>
            /// Visits every stored cookie in turn, deletes those the visitor marks and stops when
            /// the visitor returns false.
            /// </summary>
            public bool VisitAllCookies(ICookieVisitor visitor)
            {
                lock (Cookies)
                {
                    var all = Cookies.SelectMany(host => host.Value.Select(c => new Cookie
                        { Domain = host.Key, Name = c.Key, Value = c.Value })).ToList();
                    for (var i = 0; i < all.Count; i++)
                    {
                        var delete = false;
                        var more = visitor.Visit(all[i], i, all.Count, ref delete);
                        if (delete)
                        {
                            Cookies[all[i].Domain].Remove(all[i].Name);
                        }
                        if (!more)
                        {
                            break;
                        }
                    }
                }
                return true;
            }
        }
    }

    public interface IResourceHandler
    {
        Stream Stream { get; }
    }

    public interface IResourceHandlerFactory
    {
        IResourceHandler GetResourceHandler(IWebBrowser browserControl, IBrowser browser, IFrame frame,
            IRequest request);

        bool HasHandlers { get; }
    }

    public class ResourceHandler : IResourceHandler
    {
        public Stream Stream { get; private set; }

        /// <summary>
        /// Reads the file at once, so the file is not held open while the page is shown.
        /// </summary>
        public static ResourceHandler FromFileName(string fileName, string mimeType)
        {
            return new ResourceHandler { Stream = new MemoryStream(File.ReadAllBytes(fileName)) };
        }
    }

    public static class WebBrowserExtensions
    {
        /// <summary>
        /// The stand-in runs no script: it lists each one under the page it was sent to.
        /// </summary>
        public static void ExecuteScriptAsync(this IWebBrowser browser, string script)
        {
            ((ChromiumWebBrowser) browser).AddScript(script);
        }

        /// <summary>
        /// A window with the browser's address and the source of its page.
        /// </summary>
        public static void ShowDevTools(this IWebBrowser browser)
        {
            var chromium = (ChromiumWebBrowser) browser;
            var form = new Form { Text = "Developer Tools", Width = 700, Height = 500 };
            form.Controls.Add(new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Both,
                Dock = DockStyle.Fill,
                Text = chromium.Address + Environment.NewLine + Environment.NewLine + chromium.Source
            });
            form.Show();
        }
    }
}
