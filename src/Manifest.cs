using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CydaVan
{
    /// <summary>The server's desktop/manifest.json: the app version to run and the launcher version.</summary>
    [DataContract]
    internal class Manifest
    {
        [DataMember]
        public string Version { get; set; }

        /// <summary>The app's exe, relative to its version folder.</summary>
        [DataMember]
        public string Executable { get; set; }

        /// <summary>File name of the app's zip, relative to the desktop URL.</summary>
        [DataMember]
        public string Package { get; set; }

        /// <summary>The package's size in bytes.</summary>
        [DataMember]
        public long Size { get; set; }

        /// <summary>The package's SHA-256, in hex.</summary>
        [DataMember]
        public string Sha256 { get; set; }

        [DataMember]
        public string LauncherVersion { get; set; }

        /// <summary>File name of the launcher exe, relative to the desktop URL.</summary>
        [DataMember]
        public string Launcher { get; set; }

        [DataMember]
        public string LauncherSha256 { get; set; }
    }

    /// <summary>install.json in a version folder: what was installed there, for the checks that need no server.</summary>
    [DataContract]
    internal class InstallRecord
    {
        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public string Executable { get; set; }

        /// <summary>The SHA-256 of the package the files came from.</summary>
        [DataMember]
        public string Sha256 { get; set; }

        [DataMember]
        public List<InstalledFile> Files { get; set; }
    }

    [DataContract]
    internal class InstalledFile
    {
        /// <summary>Relative to the version folder.</summary>
        [DataMember]
        public string Path { get; set; }

        [DataMember]
        public long Size { get; set; }
    }
}
