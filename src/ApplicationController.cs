/*
 * The application's context: owns the hidden window that receives the program's messages and
 * queues work onto the main thread, opens the main windows at start (restoring the saved ones),
 * and handles activation, exit with saved window state, sign-out, About and updates. WPF types
 * are touched only inside ShowAbout and CheckForUpdates, so the start never loads WPF.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp;
using Desktop.Properties;
using Squirrel;

namespace Desktop
{
    class ApplicationController : ApplicationContext
    {
        private static ApplicationController _instance;
        public static readonly List<MainWindow> OpenWindows = new List<MainWindow>();
        private readonly ApplicationHiddenWindow _hiddenWindow;

        public static ApplicationController Instance
        {
            get { return _instance ?? new ApplicationController(); }
        }

        public Dispatcher Dispatcher { get; private set; }

        internal ApplicationController()
        {
            _instance = this;
            _hiddenWindow = new ApplicationHiddenWindow();
            _hiddenWindow.Show();
            Dispatcher = new Dispatcher(_hiddenWindow);

            var state = Settings.Default.WindowState;
            if (Accounts.IsLoggedIn() && state != null)
            {
                foreach (var saved in state.OpenWindows.Where(saved => Accounts.GetUser(saved.UserId) != null))
                {
                    var window = new MainWindow(Accounts.GetUser(saved.UserId))
                    {
                        StartPosition = FormStartPosition.Manual,
                        Location = saved.Location,
                        Size = saved.Size
                    };
                    window.Show();
                    window.Maximized = saved.State == FormWindowState.Maximized;
                }
            }
            if (!OpenWindows.Any())
            {
                OpenWindow(Accounts.ArbitraryUser);
            }
        }

        /// <summary>
        /// A user of null opens a login window.
        /// </summary>
        private static MainWindow OpenWindow(User user)
        {
            var window = new MainWindow(user);
            window.Show();
            return window;
        }

        public void Activate()
        {
            if (!OpenWindows.Any())
            {
                OpenWindow(Accounts.ArbitraryUser);
                return;
            }
            var window = OpenWindows[0];
            if (window.WindowState == FormWindowState.Minimized)
            {
                window.WindowState = FormWindowState.Normal;
            }
            window.BringToFront();
            window.Activate();
        }

        /// <summary>
        /// True from the start of Exit, so closing windows don't start it again.
        /// </summary>
        public bool Exiting { get; private set; }

        public void Exit()
        {
            Exiting = true;
            SaveWindowState();
            foreach (var window in OpenWindows.ToList())
            {
                window.Close();
            }
            _hiddenWindow.Close();
            ExitThread();
        }

        /// <summary>
        /// Saves each open window's normal bounds, state and user.
        /// </summary>
        private static void SaveWindowState()
        {
            var state = new WindowState();
            foreach (var window in OpenWindows)
            {
                state.OpenWindows.Add(new WindowState.OpenWindow
                {
                    Location = window.NormalBounds.Location,
                    Size = window.NormalBounds.Size,
                    State = window.Maximized ? FormWindowState.Maximized : window.WindowState,
                    UserId = window.Syncer == null ? null : window.Syncer.User.UserId
                });
            }
            Settings.Default.WindowState = state;
            Settings.Default.Save();
        }

        public void DoSignOut(bool deleteCookies, bool showLoginWindow)
        {
            Accounts.Instance.Clear();
            Accounts.Instance.SaveState();
            foreach (var window in OpenWindows.Where(window => window.Syncer != null))
            {
                window.Syncer.Disconnect();
            }
            if (deleteCookies)
            {
                Cef.GetGlobalCookieManager().VisitAllCookies(new DeleteCookieVisitor());
            }
            if (showLoginWindow)
            {
                var login = OpenWindow(null);
                foreach (var window in OpenWindows.Where(window => window != login).ToList())
                {
                    window.Close();
                }
            }
        }

        public void ShowAbout(IWin32Window owner)
        {
            EnsureWpfApplication();
            new About(owner).ShowDialog();
        }

        public async void CheckForUpdates(Form owner)
        {
            EnsureWpfApplication();
            var window = AppUpdate.Instance ?? new AppUpdate(owner);
            window.Show();
            window.Result = await UpdateApp();
        }

        private static void EnsureWpfApplication()
        {
            if (System.Windows.Application.Current == null)
            {
                new WpfApplication();
            }
        }

        public async Task<AppUpdateResult> UpdateApp()
        {
            if (Build.IsDevBuild())
            {
                return AppUpdateResult.Debug;
            }
            try
            {
                var downloader = new FileDownloader(Accounts.HasEmployeeAccount(), Accounts.HasTesterAccount(),
                    Accounts.Instance.Users.Select(user => user.UserId));
                using (var manager = new UpdateManager(Host.CdnBaseUrl + "/desktop/windows", "Jaltetra", null,
                    downloader))
                {
                    var release = await manager.UpdateApp();
                    return release == null ? AppUpdateResult.UpToDate : AppUpdateResult.Success;
                }
            }
            catch (Exception e)
            {
                Logging.Exception(e);
                return AppUpdateResult.Error;
            }
        }

        public void RestartForAutoUpdate()
        {
            SaveWindowState();
            UpdateManager.RestartApp();
        }
    }

    /// <summary>
    /// Queues actions onto the main thread through the hidden window's handle. As with WPF's
    /// dispatcher after shutdown, an action queued once the hidden window is gone is dropped.
    /// </summary>
    class Dispatcher
    {
        private readonly Control _control;

        public Dispatcher(Control control)
        {
            _control = control;
        }

        public void InvokeAsync(Action action)
        {
            if (_control.IsHandleCreated)
            {
                _control.BeginInvoke(action);
            }
        }
    }
}
