/*
 * Named row synchronization actions, including Unknown and None outcomes.
 */
namespace PatchManager.Core.DbUpdater.SerializationContainers
{
    public enum SyncronizeAction
    {
        Insert,
        Update,
        Delete,
        Unknown,
        None
    }
}
