/*
 * Test helper: one thread with a Forms message loop acts as the program's main thread for every
 * test, and the program's data folder points at a fresh temp folder. The program is pointed at the
 * local servers (localhost), so HTTP tests answer on this machine only.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Desktop.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Desktop.Tests
{
    static class Fixture
    {
        private static readonly Control Loop;

        static Fixture()
        {
            var home = Path.Combine(Path.GetTempPath(), "desktop-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
            Settings.Default.UseLocalServer = true;
            var ready = new ManualResetEvent(false);
            Control loop = null;
            var thread = new Thread(() =>
            {
                Check.SetMainThread();
                loop = new Control();
                loop.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            Loop = loop;
        }

        public static void Run(Action action)
        {
            Loop.Invoke(action);
        }

        public static T Run<T>(Func<T> function)
        {
            return (T) Loop.Invoke(function);
        }

        /// <summary>
        /// Polls the condition on the main thread until it holds or ten seconds pass.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!Run(condition))
            {
                Assert.True(DateTime.Now < end, "timed out waiting");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Signed out and started, with no window open, so the dispatcher works.
        /// </summary>
        public static void Reset()
        {
            Run(() =>
            {
                Accounts.Instance.Clear();
                Accounts.Instance.SaveState();
                new ApplicationController();
                foreach (var window in ApplicationController.OpenWindows.ToArray())
                {
                    window.Dispose();
                    ApplicationController.OpenWindows.Remove(window);
                }
            });
        }
    }
}
