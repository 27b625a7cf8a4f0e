/*
 * Stand-in for CefSharp's handler interfaces and the small types passed through them. CefSharp's
 * Chromium binaries are Windows-only and no registry serves them here, so this keeps only what
 * the Desktop project names. Interfaces declare only the members the stand-in browser calls; the
 * parameter types it never fills are empty.
 */
using System.Collections.Specialized;

namespace CefSharp
{
    /// <summary>
    /// Only Cancel and Continue exist here; CefSharp also has ContinueAsync, which holds the
    /// request until the callback answers.
    /// </summary>
    public enum CefReturnValue
    {
        Cancel,
        Continue
    }

    /// <summary>
    /// Only NewForegroundTab; CefSharp's enum lists every disposition, such as a new window or a
    /// popup.
    /// </summary>
    public enum WindowOpenDisposition
    {
        NewForegroundTab
    }

    /// <summary>
    /// Four of CEF's many error codes, with the same numbers CEF gives them.
    /// </summary>
    public enum CefErrorCode
    {
        None = 0,
        Failed = -2,
        Aborted = -3,
        ConnectionRefused = -102
    }

    public enum CefTerminationStatus
    {
    }

    public enum CefMenuCommand
    {
    }

    public enum CefEventFlags
    {
    }

    public interface IBrowser
    {
    }

    public interface IFrame
    {
    }

    public interface IWindowInfo
    {
    }

    public interface IRequestCallback
    {
    }

    public interface IAuthCallback
    {
    }

    public interface ISslInfo
    {
    }

    public interface IResponse
    {
    }

    public interface IMenuModel
    {
    }

    public interface IRunContextMenuCallback
    {
    }

    public class WebPluginInfo
    {
    }

    public interface IRequest
    {
        string Url { get; set; }
        string Method { get; }
        /// <summary>
        /// Returns a copy; changes reach the request only when the collection is set back.
        /// </summary>
        NameValueCollection Headers { get; set; }
    }

    public interface IWebBrowser
    {
        string Address { get; }
        void Load(string url);
    }

    public interface IRequestHandler
    {
        bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request,
            bool isRedirect);

        CefReturnValue OnBeforeResourceLoad(IWebBrowser browserControl, IBrowser browser, IFrame frame,
            IRequest request, IRequestCallback callback);

        bool OnProtocolExecution(IWebBrowser browserControl, IBrowser browser, string url);
    }

    public interface ILifeSpanHandler
    {
        bool OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl,
            string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IWindowInfo windowInfo,
            ref bool noJavascriptAccess, out IWebBrowser newBrowser);
    }

    public interface IContextMenuParams
    {
        int XCoord { get; }
        int YCoord { get; }
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame,
            IContextMenuParams parameters, IMenuModel model);

        bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame,
            IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }

    public class Cookie
    {
        public string Domain { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public interface ICookieVisitor
    {
        bool Visit(Cookie cookie, int count, int total, ref bool deleteCookie);
    }

    public class LoadErrorEventArgs : System.EventArgs
    {
        public LoadErrorEventArgs(CefErrorCode errorCode, string errorText, string failedUrl)
        {
            ErrorCode = errorCode;
            ErrorText = errorText;
            FailedUrl = failedUrl;
        }

        public CefErrorCode ErrorCode { get; private set; }
        public string ErrorText { get; private set; }
        public string FailedUrl { get; private set; }
    }
}
