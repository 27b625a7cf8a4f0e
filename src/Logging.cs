/*
 * Writes one timestamped line with its level for each message to Trace. Once Initialize has run,
 * every line is also appended to logs/desktop.log in the data folder.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Desktop
{
    static class Logging
    {
        private static readonly object Lock = new object();
        private static string _logFilePath;

        public static void Initialize()
        {
            var folder = Path.Combine(Build.GetBaseDataPath(), "logs");
            Directory.CreateDirectory(folder);
            lock (Lock)
            {
                _logFilePath = Path.Combine(folder, "desktop.log");
            }
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warn(string message)
        {
            Write("WARN", message);
        }

        public static void Warn(string message, string tag)
        {
            Write("WARN", string.Format("[{0}] {1}", tag, message));
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        public static void Exception(Exception e)
        {
            Write("ERROR", e.ToString());
        }

        private static void Write(string level, string message)
        {
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level, message);
            Trace.WriteLine(line);
            lock (Lock)
            {
                if (_logFilePath != null)
                {
                    File.AppendAllText(_logFilePath, line + Environment.NewLine);
                }
            }
        }
    }
}
