/*
 * An owned update-status dialog whose header, subtitle, button label and progress bar all follow
 * the Result property. Assigning Result on the main thread redraws the texts. Clicking the button
 * always closes the window, and it restarts for installation only in the Success state.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Interop;

namespace Desktop
{
    /// <summary>
    /// Interaction logic for AppUpdate.xaml
    /// </summary>
    public partial class AppUpdate : Window
    {
        private AppUpdateResult _result;

        public AppUpdateResult Result
        {
            get { return _result;}
            // Must run on the main thread because it touches WPF controls. Every assignment
            // reapplies UpdateStrings, even when the value is unchanged.
            set 
            {
                Check.MainThread();
                _result = value;
                UpdateStrings();
            }
        }

        public AppUpdate(System.Windows.Forms.Form owner)
        {
            Check.NotNull(owner);
            InitializeComponent();
            // Makes the Windows Forms window the owner of this WPF window through its handle, so
            // CenterOwner places the dialog over that form.
            new WindowInteropHelper(this).Owner = owner.Handle;
            // Starting in Running shows the indeterminate progress bar and hides the button.
            Result = AppUpdateResult.Running;
        }

        /// <summary>
        /// Return the open (and visible) updater window, if it exists. (There will
        /// only be one.) Otherwise return null.
        /// </summary>
        public static AppUpdate Instance
        {
            // Searches all open windows of the WPF application. More than one match is logged as
            // an exception carrying the count, and the first match is returned.
            get
            {
                var updateWindows = Application.Current.Windows.OfType<AppUpdate>().ToList();
                if (updateWindows.Count > 1) Logging.Exception(new Exception("" + updateWindows.Count));
                if (!updateWindows.Any()) return null;
                return updateWindows[0];
            }
        }

        private void UpdateStrings()
        {
            // Sets the defaults of progress hidden and button shown, which only Running overrides.
            // A Result with no case here keeps the previous texts.
            Progress.Visibility = Visibility.Hidden;
            Button.Visibility = Visibility.Visible;
            switch (Result)
            {
                case AppUpdateResult.Running:
                    Header.Text = Localization._("Updating Quip...");
                    Subtitle.Text = null;
                    Button.Content = Localization._("OK");
                    Progress.Visibility = Visibility.Visible;
                    Button.Visibility = Visibility.Hidden;
                    break;
                case AppUpdateResult.UpToDate:
                    Header.Text = Localization._("You're up-to-date!");
                    Subtitle.Text = Localization.Format(Localization._("Quip %(version)s is currently the newest version available."),
                        new { version = Build.GetVersion() });
                    Button.Content = Localization._("OK");
                    break;
                case AppUpdateResult.Error:
                    Header.Text = Localization._("Update Error!");
                    Subtitle.Text = Localization._("An error occurred in retrieving update information. Please try again later.");
                    Button.Content = Localization._("Cancel Update");
                    break;
                case AppUpdateResult.Success:
                    Header.Text = Localization._("Update Available");
                    Subtitle.Text = Localization._("An update is available for the Quip app.");
                    Button.Content = Localization._("Install and Restart");
                    break;
                case AppUpdateResult.Debug:
                    Header.Text = "Debug Build";
                    Subtitle.Text = "This is a debug build, auto-update is disabled.";
                    Button.Content = Localization._("OK");
                    break;
            }
        }

        private void OnClick(object sender, RoutedEventArgs e)
        {
            // Closes in every state; only Success goes on to restart.
            Close();
            if (Result != AppUpdateResult.Success) return;
            ApplicationController.Instance.RestartForAutoUpdate();
        }
    }
}
