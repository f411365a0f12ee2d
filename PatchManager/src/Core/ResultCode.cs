/*
 * Outcome codes for update runs. In console mode, Program passes the chosen code to
 * Environment.Exit as the process exit code, so callers read these numbers directly. Success is 0,
 * and UnknownError is 1 for any unexpected exception. Values are fixed explicitly, so renumbering
 * changes what external callers see. No member uses 26.
 */
namespace PatchManager.Core
{
    public enum ResultCode
    {
        Success = 0,
        UnknownError = 1,
        UserIsNotAdministrator = 2,
        DatabaseNotFound = 3,
        DatabaseBackupError = 4,
        DatabaseRestoreError = 5,
        UpdatesDirectoryNotFound = 6,
        DatabaseExecutableUpdateError = 7,
        DatabaseUpdateFileParseError = 8,
        DatabaseSqlUpdateError = 9,
        DatabaseBinaryUpdateError = 10,
        UpdateVersionParseError = 11,
        UpdateActionError = 12,
        UninstallRegKeyNullError = 13,
        InstallPathNotFoundError = 14,
        FileNotFoundError = 15,
        GetFileVersionError = 16,
        UpdateVersionIsEmpty = 17,
        ApplicationUpdateVersionNotValid = 18,
        UpdatesDirectoryNotSpecified = 19,
        SetFileOrDirectoryFullAccessError = 20,
        DatabaseCheck300VersionError = 21,
        DatabaseCheck301VersionError = 22,
        DatabaseCheck330VersionError = 23,
        DatabaseCheckVersionBySystemTableError = 24,
        RunConsoleModeError = 25,
        ApplyUpdateError = 27,
        CommitUpdateError = 28,
        RollbackUpdateError = 29,
        ConfigDirectoryNotFoundError = 30
    }
}
