using System;
using System.IO;
using System.Runtime.Serialization;

namespace CydaVan
{
    /// <summary>Server settings from TelleTro.Launcher.json beside the exe; SelfInstaller.Install carries the file along.</summary>
    [DataContract]
    internal class LauncherSettings
    {
        private const string DefaultCustomerLookupUrl = "https://www.telletro.example/customers/";

        /// <summary>The customer ID is appended to this URL to look up the customer's server.</summary>
        [DataMember]
        public string CustomerLookupUrl { get; set; }

        /// <summary>When set, every customer uses this server and no lookup is made.</summary>
        [DataMember]
        public string ServerBaseUrlOverride { get; set; }

        public static LauncherSettings Load()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TelleTro.Launcher.json");
            var settings = File.Exists(file) ? Json.ReadFile<LauncherSettings>(file) : new LauncherSettings();
            if (string.IsNullOrWhiteSpace(settings.CustomerLookupUrl))
            {
                settings.CustomerLookupUrl = DefaultCustomerLookupUrl;
            }
            return settings;
        }
    }
}
