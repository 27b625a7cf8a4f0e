/*
 * Hosts sign-in and dialog pages in an embedded Chromium browser and decides, per request, how
 * each URL is handled. RequestHandler rewrites outgoing requests in OnBeforeResourceLoad: it
 * appends to the user agent, sets the locale, sends blob and proxied URLs with bearer and device
 * headers, sends bare web-app URLs to the desktop login page, and turns the login-complete URL
 * into a new account passed to LoginDelegate on the application dispatcher. When
 * EnforceBrowseWhitelist is set, OnBeforeBrowse blocks navigation outside a short allow list and
 * hands downloadable URLs to the main window. WebDialogWindow installs three handlers. The first
 * is the WebDialogRequestHandler subclass, which adds the session token to web URLs, skips the
 * allow list and closes the dialog on a done URL. The second is a life-span handler that
 * suppresses every popup. The third, for employee accounts only, is a context menu offering
 * developer tools.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.Web;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Desktop.Properties;

namespace Desktop
{
    /// <summary>
    /// Form that wraps one popup browser; closing the form disposes that browser along with it.
    /// </summary>
    class WebDialogWindow : Form
    {
        public ChromiumWebBrowser WebView { get; private set; }

        /// <summary>
        /// The request handler gets both the main window, for the sync token and downloads, and
        /// this form, so a done URL can close it.
        /// </summary>
        public WebDialogWindow(MainWindow window, string url)
        {
            WebView = new ChromiumWebBrowser(url);
            WebView.RequestHandler = new WebDialogRequestHandler(window, this);
            WebView.LifeSpanHandler = new WebDialogLifeSpanHandler();
            WebView.SetAsPopup();

            WebView.LoadError += OnLoadError;
            if (Accounts.IsLoggedIn() && Accounts.HasEmployeeAccount())
            {
                // Should only load developer tools if user has an employee account. Presents security risk if not.
                WebView.MenuHandler = new MenuHandler(ShowContextMenu);
            }

            Controls.Add(WebView);

            // Set development application icon, if that's the build being run
            if (Build.IsDevBuild())
            {
                Icon = Resources.DevIcon;
            }

            // Disposal is tied to FormClosing, so the browser is released however the dialog
            // closes, including the Close call in OnLoadError.
            FormClosing += delegate
            {
                WebView.Dispose();
            };
        }

        /// <summary>
        /// Converts the click point from CEF coordinates to form pixels, then queues the menu work
        /// onto the form's thread with BeginInvoke.
        /// </summary>
        private void ShowContextMenu(IContextMenuParams parameters)
        {
            Point position = Scaling.Cef2Px(new Point(parameters.XCoord, parameters.YCoord), this);
            BeginInvoke(new MethodInvoker(() =>
            {
                // A fresh menu is assigned on every right-click; the form's previous ContextMenu is
                // disposed first.
                if (ContextMenu != null)
                {
                    ContextMenu.Dispose();
                }
                ContextMenu = new ContextMenu();
                ContextMenu.MenuItems.Add(new MenuItem(Localization._("Developer Tools"), delegate
                {
                    WebView.ShowDevTools();
                }));
                ContextMenu.Show(this, position);
            }));
        }

        /// <summary>
        /// Every LoadError raised by the browser shows the same localized message box and closes
        /// the dialog, whichever frame or resource failed. The browser raises it on its own thread,
        /// so the work is queued onto the form's thread with BeginInvoke.
        /// </summary>
        private void OnLoadError(object sender, LoadErrorEventArgs e)
        {
            const string msg = "We encountered an unexpected error. There may be a problem with your network "
                               + "connection, or there may be a temporary error with the service.";
            var localizedMessage = Localization._(msg);
            BeginInvoke(new MethodInvoker(() =>
            {
                MessageBox.Show(this, localizedMessage,
                    Localization._("Service Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }));
        }
    }

    /// <summary>
    /// Shared request handler for browsers tied to the main window; LoginDelegate and
    /// EnforceBrowseWhitelist are public fields the owner sets after construction.
    /// </summary>
    internal class RequestHandler : IRequestHandler
    {
        /// <summary>
        /// Receives the new account when login completes, or null when the URL was illegal or the
        /// callback lacked required fields; it is always invoked on the application dispatcher and
        /// skipped when unset.
        /// </summary>
        public LoginDelegate LoginDelegate;
        /// <summary>
        /// When true, OnBeforeBrowse cancels navigation to any URL its allow list does not match;
        /// when false, every navigation goes through.
        /// </summary>
        public bool EnforceBrowseWhitelist;

        protected readonly MainWindow _windowParent;

        public RequestHandler(MainWindow mainWindow)
        {
            _windowParent = mainWindow;
        }

        /// <summary>
        /// The modified collection is written back through request.Headers so the changes reach the
        /// request.
        /// </summary>
        private void UpdateHeaders(IRequest request)
        {
            NameValueCollection headers = request.Headers;
            // The tiny agent is appended after the browser's own string; if no User-Agent is
            // present yet, the result is a space followed by the tiny agent.
            headers["User-Agent"] = string.Format("{0} {1}", headers["User-Agent"], Build.GetTinyUserAgent());
            headers["Accept-Language"] = Build.GetLocale();
            request.Headers = headers;
        }

        /// <summary>
        /// The checks run in order and the first match wins. Blob, proxied, CDN and local file URLs
        /// continue. A GET to the web root or to a plain login page is rewritten to desktop login.
        /// Illegal URLs are cancelled and reported as a failed login. Anything else except the
        /// login-complete URL loads normally, and that URL is parsed and cancelled. Headers are
        /// updated before any branch, so every request carries them.
        /// </summary>
        public virtual CefReturnValue OnBeforeResourceLoad(
            IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
        {

            UpdateHeaders(request);

            // Checked first, so a blob URL under the web base never reaches the proxy test.
            if (request.Url.StartsWith(Host.WebBaseUrl + "/blob/"))
            {
                UpdateBlobRequest(request);
                return CefReturnValue.Continue;
            }
            if (ProxyUrls.ShouldProxy(request.Url))
            {
                UpdateProxyRequest(request);
                return CefReturnValue.Continue;
            }
            // CDN assets and local files continue without extra headers or rewriting.
            if (request.Url.StartsWith(Host.CdnBaseUrl) || request.Url.StartsWith("file:///"))
            {
                return CefReturnValue.Continue;
            }
            // Rewriting the URL in place and continuing sends the browser to the desktop login
            // page instead of the requested page.
            if (IsWebAppUrl(request.Method, request.Url))
            {
                request.Url = Host.WebBaseUrl + "/account/desktop-login";
                return CefReturnValue.Continue;
            }
            // The delegate runs asynchronously on the dispatcher, so Cancel is returned without
            // waiting for the callback.
            if (Urls.IsIllegalUrl(request.Url))
            {
                ApplicationController.Instance.Dispatcher.InvokeAsync(() =>
                {
                    if (LoginDelegate != null)
                    {
                        LoginDelegate(null);
                    }
                });
                return CefReturnValue.Cancel;
            }
            // Only the login-complete URL gets past this point to the parsing below.
            if (!Urls.IsLoginCompleteUrl(request.Url))
            {
                return CefReturnValue.Continue;
            }
            var uri = new Uri(request.Url);
            // ParseQueryString returns URL-decoded values, and any missing key reads as null.
            NameValueCollection qs = HttpUtility.ParseQueryString(uri.Query);
            string userId = qs["user_id"];
            string oauthToken = qs["oauth_token"];
            string desktopFolderId = qs["desktop_folder_id"];
            string webSocketUrl = qs["websocket_url"];
            string notifyWebSocketUrl = qs["notify_websocket_url"];
            string multiAccountId = qs["multi_account_id"];
            // A missing employee or trusted_tester flag counts as false; any value other than true
            // or false, in any letter case, makes bool.Parse throw.
            bool employee = bool.Parse(qs["employee"] ?? bool.FalseString);
            bool tester = bool.Parse(qs["trusted_tester"] ?? bool.FalseString);

            // The account work runs on the dispatcher's thread. All five connection values must be
            // present, while multi_account_id may be null.
            ApplicationController.Instance.Dispatcher.InvokeAsync(() =>
            {
                if (LoginDelegate != null)
                {
                    if (userId != null && oauthToken != null && desktopFolderId != null && webSocketUrl != null &&
                        notifyWebSocketUrl != null)
                    {
                        // If an account group is already active and the incoming id differs,
                        // including a null incoming id, the session is signed out before the
                        // account is added; for example, active A with incoming B signs out, while
                        // incoming A does not.
                        if (Accounts.Instance.MultiAccountId != null &&
                            multiAccountId != Accounts.Instance.MultiAccountId)
                        {
                            ApplicationController.Instance.DoSignOut(true, false);
                        }
                        LoginDelegate(
                            Accounts.AddAccount(
                                userId, oauthToken, desktopFolderId, webSocketUrl, notifyWebSocketUrl, employee, tester,
                                multiAccountId));
                    }
                    else
                    {
                        LoginDelegate(null);
                    }
                }
            });
            // The login-complete page itself is never loaded; the outcome is delivered only
            // through the dispatcher callback.
            return CefReturnValue.Cancel;
        }

        /// <summary>
        /// Returns true only for a GET to the web host or one of its subdomains, and only for the
        /// root path or a login path whose query lacks desktop_user_id=. For example, GET
        /// /account/login?next=x is true, while /account/login?desktop_user_id=5 is false.
        /// </summary>
        private static bool IsWebAppUrl(string method, string url)
        {
            var uri = new Uri(url);
            var webBaseUri = new Uri(Host.WebBaseUrl);
            if (method == "GET" && (uri.Host == webBaseUri.Host || uri.Host.EndsWith("." + webBaseUri.Host)))
            {
                // This is the main url, which is sometimes saved if the user hits F5.
                // We don't want to open the main window under the assumption it needs to log in.
                if (uri.AbsolutePath == "/")
                    return true;
                // Special-case login URLs so we can navigate to the current account.
                if (uri.AbsolutePath == "/account/login" && !uri.Query.Contains("desktop_user_id="))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returning true cancels the navigation. DevTools pages always pass, and with the allow
        /// list off everything passes. With it on, only the settings HTML file, the checkout host,
        /// localhost and the staging host pass; downloadable URLs are handed to the main window and
        /// cancelled, and everything else is logged and cancelled.
        /// </summary>
        public virtual bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request,
            bool isRedirect)
        {
            if (request.Url.StartsWith("chrome-devtools://devtools/"))
            {
                return false;
            }
            if (EnforceBrowseWhitelist)
            {
                var uri = new Uri(request.Url);
                if (uri.IsFile)
                {
                    // Only the exact settings page file passes; any other file URL skips the
                    // remaining checks and is blocked.
                    var settingsHtmlFile = new Uri(Localization.GetHtmlPath());
                    if (uri.Equals(settingsHtmlFile))
                    {
                        return false;
                    }
                }
                else if (request.Url.StartsWith("https://checkout.stripe.com"))
                {
                    return false;
                }
                else if (DownloadWindow.ShouldDownloadUrl(request.Url))
                {
                    // The browser stays on its page while the main window fetches the file.
                    _windowParent.DownloadFileUri(request.Url);
                    return true;
                }
                else if (request.Url.StartsWith("http://localhost:")) // Debugging only
                {
                    return false;
                }
                else if (request.Url.StartsWith("https://desktop-staging.jaltetra.com")) // QA Alpha
                {
                    return false;
                }

                Logging.Warn("Blocking navigation to URL: " + request.Url, "OnBeforeBrowse");
                return true;
            }
            return false;
        }

        public bool GetAuthCredentials(IWebBrowser browserControl, IBrowser browser, IFrame frame, bool isProxy,
            string host, int port, string realm, string scheme, IAuthCallback callback)
        {
            return false;
        }

        public bool OnBeforePluginLoad(IWebBrowser browser, string url, string policyUrl, WebPluginInfo info)
        {
            return false;
        }

        public bool OnCertificateError(IWebBrowser browserControl, IBrowser browser, CefErrorCode errorCode,
            string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
        {
            // Reject the response to the cert error
            return false;
        }

        public void OnPluginCrashed(IWebBrowser browserControl, IBrowser browser, string pluginPath)
        {
        }

        public void OnRenderProcessTerminated(IWebBrowser browserControl, IBrowser browser, CefTerminationStatus status)
        {
        }

        /// <summary>
        /// Adds a bearer token only while the main window has a Syncer, and always sets the device
        /// version header; Set replaces any existing value instead of appending.
        /// </summary>
        private void AddAuthorizationAndDeviceHeaders(IRequest request)
        {
            NameValueCollection headers = request.Headers;
            Syncer syncer = _windowParent.Syncer;
            if (syncer != null)
            {
                headers.Set("Authorization", string.Format("Bearer {0}", syncer.User.AuthToken));
            }
            headers.Set("X-Jaltetra-Device-Version", DeviceVersion.Instance().GetDeviceVersion());
            request.Headers = headers;
        }

        /// <summary>
        /// The URL is rewritten through ProxyUrls first, then the authorization and device headers
        /// are added to the rewritten request.
        /// </summary>
        protected void UpdateProxyRequest(IRequest request)
        {
            request.Url = ProxyUrls.GetProxiedUrl(request.Url);
            AddAuthorizationAndDeviceHeaders(request);
        }

        /// <summary>
        /// If TransformBlobUrl returns null, the request continues with its original URL and
        /// without authorization headers.
        /// </summary>
        private void UpdateBlobRequest(IRequest request)
        {
            string transformedUrl = BlobDownloader.TransformBlobUrl(request.Url);
            if (transformedUrl != null)
            {
                request.Url = transformedUrl;
                AddAuthorizationAndDeviceHeaders(request);
            }
        }

        public bool OnOpenUrlFromTab(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl,
            WindowOpenDisposition targetDisposition, bool userGesture)
        {
            return false;
        }

        public bool OnQuotaRequest(IWebBrowser browserControl, IBrowser browser, string originUrl, long newSize,
            IRequestCallback callback)
        {
            return false;
        }

        public void OnResourceRedirect(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request,
            ref string newUrl)
        {
        }

        public virtual bool OnProtocolExecution(IWebBrowser browserControl, IBrowser browser, string url)
        {
            return false;
        }

        public void OnRenderViewReady(IWebBrowser browserControl, IBrowser browser)
        {
        }

        public bool OnResourceResponse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request,
            IResponse response)
        {
            return false;
        }
    }

    /// <summary>
    /// Dialog variant: proxied URLs get auth headers as in the base class, web-app URLs get the
    /// session token as a query parameter, and nothing else is rewritten; it leaves User-Agent and
    /// Accept-Language alone and never cancels a load.
    /// </summary>
    internal class WebDialogRequestHandler : RequestHandler
    {
        private readonly WebDialogWindow _webDialog;

        public WebDialogRequestHandler(MainWindow window, WebDialogWindow webDialog) : base(window)
        {
            _webDialog = webDialog;
        }

        public override CefReturnValue OnBeforeResourceLoad(
            IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
        {
            if (ProxyUrls.ShouldProxy(request.Url))
            {
                UpdateProxyRequest(request);
                return CefReturnValue.Continue;
            }

            if (Host.IsJaltetraWebUrl(request.Url))
            {
                // Adds or overwrites _api_session in the query; for example, ?page=2 becomes
                // ?page=2&_api_session=<token>.
                var uriBuilder = new UriBuilder(request.Url);
                NameValueCollection queryString = HttpUtility.ParseQueryString(uriBuilder.Query);
                Syncer syncer = _windowParent.Syncer;
                if (syncer != null)
                {
                    queryString["_api_session"] = syncer.User.AuthToken;
                }
                // ParseQueryString stores value-only fields such as "a" in "?a&b=1" under a null
                // key; removing that key drops them from the rebuilt query.
                queryString.Remove(null);
                uriBuilder.Query = queryString.ToString();
                request.Url = uriBuilder.ToString();
            }

            return CefReturnValue.Continue;
        }

        public override bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request,
            bool isRedirect)
        {
            // Don't enforce the whilelist for dialogs since their URLs can be complex.
            return false;
        }

        /// <summary>
        /// A URL in the dialog's custom scheme with host done closes the dialog, with Close queued
        /// onto the form's thread; returning false means the OS is not asked to launch the URL.
        /// </summary>
        public override bool OnProtocolExecution(IWebBrowser browserControl, IBrowser browser, string url)
        {
            var uriBuilder = new UriBuilder(url);
            if (uriBuilder.Scheme == "jaltetra-web-dialog" && uriBuilder.Host == "done")
            {
                _webDialog.BeginInvoke(new MethodInvoker(() => { _webDialog.Close(); }));
            }
            return false;
        }
    }

    internal class WebDialogLifeSpanHandler : ILifeSpanHandler
    {
        /// <summary>
        /// Cancels every popup requested from a dialog page and creates no browser for it.
        /// </summary>
        public bool OnBeforePopup(
            IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl,
            string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IWindowInfo windowInfo,
            ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {
            newBrowser = null;
            // Do not open popups for the WebDialogWindow since they often redirect back to the window which would
            // recursively open WebDialogWindows.
            return true;
        }

        public void OnAfterCreated(IWebBrowser browserControl, IBrowser browser)
        {
        }

        public bool DoClose(IWebBrowser browserControl, IBrowser browser)
        {
            return false;
        }

        public void OnBeforeClose(IWebBrowser browserControl, IBrowser browser)
        {
        }
    }

    /// <summary>
    /// Forwards each context-menu request to the supplied callback, which builds a WinForms menu;
    /// RunContextMenu returns true so CEF does not show its own menu.
    /// </summary>
    internal class MenuHandler : IContextMenuHandler
    {
        private readonly Action<IContextMenuParams> _callback;

        public MenuHandler(Action<IContextMenuParams> callback)
        {
            _callback = callback;
        }

        public void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame,
            IContextMenuParams parameters, IMenuModel model)
        {
            _callback(parameters);
        }

        public bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame,
            IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            return false;
        }

        public void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
        }

        public bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame,
            IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            return true;
        }
    }
}
