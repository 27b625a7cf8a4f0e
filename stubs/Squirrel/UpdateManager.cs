/*
 * Small working replacement for the Squirrel updater, which no registry serves here. UpdateApp
 * reads the feed's RELEASES file (lines "SHA1 FILENAME SIZE") through the given downloader, and
 * when the newest full package is newer than the calling application it downloads that package
 * into <root>/packages, checks its SHA1 and extracts its lib/net45/ files into <root>/app-<version>.
 * RestartApp starts the newest installed version and ends this process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Squirrel
{
    public interface IFileDownloader
    {
        Task DownloadFile(string url, string targetFile, Action<int> progress);
        Task<byte[]> DownloadUrl(string url);
    }

    public class ReleaseEntry
    {
        public string SHA1 { get; set; }
        public string Filename { get; set; }
        public Version Version { get; set; }

        /// <summary>
        /// A full package line, or null for any other line.
        /// </summary>
        public static ReleaseEntry Parse(string line)
        {
            var match = Regex.Match(line.Trim(), "^([0-9a-fA-F]{40})\\s+(\\S+-(\\d+(\\.\\d+){1,3})-full\\.nupkg)\\s+(\\d+)$");
            if (!match.Success)
            {
                return null;
            }
            return new ReleaseEntry
            {
                SHA1 = match.Groups[1].Value,
                Filename = match.Groups[2].Value,
                Version = new Version(match.Groups[3].Value)
            };
        }
    }

    public class UpdateManager : IDisposable
    {
        private static string _lastRoot;
        private readonly string _url;
        private readonly string _root;
        private readonly IFileDownloader _downloader;
        private readonly Version _currentVersion;

        /// <summary>
        /// The running version is the calling application's; a null rootDirectory means
        /// LocalApplicationData/applicationName.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UpdateManager(string urlOrPath, string applicationName, string rootDirectory,
            IFileDownloader urlDownloader)
        {
            _url = urlOrPath.TrimEnd('/');
            _root = rootDirectory ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), applicationName);
            _downloader = urlDownloader;
            _currentVersion = Assembly.GetCallingAssembly().GetName().Version;
        }

        public async Task<ReleaseEntry> UpdateApp(Action<int> progress = null)
        {
            var releases = Encoding.UTF8.GetString(await _downloader.DownloadUrl(_url + "/RELEASES"));
            var newest = releases.Split('\n').Select(ReleaseEntry.Parse).Where(r => r != null)
                .OrderByDescending(r => r.Version).FirstOrDefault();
            if (newest == null || newest.Version <= _currentVersion)
            {
                return null;
            }

            var packages = Directory.CreateDirectory(Path.Combine(_root, "packages")).FullName;
            var package = Path.Combine(packages, newest.Filename);
            await _downloader.DownloadFile(_url + "/" + newest.Filename, package, progress ?? (p => { }));
            using (var sha1 = System.Security.Cryptography.SHA1.Create())
            using (var stream = File.OpenRead(package))
            {
                var hash = BitConverter.ToString(sha1.ComputeHash(stream)).Replace("-", "");
                if (!hash.Equals(newest.SHA1, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Checksum mismatch for " + newest.Filename);
                }
            }

            var appFolder = Path.Combine(_root, "app-" + newest.Version);
            using (var zip = ZipFile.OpenRead(package))
            {
                foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith("lib/net45/") && e.Name.Length > 0))
                {
                    var target = Path.Combine(appFolder, entry.FullName.Substring("lib/net45/".Length));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                }
            }
            _lastRoot = _root;
            return newest;
        }

        /// <summary>
        /// Starts the running program's exe from the newest app-version folder the last update
        /// installed, then ends this process.
        /// </summary>
        public static void RestartApp()
        {
            var exe = Path.GetFileName(Assembly.GetEntryAssembly().Location);
            var newest = Directory.GetDirectories(_lastRoot, "app-*")
                .OrderByDescending(d => new Version(Path.GetFileName(d).Substring(4))).First();
            Process.Start(Path.Combine(newest, exe));
            Environment.Exit(0);
        }

        public void Dispose()
        {
        }
    }
}
