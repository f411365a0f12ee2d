namespace PatchManager.Configuration.ConfigurationSections
{
    /// <summary>
    /// Settings of the application update; its update folder holds a patch package.
    /// </summary>
    public class ApplicationUpdateSection : BaseUpdateSection
    {
    }
}
