using System.Configuration;

namespace PatchManager.Configuration.ConfigurationSections
{
    /// <summary>
    /// Settings of the whole update: what to start afterwards, the update type and version, and
    /// the plugin and utilities folders.
    /// </summary>
    public class CommonUpdateSection : ConfigurationSection
    {
        public const string StartApplicationNameKey = "startApplicationName";
        public const string NgenApplicationNameKey = "ngenApplicationName";
        public const string UpdateTypeKey = "updateType";
        public const string UpdateVersionKey = "updateVersion";
        public const string PluginInstallDirectoryKey = "pluginInstallDirectory";
        public const string UtilitiesDirectoryPathKey = "utilitiesDirectoryPath";

        /// <summary>
        /// File name, in the install folder, of the program started after the update.
        /// </summary>
        [ConfigurationProperty(StartApplicationNameKey)]
        public string StartApplicationName
        {
            get { return (string)this[StartApplicationNameKey]; }
            set { this[StartApplicationNameKey] = value; }
        }

        [ConfigurationProperty(NgenApplicationNameKey)]
        public string NgenApplicationName
        {
            get { return (string)this[NgenApplicationNameKey]; }
            set { this[NgenApplicationNameKey] = value; }
        }

        /// <summary>
        /// A name of UpdateType: None, Application, Database or Dual.
        /// </summary>
        [ConfigurationProperty(UpdateTypeKey)]
        public string UpdateTypeString
        {
            get { return (string)this[UpdateTypeKey]; }
            set { this[UpdateTypeKey] = value; }
        }

        /// <summary>
        /// The application version the update applies to, for example 1.0.0.0.
        /// </summary>
        [ConfigurationProperty(UpdateVersionKey)]
        public string UpdateVersionString
        {
            get { return (string)this[UpdateVersionKey]; }
            set { this[UpdateVersionKey] = value; }
        }

        /// <summary>
        /// Relative to the install folder.
        /// </summary>
        [ConfigurationProperty(PluginInstallDirectoryKey)]
        public string PluginInstallDirectory
        {
            get { return (string)this[PluginInstallDirectoryKey]; }
            set { this[PluginInstallDirectoryKey] = value; }
        }

        /// <summary>
        /// Relative to the working folder; replaces {utl.dir} in action paths.
        /// </summary>
        [ConfigurationProperty(UtilitiesDirectoryPathKey)]
        public string UtilitiesDirectoryPath
        {
            get { return (string)this[UtilitiesDirectoryPathKey]; }
            set { this[UtilitiesDirectoryPathKey] = value; }
        }
    }
}
