/*
 * Exercises the Api calls and CdnDownloader against Listener instances on the API port 9020 and
 * the CDN port 7000. The tests check the path, query and headers of each request sent, and how
 * success and failure reach the caller's callbacks. Wait turns each callback-style call into a
 * blocking result, and Listener.Requests shows what actually reached the port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace Desktop.Tests
{
    public class ApiTests
    {
        /// <summary>
        /// The body the listeners reply with; tests compare results with it to show the client
        /// hands the bytes back unchanged.
        /// </summary>
        private static readonly byte[] Bytes = Encoding.UTF8.GetBytes("from server");

        /// <summary>
        /// Passes start a callback that stores its value and sets the event, fails the test if
        /// nothing calls back within 10000 ms, then returns the stored value.
        /// </summary>
        private static T Wait<T>(Action<Action<T>> start)
        {
            var done = new ManualResetEvent(false);
            var result = default(T);
            start(value =>
            {
                result = value;
                done.Set();
            });
            Assert.True(done.WaitOne(10000));
            return result;
        }

        [Fact]
        public void ConvertToFileTypeDownloadsTheExport()
        {
            using (var api = new Listener(9020, Listener.Reply(200, Bytes)))
            {
                // The failure callback reports null, so a failed export fails the byte comparison
                // below instead of hanging Wait.
                var result = Wait<byte[]>(done => Api.ConvertToFileType("tok", "tex", "d1", "sec",
                    new Dictionary<string, string> { { "a", "b c" } }, (sender, e) => done(e.Result),
                    (ok, message) => done(null)));

                Assert.Equal(Bytes, result);
                var request = api.Requests.Single();
                // The type "tex" becomes the path segment "latex", the secret goes in as s, and
                // the extra pair is form-encoded: "b c" turns into "b+c".
                Assert.Equal("/2/latex/d1?s=sec&a=b+c", new Uri(request.Url).PathAndQuery);
                Assert.Equal("Bearer tok", request.Headers["Authorization"]);
                Assert.Equal(Build.GetMiscUserAgent(), request.Headers["User-Agent"]);
                Assert.Equal(DeviceVersion.Instance().GetDeviceVersion(), request.Headers["X-Quip-Device-Version"]);
            }
        }

        [Fact]
        public void ImportFileUploadsALocalFileOnly()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "document");
            using (var api = new Listener(9020, Listener.Reply(200, Bytes)))
            {
                // An empty path, a malformed URL and a remote http URL must each report an error
                // through the callback.
                foreach (var path in new[] { "", "http://[bad", "http://localhost:9020/remote.txt" })
                {
                    Assert.NotNull(Wait<string>(done => Api.ImportFile("tok", path, "f", (data, error) => done(error))));
                }
                // None of the rejected paths may reach the server.
                Assert.Empty(api.Requests);

                var result = Wait<byte[]>(done => Api.ImportFile("tok", file, null, (data, error) => done(data)));

                Assert.Equal(Bytes, result);
                var request = api.Requests.Single();
                // A null folder id still sends folder_id, left empty, along with an empty source
                // and api=2.
                Assert.Equal("/2/upload-new-document?folder_id=&source=&api=2", new Uri(request.Url).PathAndQuery);
                Assert.Contains("document", Encoding.UTF8.GetString(request.Body));
            }
            using (new Listener(9020, Listener.Reply(500)))
            {
                // A 500 reply must give an error message that starts with this text.
                Assert.StartsWith("Failure uploading to",
                    Wait<string>(done => Api.ImportFile("tok", file, "f", (data, error) => done(error))));
            }
        }

        [Fact]
        public void UploadDiagnosticReportsSuccessAsNull()
        {
            var file = Path.GetTempFileName();
            // An empty path throws before any request; since Assert.Throws matches the exact type,
            // the exception must be System.Exception itself.
            Assert.Throws<Exception>(() => Api.UploadDiagnostic("tok", "", message => { }));
            using (var api = new Listener(9020, Listener.Reply(200)))
            {
                Assert.Null(Wait<string>(done => Api.UploadDiagnostic("tok", file, done)));
                Assert.Equal("/2/win-diagnostic?api=2", new Uri(api.Requests.Single().Url).PathAndQuery);
            }
            using (new Listener(9020, Listener.Reply(500)))
            {
                Assert.NotNull(Wait<string>(done => Api.UploadDiagnostic("tok", file, done)));
            }
        }

        [Fact]
        public void CdnFilesDownloadOnceAndAreThenReadFromDisk()
        {
            // A fresh name means no file cached on disk by an earlier run can answer the first
            // request.
            var id = Guid.NewGuid().ToString("N") + ".js";
            var downloader = CdnDownloader.GetInstance();
            using (var cdn = new Listener(7000, context =>
            {
                // The 300 ms delay keeps the first download in flight while the second call for
                // the same id starts; any path containing "missing" gets a 404.
                Thread.Sleep(300);
                return Listener.Reply(context.Request.Url.AbsolutePath.Contains("missing") ? 404 : 200, Bytes)(context);
            }))
            {
                var first = new ManualResetEvent(false);
                downloader.DownloadFileAsync(id, (i, path) => first.Set());
                var path2 = Wait<string>(done => downloader.DownloadFileAsync(id, (i, path) => done(path)));
                Assert.True(first.WaitOne(1000));
                Assert.Equal(Bytes, File.ReadAllBytes(path2));
                Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cdn", id), path2);
                // The third call, made after the download finished, must give the same path under
                // BaseDirectory/cdn, and Requests.Single below shows all three calls caused only
                // one request.
                Assert.Equal(path2, Wait<string>(done => downloader.DownloadFileAsync(id, (i, path) => done(path))));
                Assert.Equal("/" + id, new Uri(cdn.Requests.Single().Url).AbsolutePath);

                // A name with a folder part is expected to download as well.
                var nested = Guid.NewGuid().ToString("N") + "/" + id;
                Assert.Equal(Bytes, File.ReadAllBytes(Wait<string>(done => downloader.DownloadFileAsync(nested, (i, path) => done(path)))));

                // A 404 gives a null path and must leave no file where GetFilePath points.
                Assert.Null(Wait<string>(done => downloader.DownloadFileAsync("missing.js", (i, path) => done(path))));
                Assert.False(File.Exists(downloader.GetFilePath("missing.js")));
                // A name that climbs out with ".." is rejected at once with ArgumentException.
                Assert.Throws<ArgumentException>(() => downloader.DownloadFileAsync("../outside.js", null));
            }
        }
    }
}
