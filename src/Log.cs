using System;
using System.Globalization;
using System.IO;

namespace CydaVan
{
    internal static class Log
    {
        private static readonly object WriteLock = new object();

        public static void Write(string message)
        {
            try
            {
                lock (WriteLock)
                {
                    Directory.CreateDirectory(LauncherPaths.Root);
                    // Invariant culture, because ':' in a format string is the culture's time separator.
                    File.AppendAllText(LauncherPaths.LogFile,
                                       DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
                }
            }
            catch
            {
                // Logging must never stop the launcher.
            }
        }
    }
}
