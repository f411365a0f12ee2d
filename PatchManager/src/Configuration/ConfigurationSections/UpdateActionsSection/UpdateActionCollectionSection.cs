/*
 * Describes the repeated action elements inside an update-actions configuration block.
 * System.Configuration uses it to read each element into an UpdateActionSection, and the items can
 * then be reached by position through the indexer.
 */
using System.Configuration;

namespace PatchManager.Configuration.ConfigurationSections.UpdateActionsSection
{
    [ConfigurationCollection(typeof(UpdateActionSection))]
    public class UpdateActionCollectionSection : ConfigurationElementCollection
    {
        private const string CollectionItemName = "action";

        /// <summary>
        /// Left empty: the collection element declares no attributes of its own.
        /// </summary>
        private static readonly ConfigurationPropertyCollection _properties;

        static UpdateActionCollectionSection()
        {
            _properties = new ConfigurationPropertyCollection();
        }

        public UpdateActionSection this[int index]
        {
            get
            {
                return (UpdateActionSection)BaseGet(index);
            }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new UpdateActionSection();
        }

        /// <summary>
        /// The key is the action's ToString text, tool and params joined by one space, for example
        /// "{utl.dir}\x.exe -q". Two actions with the same tool and params therefore get the same
        /// key.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return element.ToString();
        }

        protected override ConfigurationPropertyCollection Properties
        {
            get
            {
                return _properties;
            }
        }

        /// <summary>
        /// BasicMap means the items appear directly as action elements, with no add, remove or
        /// clear wrappers.
        /// </summary>
        public override ConfigurationElementCollectionType CollectionType
        {
            get
            {
                return ConfigurationElementCollectionType.BasicMap;
            }
        }

        protected override string ElementName
        {
            get
            {
                return CollectionItemName;
            }
        }
    }
}
