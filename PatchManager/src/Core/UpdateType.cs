/*
 * Kinds of update named in configuration; the database updater acts on Database and Dual.
 */
namespace PatchManager.Core
{
    public enum UpdateType
    {
        None,
        Application,
        Database,
        Dual
    }
}
