/*
 * Fills the About dialog with localized text, the executing assembly's version and the current
 * year. Its owner is then set to a Windows Forms window through that window's native handle, so
 * CenterOwner centers the dialog over it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;

namespace Desktop
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        public About(System.Windows.Forms.IWin32Window owner)
        {
            InitializeComponent();

            Title = Localization._("About Jaltetra");
            Version.Text = Localization.Format(Localization._("Version %(version)s"), new { version = Build.GetVersion() });
            Attribution.Text = Localization._("Spreadsheet function documentation content is available under the GNU Lesser General Public License (LGPLv3), unless otherwise specified, originally based on OpenOffice.org help.");
            Copyright.Text = Localization.Format(Localization._("Copyright © %(year)s Jaltetra Inc. All rights reserved."), new { year = DateTime.Now.Year });
            // A WPF Window can't take a Forms window as its Owner, so the handle goes through
            // WindowInteropHelper.
            new WindowInteropHelper(this).Owner = owner.Handle;
        }
    }
}
