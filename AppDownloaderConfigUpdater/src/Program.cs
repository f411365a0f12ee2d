/*
 * Command-line entry point: takes one argument, the path of an XML configuration file, passes it
 * to UpdaterLogic.UpdateConfig and ends the process with the returned ResultCode as its exit code.
 * A wrong argument count ends the process at once with CommandLineArgsError.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

namespace AppDownloaderConfigUpdater
{
    internal class Program
    {
        /// <summary>
        /// GetCommandLineArgs puts the executable path first, so two entries means exactly one user
        /// argument.
        /// </summary>
        private const int ConsoleModeCommandLineArgsCount = 2;
        private const int AppDownloaderConfigFileArgsIndex = 1;

        [Conditional("DEBUG")]
        private static void WaitInDebugMode()
        {
            MessageBox.Show("Press [OK] to continue DEBUG of <AppDownloaderConfigUpdater.exe>", "DEBUG Mode", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private static string GetAppDownloaderConfigFilePath()
        {
            var commandLineArguments = new List<string>(Environment.GetCommandLineArgs());
            if (commandLineArguments.Count != ConsoleModeCommandLineArgsCount)
            {
                Environment.Exit((int) ResultCode.CommandLineArgsError);
            }
            return commandLineArguments[AppDownloaderConfigFileArgsIndex];
        }

        private static void Main()
        {
            var appDownloaderConfigFilePath = GetAppDownloaderConfigFilePath();
            Environment.Exit((int) UpdaterLogic.UpdateConfig(appDownloaderConfigFilePath));
        }
    }
}
