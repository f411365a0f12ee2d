/*
 * Reads a named update section from the configuration file of the assembly that contains this
 * method. Each call reopens the file. An absent section gives null, and a section of another type
 * makes the cast throw InvalidCastException.
 */
using System.Configuration;
using System.Reflection;
using PatchManager.Configuration.ConfigurationSections;

namespace PatchManager.Configuration
{
    internal static class UpdateSectionFactory
    {
        public static T GetUpdateSection<T>(string sectionName) where T : BaseUpdateSection
        {
            string location = MethodBase.GetCurrentMethod().Module.Assembly.Location;
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(location);
            return (T)config.GetSection(sectionName);
        }
    }
}
