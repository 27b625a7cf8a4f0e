/*
 * Reports facts about the running build and the machine: version, locale, user-agent strings, a
 * packed build number, a hardware summary read through WMI, and the per-user data folder, which is
 * created on demand. Both user agents share the short agent as their prefix, and the data folder
 * name depends on the build flag and the local-server setting.
 */
using System;
using System.Globalization;
using System.IO;
using System.Management;
using System.Reflection;
using System.Text;
using Desktop.Properties;

namespace Desktop
{
    public class Build
    {
        public static string GetVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public static string GetLocale()
        {
            return CultureInfo.CurrentCulture.Name;
        }

        internal static string GetTinyUserAgent()
        {
            return string.Format("Jaltetra{0}/Windows v{1}",
                IsDevBuild() ? "-Debug" : "",
                Assembly.GetExecutingAssembly().GetName().Version);
        }

        /// <summary>
        /// For example, suffix "API" on OS version 10.0.19045.0 gives "&lt;tiny agent&gt; (Windows
        /// 10.0.19045.0; API)".
        /// </summary>
        private static string GetUserAgent(string suffix)
        {
            return string.Format("{0} (Windows {1}; {2})",
                GetTinyUserAgent(),
                Environment.OSVersion.Version,
                suffix);
        }

        public static string GetMiscUserAgent()
        {
            return GetUserAgent("Misc");
        }

        public static string GetApiUserAgent()
        {
            return GetUserAgent("API");
        }

        public static int GetBuildNumber()
        {
            return GetBuildNumber(Assembly.GetExecutingAssembly().GetName().Version);
        }

        public static int GetBuildNumber(Version version)
        {
            Check.True(version.Major <= 99 && version.Minor <= 99 && version.Build <= 99 && version.Revision <= 99);
            return version.Major * 1000000
                + version.Minor * 10000
                + version.Build * 100
                + version.Revision;
        }

        public static bool IsDevBuild()
        {
            return false;
        }

        /// <summary>
        /// Produces text such as "Manufacturer: 'X' Model: 'Y' NumberOfProcessors: '8'
        /// TotalPhysicalMemory: '...'" for each Win32_ComputerSystem instance.
        /// </summary>
        public static string GetMakeAndModel()
        {
            var WMI_Properties = new string[] { "Manufacturer", "Model", "NumberOfProcessors", "TotalPhysicalMemory" };
            var builder = new StringBuilder("");
            try
            {
                var mgtClass = new ManagementClass("Win32_ComputerSystem");
                var mgtCollection = mgtClass.GetInstances();
                if (mgtCollection.Count > 0)
                {
                    foreach (ManagementObject obj in mgtClass.GetInstances())
                    {
                        foreach (var prop in WMI_Properties)
                        {
                            string propValue;
                            try
                            {
                                // A missing (null) property throws on ToString, so it is recorded
                                // as "error" and the other properties are still read.
                                propValue = obj[prop].ToString();
                            }
                            catch (Exception)
                            {
                                propValue = "error";
                            }
                            builder.Append(String.Format(" {0}: '{1}'", prop, propValue));
                        }
                    }
                }
            }
            catch (Exception)
            {
                // ignore errors
            }

            return builder.ToString().Trim();
        }

        /// <summary>
        /// Each flag appends to the folder name, so dev builds and local-server runs keep their
        /// data apart from a normal install; the folder is created if it does not yet exist.
        /// </summary>
        public static string GetBaseDataPath()
        {
            var suffix = "Jaltetra";
            if (IsDevBuild())
            {
                suffix += "Dev";
            }
            if (Settings.Default.UseLocalServer)
            {
                suffix += "Local";
            }
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                suffix);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }
    }
}
