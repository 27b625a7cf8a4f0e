/*
 * Drives ApplicationController and its windows through Fixture.Run. The tests cover a first start
 * with no account, saving open windows on Exit and restoring them on the next start, the hidden
 * window's activate and exit messages, and a click on the maximize button. Non-public members such
 * as _hiddenWindow, WndProc and the Control mouse handlers are reached through reflection.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Desktop.Properties;
using Xunit;

namespace Desktop.Tests
{
    public class ApplicationControllerTests
    {
        /// <summary>
        /// Calls a non-public instance method of Control by name, so mouse events can be fed to a
        /// window without a real mouse.
        /// </summary>
        private static void Send(string method, Control control, params object[] args)
        {
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, args);
        }

        [Fact]
        public void AStartWithNoAccountOpensOneLoginWindow()
        {
            Fixture.Reset();
            Fixture.Run(() => new ApplicationController());

            // With no account, exactly one window opens; it has no Syncer, shows the web root and
            // keeps its menu button disabled.
            var window = Assert.Single(ApplicationController.OpenWindows);
            Assert.Null(window.Syncer);
            Assert.Equal(Host.WebBaseUrl + "/", window.WebView.Address);
            Assert.False(window.MenuButtonEnabled);

            // Adding an account afterwards is expected to enable the menu button on that same
            // window.
            Fixture.Run(() => Accounts.AddAccount("u1", "t", "f", "ws://localhost:1/", "ws://localhost:1/", false, false, null));
            Assert.True(window.MenuButtonEnabled);
        }

        [Fact]
        public void ExitSavesTheOpenWindowsAndANewStartRestoresThem()
        {
            Fixture.Reset();
            Fixture.Run(() =>
            {
                Accounts.AddAccount("u1", "t", "f", "ws://localhost:1/", "ws://localhost:1/", false, false, null);
                var controller = new ApplicationController();
                // Setting the bounds before Exit gives the restored window a known rectangle to
                // compare against.
                ApplicationController.OpenWindows[0].Bounds = new Rectangle(100, 120, 800, 600);
                controller.Exit();
            });
            Assert.Empty(ApplicationController.OpenWindows);
            // Exit is expected to close every window and record one entry, for u1, in
            // Settings.Default.WindowState.
            Assert.Equal("u1", Assert.Single(Settings.Default.WindowState.OpenWindows).UserId);

            // No Reset comes before this start, so the new controller sees the state saved above
            // and reopens u1's window at the saved bounds.
            Fixture.Run(() => new ApplicationController());

            var window = Assert.Single(ApplicationController.OpenWindows);
            Assert.Equal("u1", window.Syncer.User.UserId);
            Assert.Equal(new Rectangle(100, 120, 800, 600), window.Bounds);
        }

        [Fact]
        public void HiddenWindowMessagesActivateAndExit()
        {
            Fixture.Reset();
            var hidden = Fixture.Run(() =>
            {
                var controller = new ApplicationController();
                // Reads the private _hiddenWindow field so that its WndProc can be called directly
                // below.
                return (Control) typeof(ApplicationController)
                    .GetField("_hiddenWindow", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(controller);
            });
            Fixture.Reset();
            // Builds a Message addressed to the hidden window's handle and passes it to the
            // non-public WndProc, as a message from another process would arrive.
            Action<int> send = message => Fixture.Run(() => typeof(ApplicationHiddenWindow)
                .GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(hidden, new object[] { Message.Create(hidden.Handle, message, IntPtr.Zero, IntPtr.Zero) }));

            // The activate message is expected to leave exactly one open window; the exit message
            // then closes all of them and sets Exiting.
            send(Win32.WM_ACTIVATE_QUIP);
            Assert.Single(ApplicationController.OpenWindows);

            send(Win32.WM_EXIT_QUIP);
            Assert.Empty(ApplicationController.OpenWindows);
            Assert.True(ApplicationController.Instance.Exiting);
        }

        [Fact]
        public void ClickOnMaximizeMaximizesAndPaddingFollows()
        {
            Fixture.Reset();
            Fixture.Run(() =>
            {
                new ApplicationController();
                var window = ApplicationController.OpenWindows[0];
                // The press and release go, in that order, to a point 5 px inside the maximize
                // button's bounds.
                var bounds = window.GetButtonBounds(window.Style.MaximizeButton);
                var click = new MouseEventArgs(MouseButtons.Left, 1, bounds.X + 5, bounds.Y + 5, 0);
                Send("OnMouseDown", window, click);
                Send("OnMouseUp", window, click);

                Assert.True(window.Maximized);
                // A maximized window must fill the working area of its screen.
                Assert.Equal(Screen.FromControl(window).WorkingArea, window.Bounds);
                var position = new Win32.POINT { x = window.Location.X, y = window.Location.Y };
                // The padding must match the maximized result of ClientAreaPadding and differ from
                // the normal one, so the check only holds if the two styles really give different
                // padding.
                Assert.Equal(window.Style.ClientAreaPadding(true, position), window.Padding);
                Assert.NotEqual(window.Style.ClientAreaPadding(false, position), window.Padding);
            });
        }
    }
}
