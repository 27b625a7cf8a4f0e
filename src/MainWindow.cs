/*
 * A main window: the web app in a browser under the custom title bar. A window without a user
 * shows the web sign-in and becomes the app window when sign-in completes; a window with a user
 * has a Syncer, serves cached blobs and keeps navigation within the allow list. Jaltetra popups
 * open as dialog windows owned by this one, other links in the system browser. Closing the last
 * window exits the application.
 */
using System.Diagnostics;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Desktop.WebViewHandlers;

namespace Desktop
{
    class MainWindow : CustomForm
    {
        private readonly RequestHandler _requestHandler;

        public ChromiumWebBrowser WebView { get; private set; }
        public Syncer Syncer { get; private set; }

        public MainWindow(User user)
        {
            Text = "Jaltetra";
            Width = 1024;
            Height = 700;
            WebView = new ChromiumWebBrowser(user == null ? Host.WebBaseUrl + "/" : Host.ReactAppUrl);
            _requestHandler = new RequestHandler(this) { LoginDelegate = OnLogin };
            WebView.RequestHandler = _requestHandler;
            WebView.LifeSpanHandler = new LifeSpanHandler(this)
            {
                OpenLinkDelegate = url => Process.Start(url),
                ShouldOpenPopupDelegate = Host.IsJaltetraWebUrl,
                OpenPopupDelegate = OpenPopup
            };
            if (user != null)
            {
                SetUser(user);
            }
            Controls.Add(WebView);

            MenuButtonMenu = new ContextMenu(new[]
            {
                new MenuItem(Localization._("About Jaltetra"),
                    delegate { ApplicationController.Instance.ShowAbout(this); }),
                new MenuItem(Localization._("Check for Updates..."),
                    delegate { ApplicationController.Instance.CheckForUpdates(this); }),
                new MenuItem(Localization._("Sign Out"),
                    delegate { ApplicationController.Instance.DoSignOut(true, true); })
            });
            ApplicationController.OpenWindows.Add(this);
            UpdateWindowButtons();
        }

        private void SetUser(User user)
        {
            Syncer = new Syncer(user, this);
            WebView.ResourceHandlerFactory = new ResourceHandlerFactory(Syncer);
            _requestHandler.EnforceBrowseWhitelist = true;
        }

        private void OnLogin(User user)
        {
            if (user == null)
            {
                MessageBox.Show(this, Localization._("Sign in failed. Please try again."),
                    Localization._("Sign In"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                WebView.Load(Host.WebBaseUrl + "/");
                return;
            }
            SetUser(user);
            WebView.Load(Host.ReactAppUrl);
            UpdateWindowButtons();
        }

        private void OpenPopup(MainWindow mainWindow, IWebBrowser browserControl, string targetUrl,
            IWindowInfo windowInfo, out IWebBrowser newBrowser)
        {
            IWebBrowser browser = null;
            Invoke(new MethodInvoker(() =>
            {
                var dialog = new WebDialogWindow(mainWindow, targetUrl);
                dialog.Show(mainWindow);
                browser = dialog.WebView;
            }));
            newBrowser = browser;
        }

        public void DownloadFileUri(string url)
        {
            BeginInvoke(new MethodInvoker(() => new DownloadWindow(this, url).Show(this)));
        }

        public void UpdateWindowButtons()
        {
            MenuButtonEnabled = Accounts.IsLoggedIn();
            Invalidate();
        }

        /// <summary>
        /// Closing the last window exits instead, so its state is saved with the others.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (ApplicationController.OpenWindows.Count == 1 && !ApplicationController.Instance.Exiting)
            {
                e.Cancel = true;
                BeginInvoke(new MethodInvoker(ApplicationController.Instance.Exit));
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            if (Syncer != null)
            {
                Syncer.Disconnect();
            }
            ApplicationController.OpenWindows.Remove(this);
        }
    }
}
