/*
 * Holds one configured helper command: a tool path and its argument string. Both attributes are
 * required, and placeholder tokens stay unexpanded until the updater resolves them.
 */
using System.Configuration;

namespace PatchManager.Configuration.ConfigurationSections.UpdateActionsSection
{
    public class UpdateActionSection : ConfigurationSection
    {
        public const string ToolKey = "tool";
        public const string ParamsKey = "params";

        [ConfigurationProperty(ToolKey, IsRequired = true)]
        public string Tool
        {
            get { return (string)this[ToolKey]; }
            set { this[ToolKey] = value; }
        }

        [ConfigurationProperty(ParamsKey, IsRequired = true)]
        public string Params
        {
            get { return (string)this[ParamsKey]; }
            set { this[ParamsKey] = value; }
        }

        /// <summary>
        /// Also serves as the element key in UpdateActionCollectionSection, so changing this format
        /// changes how actions are keyed.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} {1}", Tool, Params);
        }
    }
}
