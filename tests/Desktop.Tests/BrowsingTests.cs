/*
 * Checks how a signed-in MainWindow's CefSharp handlers deal with traffic. The request handler
 * rewrites and authorizes resource loads and filters navigations, the resource handler factory
 * serves blobs once they are cached, and the life-span handler routes popups. DownloadWindow saves
 * attachments and WebDialogWindow hosts dialogs. SignedIn builds the window for account u7 with
 * token tok7, which the assertions then look for in Authorization headers. Listener instances
 * answer on the web port 9010 or the API port 9020 where a page or request needs a reply.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using CefSharp;
using Desktop.WebViewHandlers;
using Xunit;

namespace Desktop.Tests
{
    public class BrowsingTests
    {
        /// <summary>
        /// Resets the fixture, adds account u7 and shows a MainWindow for it inside Fixture.Run, so
        /// each test starts with exactly this one signed-in user.
        /// </summary>
        private static MainWindow SignedIn()
        {
            Fixture.Reset();
            return Fixture.Run(() =>
            {
                var user = Accounts.AddAccount("u7", "tok7", "f", "ws://localhost:1/", "ws://localhost:1/", false, false, null);
                var window = new MainWindow(user);
                window.Show();
                return window;
            });
        }

        /// <summary>
        /// Sets a Chromium user agent, requires OnBeforeResourceLoad to return Continue with null
        /// browser, frame and callback, and returns the same Request so its rewritten URL and
        /// headers can be checked.
        /// </summary>
        private static Request Load(IRequestHandler handler, string url, string method = "GET")
        {
            var request = new Request(url, method);
            request.Headers["User-Agent"] = "Chromium";
            Assert.Equal(CefReturnValue.Continue, handler.OnBeforeResourceLoad(null, null, null, request, null));
            return request;
        }

        [Fact]
        public void RequestsAreRewritten()
        {
            var handler = (IRequestHandler) SignedIn().WebView.RequestHandler;

            // A blob URL on the web host moves to the API host under /2/blob with its query kept,
            // gains the bearer token and locale, and has the tiny user agent added after the
            // browser's own.
            var blob = Load(handler, Host.WebBaseUrl + "/blob/t1/h1?s=k");
            Assert.Equal(Host.ApiBaseUrl + "/2/blob/t1/h1?s=k", blob.Url);
            Assert.Equal("Bearer tok7", blob.Headers["Authorization"]);
            Assert.Equal("Chromium " + Build.GetTinyUserAgent(), blob.Headers["User-Agent"]);
            Assert.Equal(Build.GetLocale(), blob.Headers["Accept-Language"]);

            // Paths under /2/ on the web host are proxied to the API host with the token and the
            // device-version header.
            var proxied = Load(handler, Host.WebBaseUrl + "/2/folders?x=1");
            Assert.Equal(Host.ApiBaseUrl + "/2/folders?x=1", proxied.Url);
            Assert.Equal("Bearer tok7", proxied.Headers["Authorization"]);
            Assert.Equal(DeviceVersion.Instance().GetDeviceVersion(), proxied.Headers["X-Jaltetra-Device-Version"]);

            var desktopLogin = Host.WebBaseUrl + "/account/desktop-login";
            // Both the web root and the plain login page are redirected to the desktop sign-in
            // page.
            Assert.Equal(desktopLogin, Load(handler, Host.WebBaseUrl + "/").Url);
            Assert.Equal(desktopLogin, Load(handler, Host.WebBaseUrl + "/account/login?next=x").Url);
            // A login that carries desktop_user_id, CDN files and local files keep their URL and
            // get no Authorization header.
            foreach (var url in new[]
            {
                Host.WebBaseUrl + "/account/login?desktop_user_id=5", Host.CdnBaseUrl + "/a.js", "file:///tmp/a.html"
            })
            {
                var request = Load(handler, url);
                Assert.Equal(url, request.Url);
                Assert.Null(request.Headers["Authorization"]);
            }
            // A POST to the web root is not redirected; only the GET above is.
            Assert.Equal(Host.WebBaseUrl + "/", Load(handler, Host.WebBaseUrl + "/", "POST").Url);
        }

        [Fact]
        public void TheAllowListPassesOnlyItsUrlsAndHandsAttachmentsToTheWindow()
        {
            var handler = (IRequestHandler) SignedIn().WebView.RequestHandler;
            // OnBeforeBrowse returns true to cancel a navigation, so cancels(url) is true for a
            // URL the window refuses.
            Func<string, bool> cancels = url => handler.OnBeforeBrowse(null, null, null, new Request(url), false);

            // The localized HTML page and /native on the web host may load, while another local
            // file and an outside site are refused.
            Assert.False(cancels(new Uri(Localization.GetHtmlPath()).ToString()));
            Assert.True(cancels("file:///tmp/other.html"));
            Assert.False(cancels("http://localhost:9010/native"));
            Assert.True(cancels("https://elsewhere.example/"));
            using (var api = new Listener(9020, Listener.Reply(404)))
            {
                // An attachment URL is refused in the browser, and a DownloadWindow is expected to
                // open and request the blob from the API; a 404 reply is enough because the test
                // only waits for that request.
                Assert.True(cancels(Host.WebBaseUrl + "/t1/title/blob/t1/h" + Guid.NewGuid().ToString("N")));
                Fixture.WaitFor(() => Application.OpenForms.OfType<DownloadWindow>().Any() && api.Requests.Any());
            }
        }

        [Fact]
        public void AnAttachmentEndsAsAFileInDownloads()
        {
            var window = SignedIn();
            var hash = "h" + Guid.NewGuid().ToString("N");
            // The file is expected in the user's Downloads folder under the hash, the last segment
            // of the URL.
            var target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", hash);
            using (var api = new Listener(9020, Listener.Reply(200, Encoding.UTF8.GetBytes("attachment"))))
            {
                Fixture.Run(() => new DownloadWindow(window, Host.WebBaseUrl + "/t1/title/blob/t1/" + hash).Show());

                Fixture.WaitFor(() => File.Exists(target));
                Assert.Equal("attachment", File.ReadAllText(target));
                // The window turns the web-host attachment URL into the API path /2/blob/t1/hash
                // and sends the bearer token.
                Assert.Equal("/2/blob/t1/" + hash, new Uri(api.Requests[0].Url).AbsolutePath);
                Assert.Equal("Bearer tok7", api.Requests[0].Headers["Authorization"]);
            }
            // Removes the downloaded file from the real Downloads folder.
            File.Delete(target);
        }

        [Fact]
        public void TheFactoryServesACachedBlobAndDownloadsAnUncachedOne()
        {
            var factory = (IResourceHandlerFactory) SignedIn().WebView.ResourceHandlerFactory;
            // A new hash each run keeps the blob out of any cache from earlier runs.
            var url = Host.ApiBaseUrl + "/2/blob/t1/h" + Guid.NewGuid().ToString("N");
            using (var api = new Listener(9020, Listener.Reply(200, Encoding.UTF8.GetBytes("blob"))))
            {
                // The first lookup of an uncached blob gives no handler; a handler is expected
                // once the blob has been fetched in the background.
                Assert.Null(factory.GetResourceHandler(null, null, null, new Request(url)));
                Fixture.WaitFor(() => factory.GetResourceHandler(null, null, null, new Request(url)) != null);

                var handler = factory.GetResourceHandler(null, null, null, new Request(url));
                Assert.Equal("blob", new StreamReader(handler.Stream).ReadToEnd());
                // The repeated lookups together caused exactly one API request, and it carried the
                // token.
                Assert.Equal("Bearer tok7", Assert.Single(api.Requests).Headers["Authorization"]);
            }
            // An API URL that is not a blob gets no handler.
            Assert.Null(factory.GetResourceHandler(null, null, null, new Request(Host.ApiBaseUrl + "/2/other")));
        }

        [Fact]
        public void PopupsOpenJaltetraUrlsInADialogAndOthersAsLinks()
        {
            var window = SignedIn();
            var handler = (LifeSpanHandler) window.WebView.LifeSpanHandler;
            string opened = null;
            handler.OpenLinkDelegate = url => opened = url;
            var noJavascript = false;
            IWebBrowser browser;

            // OnBeforePopup returns true to cancel the popup: an outside URL goes to
            // OpenLinkDelegate and no browser is created.
            Assert.True(handler.OnBeforePopup(null, null, null, "https://elsewhere.example/", null,
                WindowOpenDisposition.NewForegroundTab, true, null, ref noJavascript, out browser));
            Assert.Equal("https://elsewhere.example/", opened);
            Assert.Null(browser);

            // A reply on the web port lets the dialog's page load succeed.
            using (new Listener(9010, Listener.Reply(200)))
            {
                // A settings popup on the web host is let through; the browser handed back is the
                // WebView of a new dialog owned by the main window.
                Assert.False(handler.OnBeforePopup(null, null, null, Host.WebBaseUrl + "/settings", null,
                    WindowOpenDisposition.NewForegroundTab, true, null, ref noJavascript, out browser));
                var dialog = Fixture.Run(() => Application.OpenForms.OfType<WebDialogWindow>().Single());
                Assert.Same(dialog.WebView, browser);
                Assert.Same(window, dialog.Owner);
                Fixture.Run(() => dialog.Close());
            }
        }

        [Fact]
        public void TheDialogAddsTheSessionClosesWhenDoneAndCancelsPopups()
        {
            var window = SignedIn();
            Func<WebDialogWindow> open = () => Fixture.Run(() =>
            {
                var opened = new WebDialogWindow(window, Host.WebBaseUrl + "/settings");
                opened.Show();
                return opened;
            });
            using (new Listener(9010, Listener.Reply(200)))
            {
                var dialog = open();
                var handler = (IRequestHandler) dialog.WebView.RequestHandler;

                var request = new Request(Host.WebBaseUrl + "/settings?page=2");
                handler.OnBeforeResourceLoad(null, null, null, request, null);
                // The dialog appends _api_session with the user's token to web-host URLs, after
                // any query already there.
                Assert.Equal(Host.WebBaseUrl + "/settings?page=2&_api_session=tok7", request.Url);
                // Unlike the main window, the dialog does not cancel a navigation to an outside
                // site.
                Assert.False(handler.OnBeforeBrowse(null, null, null, new Request("https://elsewhere.example/"), false));

                var noJavascript = false;
                IWebBrowser browser;
                // Popups from inside the dialog are cancelled.
                Assert.True(((ILifeSpanHandler) dialog.WebView.LifeSpanHandler).OnBeforePopup(null, null, null,
                    Host.WebBaseUrl + "/x", null, WindowOpenDisposition.NewForegroundTab, true, null,
                    ref noJavascript, out browser));

                handler.OnProtocolExecution(null, null, "jaltetra-web-dialog://done");
                Fixture.WaitFor(() => dialog.IsDisposed);
            }

            // With no listener on 9010 the page load fails, and a Service Error form is expected
            // to appear on the thread Fixture.Run uses; closing that form disposes the dialog.
            var failed = open();
            Func<Form> serviceError = () => Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "Service Error");
            Fixture.WaitFor(() => serviceError() != null);
            Assert.False(Fixture.Run(() => serviceError().InvokeRequired));
            Fixture.Run(() => serviceError().Close());
            Fixture.WaitFor(() => failed.IsDisposed);
        }
    }
}
