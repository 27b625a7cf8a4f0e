/*
 * Checks, on the main thread, that the window menu and Localization text follow the thread's UI
 * culture.
 */
using System.Globalization;
using System.Threading;
using Xunit;

namespace Desktop.Tests
{
    public class LocalizationTests
    {
        [Theory]
        [InlineData("de-DE", "Abmelden", "Gespeichert unter /x")]
        [InlineData("sv-SE", "Sign Out", "Saved to /x")]
        public void TheWindowMenuFollowsTheUiCulture(string culture, string signOut, string saved)
        {
            Fixture.Reset();
            Fixture.Run(() =>
            {
                var previous = Thread.CurrentThread.CurrentUICulture;
                // The culture is changed on the loop thread itself, where the window is built and
                // the strings are looked up.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
                try
                {
                    Assert.Equal(signOut, new MainWindow(null).MenuButtonMenu.MenuItems[2].Text);
                    Assert.Equal(saved, Localization.Format(Localization._("Saved to %(path)s"), new { path = "/x" }));
                }
                finally
                {
                    // Restored because the same thread runs every later test.
                    Thread.CurrentThread.CurrentUICulture = previous;
                }
            });
        }
    }
}
