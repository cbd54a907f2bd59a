// Stand-in for the outside MyLibrary.Common library, which is not available here: a small working
// replacement of the one class the launcher calls, compiled into the launcher.
using System;
using System.IO;

namespace MyLibrary.Common
{
    /// <summary>
    /// The user's documents folder, or a local folder instead when "Force local" is on (for
    /// documents folders redirected to a slow or unavailable network share).
    /// </summary>
    public static class MyDocumentsFolder
    {
        private static string LocalFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MyLibrary", "Documents"); }
        }

        /// <summary>Kept outside the documents folder, so the setting does not move with it.</summary>
        private static string FlagFile
        {
            get { return Path.Combine(LocalFolder, "ForceLocal.flag"); }
        }

        /// <summary>Persisted, so the choice holds for every later start.</summary>
        public static bool ForceLocal
        {
            get { return File.Exists(FlagFile); }
            set
            {
                if (value)
                {
                    Directory.CreateDirectory(LocalFolder);
                    File.WriteAllText(FlagFile, "");
                }
                else if (File.Exists(FlagFile))
                {
                    File.Delete(FlagFile);
                }
            }
        }

        public static string Location
        {
            get { return ForceLocal ? LocalFolder : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); }
        }
    }
}
