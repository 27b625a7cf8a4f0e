/*
 * Fetches files by id into a folder under the application base directory. Each file is downloaded
 * into a parallel temporary folder first and moved into place only after it completes.
 * DownloadFileAsync answers at once when a non-empty file already exists. Otherwise it queues the
 * callback under the target path and starts DoDownloadFileAsync if no download for that path is
 * running; that method later calls every queued callback. Subclasses supply the id-to-path mapping
 * and the source Uri, and they may add request headers by overriding NewWebClient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Desktop
{
    /// <summary>
    /// Base class for downloading resources into a local subfolder. Downloads go to
    /// a temporary subfolder first and are moved into place once complete. Concurrent
    /// requests for the same path share a single download.
    /// </summary>
    abstract class Downloader
    {
        /// <summary>
        /// Receives the id and the local path, or null as the path when the download failed.
        /// </summary>
        internal delegate void Delegate(string id, string path);

        private readonly string _subfolder;
        private readonly string _tmpSubfolder;
        private readonly object _lock = new object();
        /// <summary>
        /// Maps a target path to the callbacks waiting for it. A key exists exactly while a
        /// download for that path runs, and the map is only touched under _lock.
        /// </summary>
        private readonly Dictionary<string, List<Delegate>> _pathToDelegates =
            new Dictionary<string, List<Delegate>>();

        /// <summary>
        /// Both folders are created relative to the base directory when the downloader is built, so
        /// later moves and downloads have a destination.
        /// </summary>
        internal Downloader(string subfolder, string tmpSubfolder)
        {
            _subfolder = subfolder;
            _tmpSubfolder = tmpSubfolder;
            MkDir(_subfolder);
            MkDir(_tmpSubfolder);
        }

        protected abstract string GetFilePathSuffix(string subfolder, string id);

        protected abstract Uri GetUri(string id);

        private static void Trace(string message)
        {
        }

        private static void MkDir(string subfolder)
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, subfolder);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        public string GetFilePath(string id)
        {
            return GetFilePath(_subfolder, id);
        }

        /// <summary>
        /// Resolves the suffix against the base directory and throws ArgumentException for any
        /// result outside the subfolder. With subfolder cdn, an id of ../x resolves beside cdn and
        /// is rejected. The appended separator stops a sibling such as cdnTmp from passing as a
        /// prefix match for cdn.
        /// </summary>
        private string GetFilePath(string subfolder, string id)
        {
            var folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, subfolder))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var path = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GetFilePathSuffix(subfolder, id)));
            if (!path.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Resource path is outside of " + subfolder + ": " + id);
            }
            return path;
        }

        protected virtual WebClient NewWebClient()
        {
            return new WebClient();
        }

        public void DownloadFileAsync(string id, Delegate callback)
        {
            callback = callback ?? new Delegate((i, p) => { });
            var path = GetFilePath(_subfolder, id);
            var fileInfo = new FileInfo(path);
            // A zero-length file at the final path counts as not downloaded. It is deleted below
            // and fetched again.
            if (fileInfo.Exists && fileInfo.Length != 0)
            {
                Trace("Already downloaded " + id + ", calling delegate.");
                callback(id, path);
                return;
            }
            if (fileInfo.Exists)
            {
                Logging.Exception(new Exception("Deleting orphaned temp file for " + id + "."));
                fileInfo.Delete();
            }
            // The check and the insert happen under one lock, so only the first caller for a path
            // starts a download; later callers just queue their callbacks.
            lock (_lock)
            {
                if (_pathToDelegates.ContainsKey(path))
                {
                    _pathToDelegates[path].Add(callback);
                    Trace("Already downloading " + id + ", queueing delegate.");
                    return;
                }
                _pathToDelegates[path] = new List<Delegate> {callback};
            }
            DoDownloadFileAsync(id, path);
        }

        /// <summary>
        /// The blocking download and move run on a thread-pool task. The code after the await,
        /// including the callbacks, resumes on the caller's synchronization context when there is
        /// one.
        /// </summary>
        private async void DoDownloadFileAsync(string id, string path)
        {
            var uri = GetUri(id);
            var webClient = NewWebClient();
            var tmpPath = GetFilePath(_tmpSubfolder, id);
            Exception infoException = null;
            Exception warnException = null;
            await Task.Run(() =>
            {
                Trace("Downloading " + id + " to " + tmpPath + ".");
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(tmpPath));
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    webClient.DownloadFile(uri, tmpPath);
                    Trace("Renaming " + tmpPath + " to " + path + ".");
                    File.Move(tmpPath, path);
                }
                catch (WebException e)
                {
                    // Web errors are only traced, while any other error is logged as an exception;
                    // either kind marks the download as failed.
                    infoException = e;
                }
                catch (NotSupportedException e)
                {
                    warnException = e;
                }
                catch (Exception e)
                {
                    warnException = e;
                }
                finally
                {
                    webClient.Dispose();
                }
            });

            var success = true;
            if (infoException != null)
            {
                success = false;
                Trace("Error downloading " + id + ": " + infoException.Message);
            }
            if (warnException != null)
            {
                success = false;
                Logging.Exception(warnException);
            }

            // A final file that exists after a failure, or that is empty, is deleted so the next
            // request downloads it again.
            var fileInfo = new FileInfo(path);
            if (fileInfo.Exists)
            {
                if (!success || fileInfo.Length == 0)
                {
                    Logging.Exception(new Exception("success: " + success + " length: " + fileInfo.Length));
                    fileInfo.Delete();
                    success = false;
                }
            }

            // The temporary file is removed whatever the outcome.
            var tmpFileInfo = new FileInfo(tmpPath);
            if (tmpFileInfo.Exists)
            {
                tmpFileInfo.Delete();
            }

            List<Delegate> delegates;
            // The entry is removed under the lock before any callback runs, so a callback can
            // start a fresh download for the same path.
            lock (_lock)
            {
                delegates = _pathToDelegates[path];
                _pathToDelegates.Remove(path);
            }
            foreach (var callback in delegates)
            {
                Trace("Calling delegate for " + id + ".");
                callback(id, success ? path : null);
            }
        }
    }
}
