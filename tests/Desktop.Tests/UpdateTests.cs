/*
 * Serves a fake release feed from the local CDN port 7000 and checks what UpdateApp returns and
 * requests. A newer version is downloaded and unpacked into an app-<version> folder, the current
 * version is up to date, and a failing feed is an error. The accounts' flags and ids ride on every
 * feed request as headers.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Desktop.Tests
{
    public class UpdateTests
    {
        private static string Root
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jaltetra"); }
        }

        private static byte[] Package()
        {
            var memory = new MemoryStream();
            // leaveOpen keeps the stream usable after the archive is disposed, which is when the
            // zip's directory is written.
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(zip.CreateEntry("lib/net45/Desktop.txt").Open()))
            {
                writer.Write("new version");
            }
            return memory.ToArray();
        }

        private static Func<System.Net.HttpListenerContext, Task> Feed(string version, byte[] package)
        {
            // Upper-case hex with no dashes; the RELEASES line is hash, file name and size.
            var hash = BitConverter.ToString(SHA1.Create().ComputeHash(package)).Replace("-", "");
            var releases = Encoding.UTF8.GetBytes(string.Format("{0} Jaltetra-{1}-full.nupkg {2}\n", hash, version, package.Length));
            // Any path ending in RELEASES gets the list, every other path the package.
            return context => Listener.Reply(200, context.Request.Url.AbsolutePath.EndsWith("RELEASES") ? releases : package)(context);
        }

        [Fact]
        public void ANewerReleaseIsInstalledWithTheAccountHeaders()
        {
            Fixture.Reset();
            Fixture.Run(() =>
            {
                // a is an employee and b a trusted tester, so both headers read 1 and the users
                // header lists both ids in order.
                Accounts.AddAccount("a", "t", "f", "ws://localhost:1/", "ws://localhost:1/", true, false, null);
                Accounts.AddAccount("b", "t", "f", "ws://localhost:1/", "ws://localhost:1/", false, true, null);
            });
            using (var cdn = new Listener(7000, Feed("99.0.0.1", Package())))
            {
                // .Result blocks the test thread until the update finishes.
                Assert.Equal(AppUpdateResult.Success, ApplicationController.Instance.UpdateApp().Result);

                Assert.Equal("new version", File.ReadAllText(Path.Combine(Root, "app-99.0.0.1", "Desktop.txt")));
                Assert.Equal(new[] { "/desktop/windows/RELEASES", "/desktop/windows/Jaltetra-99.0.0.1-full.nupkg" },
                    cdn.Requests.Select(request => new Uri(request.Url).AbsolutePath));
                Assert.All(cdn.Requests, request =>
                {
                    Assert.Equal("1", request.Headers["X-Jaltetra-Employee"]);
                    Assert.Equal("1", request.Headers["X-Jaltetra-Trusted-Tester"]);
                    Assert.Equal("a,b", request.Headers["X-Jaltetra-Users"]);
                });
            }
            // The installed folder is removed so a later run starts without it.
            Directory.Delete(Path.Combine(Root, "app-99.0.0.1"), true);
        }

        [Fact]
        public void TheSameVersionIsUpToDate()
        {
            using (new Listener(7000, Feed(Build.GetVersion(), Package())))
            {
                Assert.Equal(AppUpdateResult.UpToDate, ApplicationController.Instance.UpdateApp().Result);
            }
        }

        /// <summary>
        /// The feed's address is tried once more lower-cased; a second failure is an Error.
        /// </summary>
        [Fact]
        public void AFailingFeedIsTriedAgainLowerCasedThenReportedAsAnError()
        {
            using (var cdn = new Listener(7000, Listener.Reply(404)))
            {
                Assert.Equal(AppUpdateResult.Error, ApplicationController.Instance.UpdateApp().Result);
                // The second request is the same path lower-cased, after the 404.
                Assert.Equal(new[] { "/desktop/windows/RELEASES", "/desktop/windows/releases" },
                    cdn.Requests.Select(request => new Uri(request.Url).AbsolutePath));
            }
        }
    }
}
