/*
 * Holds the settings of one database update: a required database file path, stored under the
 * databaseFilePath key, plus the update folder and actions inherited from BaseUpdateSection.
 */
using System.Configuration;

namespace PatchManager.Configuration.ConfigurationSections
{
    /// <summary>
    /// Settings of one database update.
    /// </summary>
    public class DatabaseUpdateSection : BaseUpdateSection
    {
        /// <summary>
        /// The attribute and both accessors use this key, so renaming it changes the attribute name
        /// read from the config file.
        /// </summary>
        public const string DatabaseFilePathKey = "databaseFilePath";

        /// <summary>
        /// Relative to EnvironmentExt.GetApplicationDataPath().
        /// </summary>
        [ConfigurationProperty(DatabaseFilePathKey, IsRequired = true)]
        public string DatabaseFilePath
        {
            get { return (string)this[DatabaseFilePathKey]; }
            set { this[DatabaseFilePathKey] = value; }
        }
    }
}
