/*
 * Stand-in for CefSharp's WinForms browser control. It renders no HTML: each navigation runs off
 * the main thread through the request handler and resource handler factory as CEF does, fetches
 * the page over HTTP (or from a file or a handler) and shows its title, text, links and images as
 * lines; a failure raises LoadError on that thread, as CEF does. A link click navigates, a
 * target=_blank link asks the life span handler, a right-click goes to the menu handler, and
 * scripts sent to the page are listed under it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private readonly FlowLayoutPanel _page;
        private readonly List<string> _scripts = new List<string>();
        private List<Control> _lines = new List<Control>();
        private bool _started;

        public ChromiumWebBrowser(string address)
        {
            Address = address;
            Dock = DockStyle.Fill;
            _page = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = Color.White
            };
            _page.MouseUp += OnPageMouseUp;
            Controls.Add(_page);
        }

        public string Address { get; private set; }
        public string Source { get; private set; }
        public IRequestHandler RequestHandler { get; set; }
        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public IContextMenuHandler MenuHandler { get; set; }
        public IResourceHandlerFactory ResourceHandlerFactory { get; set; }
        public event EventHandler<LoadErrorEventArgs> LoadError;

        /// <summary>
        /// A popup's browser shows its page like any other here.
        /// </summary>
        public void SetAsPopup()
        {
        }

        /// <summary>
        /// The address given to the constructor loads once the control has its window, as CEF
        /// creates its browser then.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (!_started && Address != null)
            {
                Load(Address);
            }
        }

        public void Load(string url)
        {
            _started = true;
            Address = url;
            Task.Run(() => Navigate(url));
        }

        internal void AddScript(string script)
        {
            lock (_scripts)
            {
                _scripts.Add(script);
            }
            OnMainThread(Render);
        }

        private void Navigate(string url)
        {
            var request = new Request(url);
            var isRedirect = false;
            try
            {
                while (true)
                {
                    // Browser and frame are always null here; CefSharp passes the browser and
                    // frame that navigate.
                    if (RequestHandler != null &&
                        RequestHandler.OnBeforeBrowse(this, null, null, request, isRedirect))
                    {
                        return;
                    }
                    var response = Fetch(request);
                    if (response == null)
                    {
                        return;
                    }
                    if (response.Location == null)
                    {
                        Address = request.Url;
                        ShowPage(request.Url, Encoding.UTF8.GetString(response.Body));
                        return;
                    }
                    request = new Request(response.Location);
                    isRedirect = true;
                }
            }
            catch (Exception e)
            {
                // Every WebException, an HTTP error status included, becomes ConnectionRefused and
                // anything else Failed; CEF reports the specific network error instead.
                var error = e is WebException ? CefErrorCode.ConnectionRefused : CefErrorCode.Failed;
                ShowLines(url, new List<Control> { Line("Failed to load " + request.Url + ": " + e.Message) });
                if (LoadError != null)
                {
                    LoadError(this, new LoadErrorEventArgs(error, e.Message, request.Url));
                }
            }
        }

        /// <summary>
        /// Runs one resource request through the handlers; null when it was cancelled or handed to
        /// OnProtocolExecution. HTTP errors throw as WebException.
        /// </summary>
        private Response Fetch(Request request)
        {
            var scheme = new Uri(request.Url).Scheme;
            if (scheme != Uri.UriSchemeHttp && scheme != Uri.UriSchemeHttps && scheme != Uri.UriSchemeFile)
            {
                if (RequestHandler != null)
                {
                    // The return value is ignored; in CefSharp, true lets the operating system
                    // open the URL with its registered handler.
                    RequestHandler.OnProtocolExecution(this, null, request.Url);
                }
                return null;
            }
            // The callback is always null and the request goes ahead at once unless Cancel comes
            // back; in CefSharp the request can also be held until that callback is called.
            if (RequestHandler != null &&
                RequestHandler.OnBeforeResourceLoad(this, null, null, request, null) == CefReturnValue.Cancel)
            {
                return null;
            }
            var handler = ResourceHandlerFactory != null && ResourceHandlerFactory.HasHandlers
                ? ResourceHandlerFactory.GetResourceHandler(this, null, null, request)
                : null;
            if (handler != null)
            {
                return new Response { Body = ReadAll(handler.Stream) };
            }
            var uri = new Uri(request.Url);
            if (uri.IsFile)
            {
                return new Response { Body = File.ReadAllBytes(uri.LocalPath) };
            }
            var web = (HttpWebRequest) WebRequest.Create(uri);
            web.AllowAutoRedirect = false;
            var headers = request.Headers;
            foreach (string name in headers)
            {
                if (name.Equals("User-Agent", StringComparison.OrdinalIgnoreCase))
                {
                    web.UserAgent = headers[name];
                }
                else
                {
                    web.Headers[name] = headers[name];
                }
            }
            // Cookies match on the host name alone, with none of the domain, path, secure or
            // expiry rules that CEF's cookie store applies.
            var cookies = Cef.GetCookieHeader(uri.Host);
            if (cookies != null)
            {
                web.Headers["Cookie"] = cookies;
            }
            // A 4xx or 5xx status throws WebException here and ends as a load error, while CEF
            // shows the server's error page without raising LoadError.
            using (var response = (HttpWebResponse) web.GetResponse())
            {
                foreach (var setCookie in response.Headers.GetValues("Set-Cookie") ?? new string[0])
                {
                    Cef.SetCookie(uri.Host, setCookie);
                }
                var location = response.Headers["Location"];
                return new Response
                {
                    Body = ReadAll(response.GetResponseStream()),
                    Location = (int) response.StatusCode / 100 == 3 && location != null
                        ? new Uri(uri, location).ToString()
                        : null
                };
            }
        }

        private static byte[] ReadAll(Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Turns the HTML into lines in document order: text between block tags, a link per
        /// anchor and a line per image, each image loaded as a sub-resource.
        /// </summary>
        private void ShowPage(string url, string html)
        {
            Source = html;
            var lines = new List<Control>();
            var title = Regex.Match(html, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (title.Success)
            {
                var label = Line(Decode(title.Groups[1].Value));
                label.Font = new Font(label.Font.FontFamily, 14, FontStyle.Bold);
                lines.Add(label);
            }
            html = Regex.Replace(html, "<(head|script|style)\\b.*?</\\1>", "",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var text = new StringBuilder();
            var tokens = Regex.Matches(html, "<a\\b([^>]*)>(.*?)</a>|<img\\b([^>]*)>|<(/?)(\\w*)[^>]*>|[^<]+",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            foreach (Match token in tokens)
            {
                if (token.Groups[1].Success || token.Groups[3].Success || IsBlock(token.Groups[5].Value))
                {
                    if (text.ToString().Trim().Length > 0)
                    {
                        lines.Add(Line(Decode(text.ToString().Trim())));
                    }
                    text.Clear();
                }
                if (token.Groups[1].Success)
                {
                    lines.Add(Link(url, token.Groups[1].Value, Decode(Regex.Replace(token.Groups[2].Value, "<[^>]*>", ""))));
                }
                else if (token.Groups[3].Success)
                {
                    lines.Add(Line(LoadImage(url, Attribute(token.Groups[3].Value, "src"))));
                }
                else if (!token.Value.StartsWith("<"))
                {
                    text.Append(token.Value);
                }
            }
            if (text.ToString().Trim().Length > 0)
            {
                lines.Add(Line(Decode(text.ToString().Trim())));
            }
            ShowLines(url, lines);
        }

        private static bool IsBlock(string tag)
        {
            return Regex.IsMatch(tag, "^(br|p|div|h\\d|li|ul|tr|table|body|pre)$", RegexOptions.IgnoreCase);
        }

        private string LoadImage(string pageUrl, string src)
        {
            var url = new Uri(new Uri(pageUrl), src).ToString();
            try
            {
                var response = Fetch(new Request(url));
                return response == null
                    ? string.Format("[image {0}: not loaded]", url)
                    : string.Format("[image {0}: {1} bytes]", url, response.Body.Length);
            }
            catch (Exception e)
            {
                return string.Format("[image {0}: {1}]", url, e.Message);
            }
        }

        private Control Link(string pageUrl, string attributes, string text)
        {
            var href = new Uri(new Uri(pageUrl), Attribute(attributes, "href") ?? "").ToString();
            var popup = Attribute(attributes, "target") == "_blank";
            var link = new LinkLabel { Text = text.Length > 0 ? text : href, AutoSize = true };
            link.LinkClicked += delegate
            {
                if (!popup)
                {
                    Load(href);
                    return;
                }
                Task.Run(() =>
                {
                    var noJavascriptAccess = false;
                    IWebBrowser newBrowser = null;
                    var cancel = LifeSpanHandler != null && LifeSpanHandler.OnBeforePopup(this, null, null, href,
                        "_blank", WindowOpenDisposition.NewForegroundTab, true, null, ref noJavascriptAccess,
                        out newBrowser);
                    // When the popup is not cancelled and no browser is given, the target loads in
                    // this same browser, whereas CEF opens it in a new popup window.
                    if (!cancel && newBrowser == null)
                    {
                        Load(href);
                    }
                });
            };
            return link;
        }

        private static string Attribute(string attributes, string name)
        {
            var match = Regex.Match(attributes, "\\b" + name + "\\s*=\\s*(\"([^\"]*)\"|'([^']*)'|([^\\s>]+))",
                RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return null;
            }
            return HttpUtility.HtmlDecode(match.Groups[2].Success ? match.Groups[2].Value
                : match.Groups[3].Success ? match.Groups[3].Value : match.Groups[4].Value);
        }

        private static string Decode(string text)
        {
            return HttpUtility.HtmlDecode(Regex.Replace(text, "\\s+", " "));
        }

        private Label Line(string text)
        {
            return new Label { Text = text, AutoSize = true, MaximumSize = new Size(1200, 0) };
        }

        private void ShowLines(string url, List<Control> lines)
        {
            OnMainThread(() =>
            {
                if (url != Address)
                {
                    return;
                }
                _lines = lines;
                Render();
            });
        }

        private void Render()
        {
            _page.Controls.Clear();
            foreach (var line in _lines)
            {
                _page.Controls.Add(line);
            }
            lock (_scripts)
            {
                foreach (var script in _scripts)
                {
                    _page.Controls.Add(Line("[script] " + script));
                }
            }
            foreach (Control control in _page.Controls)
            {
                control.MouseUp += OnPageMouseUp;
            }
        }

        private void OnPageMouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right || MenuHandler == null)
            {
                return;
            }
            var position = PointToClient(((Control) sender).PointToScreen(e.Location));
            var parameters = new ContextMenuParams { XCoord = position.X, YCoord = position.Y };
            MenuHandler.OnBeforeContextMenu(this, null, null, parameters, null);
            // Model and callback are null and the result is ignored; in CefSharp, false from
            // RunContextMenu lets CEF show its default menu.
            MenuHandler.RunContextMenu(this, null, null, parameters, null, null);
        }

        /// <summary>
        /// Runs on the control's thread once it has a window; before that, at once.
        /// </summary>
        private void OnMainThread(Action action)
        {
            if (IsHandleCreated)
            {
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        private class Request : IRequest
        {
            private NameValueCollection _headers = new NameValueCollection();

            public Request(string url)
            {
                Url = url;
            }

            public string Url { get; set; }

            /// <summary>
            /// Fixed at GET; CefSharp reports the request's own method, such as POST for a form
            /// submission.
            /// </summary>
            public string Method
            {
                get { return "GET"; }
            }

            public NameValueCollection Headers
            {
                get { return new NameValueCollection(_headers); }
                set { _headers = new NameValueCollection(value); }
            }
        }

        private class Response
        {
            public byte[] Body;
            public string Location;
        }

        private class ContextMenuParams : IContextMenuParams
        {
            public int XCoord { get; set; }
            public int YCoord { get; set; }
        }
    }
}
