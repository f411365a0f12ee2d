using System.Configuration;
using PatchManager.Configuration.ConfigurationSections.UpdateActionsSection;

namespace PatchManager.Configuration.ConfigurationSections
{
    /// <summary>
    /// Settings shared by every updater: the folder of its update files and the helper actions run
    /// before, after and on rollback of the update.
    /// </summary>
    public class BaseUpdateSection : ConfigurationSection
    {
        public const string UpdatesDirectoryPathKey = "updatesDirectoryPath";
        public const string BeforeUpdateActionsKey = "beforeUpdateActions";
        public const string AfterUpdateActionsKey = "afterUpdateActions";
        public const string RollbackUpdateActionsKey = "rollbackUpdateActions";

        /// <summary>
        /// Relative to the folder of PatchManager.exe.
        /// </summary>
        [ConfigurationProperty(UpdatesDirectoryPathKey)]
        public string UpdatesDirectoryPath
        {
            get { return (string)this[UpdatesDirectoryPathKey]; }
            set { this[UpdatesDirectoryPathKey] = value; }
        }

        [ConfigurationProperty(BeforeUpdateActionsKey)]
        public UpdateActionCollectionSection BeforeUpdateActions
        {
            get { return (UpdateActionCollectionSection)this[BeforeUpdateActionsKey]; }
        }

        [ConfigurationProperty(AfterUpdateActionsKey)]
        public UpdateActionCollectionSection AfterUpdateActions
        {
            get { return (UpdateActionCollectionSection)this[AfterUpdateActionsKey]; }
        }

        [ConfigurationProperty(RollbackUpdateActionsKey)]
        public UpdateActionCollectionSection RollbackUpdateActions
        {
            get { return (UpdateActionCollectionSection)this[RollbackUpdateActionsKey]; }
        }
    }
}
