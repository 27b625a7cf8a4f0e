/*
 * Describes the open windows that are saved as XML in application settings, one entry each with
 * its position, size, window state and three identifying strings.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Windows.Forms;
using Desktop.Properties;
using Newtonsoft.Json;

namespace Desktop
{
    [Serializable, SettingsSerializeAs(SettingsSerializeAs.Xml)]
    public class WindowState
    {
        public List<OpenWindow> OpenWindows = new List<OpenWindow>();

        [Serializable, SettingsSerializeAs(SettingsSerializeAs.Xml)]
        public class OpenWindow
        {
            public Point Location = new Point(0, 0);
            /// <summary>
            /// The size used for an entry whose size was never set.
            /// </summary>
            public Size Size = new Size(1024, 700);
            public FormWindowState State;
            public bool RestoreToMaximized = false;
            public string ObjectId;
            public string SecretPath;
            public string UserId;
        }
    }
}
