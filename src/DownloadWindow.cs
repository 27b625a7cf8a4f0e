/*
 * Downloads an attachment link through the user's blob downloader and copies the file into the
 * Downloads folder, showing the file name, progress and where it was saved or that it failed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Desktop
{
    class DownloadWindow : Form
    {
        private readonly Label _status;
        private readonly ProgressBar _progress;

        /// <summary>
        /// Attachment links are web app URLs with a blob segment in their path.
        /// </summary>
        public static bool ShouldDownloadUrl(string url)
        {
            return Host.IsJaltetraWebUrl(url) && new Uri(url).Segments.Any(segment => segment == "blob/");
        }

        public DownloadWindow(MainWindow window, string url)
        {
            var fileName = Uri.UnescapeDataString(new Uri(url).Segments.Last());
            Text = Localization._("Download");
            ClientSize = new Size(420, 110);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Controls.Add(new Label { Text = fileName, Location = new Point(12, 12), AutoSize = true });
            _progress = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                Location = new Point(12, 40),
                Size = new Size(396, 18)
            };
            Controls.Add(_progress);
            _status = new Label { Text = Localization._("Downloading..."), Location = new Point(12, 70), Size = new Size(396, 36) };
            Controls.Add(_status);

            BlobDownloader.GetInstance(window.Syncer).DownloadFileAsync(url, (id, path) => OnDownloaded(path, fileName));
        }

        private void OnDownloaded(string path, string fileName)
        {
            _progress.Style = ProgressBarStyle.Continuous;
            _progress.Value = _progress.Maximum;
            if (path == null)
            {
                _status.Text = Localization._("The download failed.");
                return;
            }
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(folder);
            var target = Path.Combine(folder, fileName);
            File.Copy(path, target, true);
            _status.Text = Localization.Format(Localization._("Saved to %(path)s"), new { path = target });
        }
    }
}
