/*
 * Drives sign-in and sign-out through the signed-out window's request handler, calling its
 * OnBeforeResourceLoad directly instead of loading pages. It then checks the saved accounts, the
 * window's Syncer and address, and the browser cookies. Results that arrive later on the main
 * thread are polled with Fixture.WaitFor.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CefSharp;
using Desktop.Properties;
using Xunit;

namespace Desktop.Tests
{
    public class SignInTests
    {
        private static string Complete(string query)
        {
            return Host.WebBaseUrl + "/account/desktop-login-complete?" + query;
        }

        /// <summary>
        /// Every field the completion URL carries; the first theory case below drops
        /// notify_websocket_url.
        /// </summary>
        private const string Fields = "user_id=u9&oauth_token=tok&desktop_folder_id=f&websocket_url=ws://localhost:1/w" +
            "&notify_websocket_url=ws://localhost:1/n";

        private static MainWindow StartSignedOut()
        {
            Fixture.Reset();
            // Reset leaves no window open, so the window this controller opens is taken at index
            // 0.
            Fixture.Run(() => new ApplicationController());
            return ApplicationController.OpenWindows[0];
        }

        private static CefReturnValue Load(MainWindow window, string url)
        {
            // Browser, frame and callback are null, so the handler is exercised with only the
            // request.
            return ((IRequestHandler) window.WebView.RequestHandler).OnBeforeResourceLoad(window.WebView, null, null,
                new Request(url), null);
        }

        [Fact]
        public void LoginCompleteSavesTheAccountAndTheWindowBecomesTheAppWindow()
        {
            var window = StartSignedOut();

            // Cancel means the completion URL is handled here rather than loaded into the page.
            Assert.Equal(CefReturnValue.Cancel, Load(window, Complete(Fields + "&employee=false")));

            Fixture.WaitFor(() => window.Syncer != null);
            Assert.Equal("tok", window.Syncer.User.AuthToken);
            Assert.Equal(Host.ReactAppUrl, window.WebView.Address);
            Assert.True(window.MenuButtonEnabled);
            // Clearing and reloading shows the account reached disk, not just memory.
            Accounts.Instance.Clear();
            Accounts.Instance.Load();
            Assert.Equal("u9", Accounts.ArbitraryUser.UserId);
        }

        [Theory]
        [InlineData("user_id=u9&oauth_token=tok&desktop_folder_id=f&websocket_url=ws://localhost:1/w")]
        [InlineData(null)]
        public void AMissingFieldOrTheIllegalUrlGivesNoUser(string query)
        {
            var window = StartSignedOut();
            var handler = (RequestHandler) window.WebView.RequestHandler;
            // Starts non-null so the wait below passes only once the delegate has been called with
            // null.
            User got = new User();
            handler.LoginDelegate = user => got = user;

            // A null query picks the illegal path instead of the completion one.
            Load(window, query == null ? Host.WebBaseUrl + "/account/desktop-login-illegal" : Complete(query));

            Fixture.WaitFor(() => got == null);
            Assert.False(Accounts.IsLoggedIn());
        }

        [Fact]
        public void ADifferentMultiAccountIdSignsTheEarlierAccountsOut()
        {
            var window = StartSignedOut();
            // The earlier account carries multi-account id A; signing in with B must remove it,
            // leaving only u9.
            Fixture.Run(() => Accounts.AddAccount("u1", "t", "f", "ws://localhost:1/", "ws://localhost:1/", false, false, "A"));

            Load(window, Complete(Fields + "&multi_account_id=B"));

            Fixture.WaitFor(() => window.Syncer != null);
            Assert.Equal("u9", Assert.Single(Accounts.Instance.Users).UserId);
            Assert.Equal("B", Accounts.Instance.MultiAccountId);
        }

        private class CountingVisitor : ICookieVisitor
        {
            public int Count;

            public bool Visit(Cookie cookie, int count, int total, ref bool deleteCookie)
            {
                Count++;
                // Returning true keeps the visit going, so Count reaches the number of cookies
                // visited.
                return true;
            }
        }

        [Fact]
        public void SignOutLeavesNoAccountNoCookieAndOneLoginWindow()
        {
            var cookies = new CountingVisitor();
            // Port 9010 is the local web host, and each reply sets a session cookie.
            using (var web = new Listener(9010, context =>
            {
                context.Response.AppendHeader("Set-Cookie", "session=1; Path=/");
                return Listener.Reply(200)(context);
            }))
            {
                StartSignedOut();
                Fixture.Run(() =>
                {
                    Accounts.AddAccount("u1", "t", "f", "ws://localhost:1/", "ws://localhost:1/", false, false, null);
                    new MainWindow(Accounts.ArbitraryUser).Show();
                });
                // Holds until the cookie store has at least one cookie; the visitor's count adds
                // up over polls.
                Fixture.WaitFor(() => Cef.GetGlobalCookieManager().VisitAllCookies(cookies) && cookies.Count > 0);
            }

            Fixture.Run(() => ApplicationController.Instance.DoSignOut(true, true));

            // Sign-out must leave a single window, the signed-out one with no Syncer.
            Assert.Null(Assert.Single(ApplicationController.OpenWindows).Syncer);
            Accounts.Instance.Load();
            Assert.False(Accounts.IsLoggedIn());
            // Zeroed so the second visit counts only cookies left after sign-out.
            cookies.Count = 0;
            Cef.GetGlobalCookieManager().VisitAllCookies(cookies);
            Assert.Equal(0, cookies.Count);
        }

        /// <summary>
        /// In a domain of its own, where the log file is not on yet.
        /// </summary>
        [Fact]
        public void AnEmployeeSignInWritesTheLogFile()
        {
            var domain = AppDomain.CreateDomain("log", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(SignInEmployee);
                var log = (string) domain.GetData("log");
                Assert.Contains("after sign-in", File.ReadAllText(log));
                Assert.Equal("True", domain.GetData("contact"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void SignInEmployee()
        {
            Settings.Default.UseLocalServer = true;
            var log = Path.Combine(Build.GetBaseDataPath(), "logs", "desktop.log");
            // Deleted so the text checked below can only come from this run.
            File.Delete(log);
            Logging.Info("before sign-in");
            // The sixth argument true makes e1 an employee; the line logged after this must reach
            // the file.
            Accounts.AddAccount("e1", "t", "f", "ws://localhost:1/", "ws://localhost:1/", true, false, null);
            Logging.Info("after sign-in");
            AppDomain.CurrentDomain.SetData("log", log);
            // Values cross back to the test domain through SetData; the contact info is expected
            // to read "True".
            AppDomain.CurrentDomain.SetData("contact", HockeyApp.HockeyClient.Current.ContactInfo);
        }
    }
}
