/*
 * File system locations shared by the program.
 */
using System.IO;

namespace Desktop
{
    static class IoUtils
    {
        public static string GetTempFolderPath(string userId)
        {
            return Path.Combine(Path.GetTempPath(), "Jaltetra", userId);
        }
    }
}
