using System;
using System.IO;
using MyLibrary.Common;

namespace CydaVan
{
    /// <summary>Where the launcher keeps its files; all per-user, so no admin rights are needed.</summary>
    internal static class LauncherPaths
    {
        public static string Root
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelleTro Desktop"); }
        }

        public static string InstallDirectory
        {
            get { return Path.Combine(Root, "Launcher"); }
        }

        public static string InstalledExe
        {
            get { return Path.Combine(InstallDirectory, "TelleTro.exe"); }
        }

        public static string VersionsDirectory
        {
            get { return Path.Combine(Root, "Versions"); }
        }

        public static string VersionDirectory(string version)
        {
            return Path.Combine(VersionsDirectory, version);
        }

        public static string StateFile
        {
            get { return Path.Combine(Root, "state.json"); }
        }

        /// <summary>Carries the customer ID argument to the launcher that a self-update starts.</summary>
        public static string HandOffFile
        {
            get { return Path.Combine(Root, "handoff.txt"); }
        }

        public static string LogFile
        {
            get { return Path.Combine(Root, "launcher.log"); }
        }

        /// <summary>Under the documents folder, so it moves with "Force local data folder".</summary>
        public static string CacheDirectory
        {
            get { return Path.Combine(MyDocumentsFolder.Location, "TelleTro", "Cache"); }
        }

        public static string CustomerIdFile
        {
            get { return Path.Combine(CacheDirectory, "customer.txt"); }
        }

        public static string CustomerListFile
        {
            get { return Path.Combine(CacheDirectory, "customers.txt"); }
        }
    }
}
