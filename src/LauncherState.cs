using System;
using System.IO;
using System.Runtime.Serialization;

namespace CydaVan
{
    /// <summary>What the launcher installed and for whom, kept in state.json between starts.</summary>
    [DataContract]
    internal class LauncherState
    {
        [DataMember]
        public string CurrentVersion { get; set; }

        /// <summary>Kept on disk beside the current version, as the rollback version.</summary>
        [DataMember]
        public string PreviousVersion { get; set; }

        /// <summary>The customer the current version was installed for; the offline start checks it.</summary>
        [DataMember]
        public string CustomerId { get; set; }

        [DataMember]
        public string ServerBaseUrl { get; set; }

        /// <summary>Made once by the first manifest fetch and sent with every later one.</summary>
        [DataMember]
        public string InstallationId { get; set; }

        public static LauncherState Load()
        {
            try
            {
                if (File.Exists(LauncherPaths.StateFile))
                {
                    return Json.ReadFile<LauncherState>(LauncherPaths.StateFile);
                }
            }
            catch (Exception ex)
            {
                // A damaged state file starts over, as on a new computer.
                Log.Write("Could not read state: " + ex.Message);
            }
            return new LauncherState();
        }

        public void Save()
        {
            Directory.CreateDirectory(LauncherPaths.Root);
            Json.WriteFile(LauncherPaths.StateFile, this);
        }
    }
}
