/*
 * Named package kinds used by serialization containers for database updates.
 */
namespace PatchManager.Core.DbUpdater.SerializationContainers
{
    public enum PackageType
    {
        UpdateTemplate,
        DeleteTemplate,
        SyncOtherTables,
        Container
    }
}
