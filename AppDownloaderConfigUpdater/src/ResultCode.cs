/*
 * Process exit codes: zero means success, and each nonzero value names the failing step.
 */
namespace AppDownloaderConfigUpdater
{
    internal enum ResultCode
    {
        Success = 0,
        CommandLineArgsError = 1,
        ConfigFileNotSpecified = 2,
        ConfigFileNotFound = 3,
        ConfigToXmlParseError = 4,
        ConfigModificationError = 5,
        ConfigSaveError = 6
    }
}
