/*
 * Named kinds of database update a patch can carry.
 */
namespace PatchManager.Core.DbUpdater
{
    public enum DbUpdateType
    {
        SqlScript,
        SerializedFile,
        Executable,
        Unknown
    }
}
