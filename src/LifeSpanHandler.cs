/*
 * Decides, for main-window browsers, whether a requested popup opens in the app or is handed to
 * the link opener. A popup opens only when ShouldOpenPopupDelegate approves the URL and
 * OpenPopupDelegate is set; that delegate supplies newBrowser, and returning false lets CEF create
 * the window. Any other URL goes to OpenLinkDelegate and the popup is cancelled.
 */
using CefSharp;

namespace Desktop
{
    internal class LifeSpanHandler : ILifeSpanHandler
    {
        private readonly MainWindow _windowParent;

        public delegate void OpenPopup(
            MainWindow mainWindow, IWebBrowser browserControl, string targetUrl, IWindowInfo windowInfo,
            out IWebBrowser newBrowser);

        public delegate bool ShouldOpenPopup(string url);

        /// <summary>
        /// The delegates are write-only and assigned by the owner after construction.
        /// </summary>
        public NativeBridge.OpenLink OpenLinkDelegate { private get; set; }

        public ShouldOpenPopup ShouldOpenPopupDelegate { private get; set; }
        public OpenPopup OpenPopupDelegate { private get; set; }

        public LifeSpanHandler(MainWindow mainWindow)
        {
            _windowParent = mainWindow;
        }

        public bool OnBeforePopup(
            IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl,
            string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IWindowInfo windowInfo,
            ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {
            if (ShouldOpenPopupDelegate != null && ShouldOpenPopupDelegate(targetUrl) && OpenPopupDelegate != null)
            {
                OpenPopupDelegate(_windowParent, browserControl, targetUrl, windowInfo, out newBrowser);
                return false;
            }
            // OpenLinkDelegate is called without a null check, so it must be set before any popup
            // reaches this path.
            OpenLinkDelegate(targetUrl);
            newBrowser = null;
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
}
