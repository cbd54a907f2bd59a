using System.IO;
using System.Text.RegularExpressions;

namespace CydaVan
{
    internal static class CustomerIds
    {
        /// <summary>\z rather than $, which would also let a trailing newline through.</summary>
        private static readonly Regex ValidId = new Regex(@"^[A-Za-z0-9_-]{1,40}\z");

        /// <summary>The ID goes into a file name and a command line, so only plain characters pass.</summary>
        public static bool IsValid(string customerId)
        {
            return customerId != null && ValidId.IsMatch(customerId);
        }

        public static void SaveHandOff(string customerId)
        {
            if (string.IsNullOrEmpty(customerId))
            {
                return;
            }
            Directory.CreateDirectory(LauncherPaths.Root);
            File.WriteAllText(LauncherPaths.HandOffFile, customerId);
        }

        /// <summary>Read once: the file is deleted, so a later start uses the saved ID again.</summary>
        public static string TakeHandOff()
        {
            try
            {
                if (!File.Exists(LauncherPaths.HandOffFile))
                {
                    return null;
                }
                string customerId = File.ReadAllText(LauncherPaths.HandOffFile).Trim();
                File.Delete(LauncherPaths.HandOffFile);
                return customerId.Length > 0 ? customerId : null;
            }
            catch
            {
                // An unreadable hand-off is treated as none.
                return null;
            }
        }
    }
}
