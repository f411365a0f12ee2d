/*
 * Stages of an update run, which LogicException carries and LogException writes out.
 */
namespace PatchManager.Core
{
    public enum UpdateState
    {
        None,
        CheckedAdministrator,
        CheckedVersion,
        BeforeUpdateActionsDone,
        UpdateLogicBeginned,
        UpdateLogicCommited,
        AfterUpdateActionsDone
    }
}
