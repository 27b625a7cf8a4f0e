/*
 * Translates the program's English strings for the current UI culture from the Strings_<lang>
 * JSON resources, fills %(name)s placeholders from an object's properties, and locates the
 * packaged page. Each translation resource is read once; a missing one leaves the text as written.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Desktop.Properties;
using Newtonsoft.Json;

namespace Desktop
{
    static class Localization
    {
        private static readonly Dictionary<string, Dictionary<string, string>> Translations =
            new Dictionary<string, Dictionary<string, string>>();

        public static string _(string message)
        {
            string translation;
            return GetTranslations().TryGetValue(message, out translation) ? translation : message;
        }

        /// <summary>
        /// For example, "Version %(version)s" with new { version = "1.0" } gives "Version 1.0".
        /// </summary>
        public static string Format(string format, object args)
        {
            return Regex.Replace(format, "%\\((\\w+)\\)s",
                match => "" + args.GetType().GetProperty(match.Groups[1].Value).GetValue(args));
        }

        public static string GetHtmlPath()
        {
            return Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "html", "index.html");
        }

        private static Dictionary<string, string> GetTranslations()
        {
            var culture = CultureInfo.CurrentUICulture;
            var name = "Strings_" + (culture.Name == "zh-CN" ? "zh_CN" : culture.TwoLetterISOLanguageName);
            lock (Translations)
            {
                if (!Translations.ContainsKey(name))
                {
                    var data = Resources.ResourceManager.GetObject(name, CultureInfo.InvariantCulture) as byte[];
                    Translations[name] = data == null
                        ? new Dictionary<string, string>()
                        : JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.UTF8.GetString(data));
                }
                return Translations[name];
            }
        }
    }
}
