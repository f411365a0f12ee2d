namespace PatchManager.Core
{
    public enum UpdateType
    {
        None,
        Application,
        Database,
        Dual
    }

    /// <summary>
    /// Updates advance through these states in order; LogicException records the state reached.
    /// </summary>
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
