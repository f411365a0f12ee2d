/*
 * Entry point of the patch tool. It first registers a resolver that loads SharpCompress from
 * embedded resource bytes, then waits for running AppDownloader processes. With /C as the first
 * argument it runs headless: it configures the shared s_updateManager from the command line, runs
 * plugin, template or database updates, and exits with the ResultCode number. Otherwise it opens
 * MainForm in All mode, or in File mode when /FILE is given. Both modes log through WriteLogFile,
 * which writes one file per message under a dated folder in ApplicationData.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using PatchManager.Core;
using PatchManager.Core.DbUpdater;
using PatchManager.Core.DbUpdater.SerializationContainers;
using PatchManager.Properties;
using PatchUtils.WinUI.InfoBox;

namespace PatchManager
{
    /// <summary>
    /// Main chooses only File or All; MainForm receives the chosen value.
    /// </summary>
    public enum UpdateMode { DatabasesOnly, ReportTemplates, All, Plugins, File };

    public delegate void AddListViewItemCallback(string patchName);
    public delegate void ChangeProgressBarStatusCallback(int appliedUpdatesCount, int totalUpdatesCount);
    public delegate void InvokeDelegate();
    class Program
    {
        /// <summary>
        /// Relative to the user's ApplicationData folder, with a mode subfolder and a date folder
        /// added below it.
        /// </summary>
        private const string PatchManagerLogsDirectoryName = @"PatchManager\Logs";
        private const string ConsoleModeLogSubdirectoryName = "Console";
        private const string WinFormsModeLogSubdirectoryName = "WinUI";
        private const string AppDownloaderProcessName = "AppDownloader";
        /// <summary>
        /// Milliseconds passed to each WaitForExit call.
        /// </summary>
        private const int AppDownloaderWaitDelay = 5000;

        /// <summary>
        /// GetCommandLineArgs puts the executable at index 0, so /C must be the first real
        /// argument.
        /// </summary>
        private const string ConsoleModeCommandLineKey = "/C";
        private const int ConsoleModeCommandLineArgsIndex = 1;
        /// <summary>
        /// /P is expected right after /C, with the plugin updates path at index 3.
        /// </summary>
        private const string PluginInstallationCommandLineKey = "/P";
        private const int PluginInstallationCommandLineArgsIndex = 2;
        /// <summary>
        /// Unlike /C and /P, /FILE is matched at any position.
        /// </summary>
        private const string FromFileInstallationCommandLineKey = "/FILE";

        /// <summary>
        /// Shared by console mode and MainForm. In File mode, Main sets TransferOfUpdatesFilePath
        /// on it before the form starts.
        /// </summary>
        internal static readonly UpdateManager s_updateManager = new UpdateManager();
        /// <summary>
        /// Caches the loaded assembly so the resource bytes are loaded only once per process.
        /// </summary>
        private static Assembly s_sharpCompressAssembly = null;
        private const string WarningLogFilePrefix = "Warning";

        private static bool IsConsoleMode()
        {
            var commandLineArray = Environment.GetCommandLineArgs();
            // The match is case-insensitive, so "app /c" and "app /C" both select console mode.
            return commandLineArray.Length > ConsoleModeCommandLineArgsIndex
                   && string.Compare(commandLineArray[ConsoleModeCommandLineArgsIndex], ConsoleModeCommandLineKey, StringComparison.OrdinalIgnoreCase) == 0;
        }
        private static bool IsFileInstallation()
        {
            var commandLineArray = Environment.GetCommandLineArgs();
            // Every argument is upper-cased and compared, so "/file" anywhere after the executable
            // counts.
            return commandLineArray.Length > ConsoleModeCommandLineArgsIndex && commandLineArray.Select(f => f.ToUpper()).Contains(FromFileInstallationCommandLineKey.ToUpper());
        }

        private static bool IsPluginInstallation()
        {
            var commandLineArray = Environment.GetCommandLineArgs();
            // This check does not need /C. GetPluginUpdatesPath adds that requirement.
            return commandLineArray.Length > PluginInstallationCommandLineArgsIndex
                   && string.Compare(commandLineArray[PluginInstallationCommandLineArgsIndex], PluginInstallationCommandLineKey, StringComparison.OrdinalIgnoreCase) == 0;
        }

        private static string GetPluginUpdatesPath()
        {
            if (!(IsConsoleMode() && IsPluginInstallation()))
            {
                return null;
            }
            var commandLineArray = Environment.GetCommandLineArgs();
            // If there is no fourth argument, this indexer throws; inside RunInConsoleMode that
            // ends in UnknownError.
            return commandLineArray[3];
        }

        private static string[] GetReportTemplates()
        {
            var reportTemplates = new List<string>();
            if (!IsConsoleMode())
            {
                return reportTemplates.ToArray();
            }
            var commandLineArray = Environment.GetCommandLineArgs();
            // Takes every argument after /C. For "app /C t1 t2" this gives ["t1","t2"]. With /P
            // present, the list also holds "/P" and the path, but RunInConsoleMode then prefers
            // UpdatePlugins.
            for (var i = 2; i < commandLineArray.Length; i++)
            {
                reportTemplates.Add(commandLineArray[i]);
            }
            return reportTemplates.ToArray();
        }

        private static string GetTransferOfUpdatesFilePath()
        {
            if (!IsFileInstallation())
            {
                return null;
            }
            var commandLineArray = Environment.GetCommandLineArgs();
            if (commandLineArray.Length > 1)
            {
                // For "app /FILE path" the index is 1, so the method returns "path". The argument
                // after /FILE must exist, or the indexer throws.
                var indexFileInstallationArgs = Array.IndexOf(commandLineArray.Select(f => f.ToUpper()).ToArray(), FromFileInstallationCommandLineKey.ToUpper());
                if (indexFileInstallationArgs > 0)
                {
                    return commandLineArray[indexFileInstallationArgs + 1];
                }
            }
            // Reached only when /FILE matched the executable name at index 0. MainForm then gets
            // an empty path rather than null.
            return string.Empty;
        }

        private static void RunInConsoleMode()
        {
            try
            {
                if (!IsConsoleMode())
                {
                    Environment.Exit((int)ResultCode.RunConsoleModeError);
                }
                // These handlers turn update errors into log files, because console mode has no
                // window to show them.
                s_updateManager.LogicErrorOccured += UpdateManager_LogicErrorOccured;
                s_updateManager.UnhandledErrorOccured += UpdateManager_UnhandledErrorOccured;
                s_updateManager.RollbackUpdateErrorOccured += UpdateManager_RollbackUpdateErrorOccured;
                if (IsPluginInstallation())
                {
                    s_updateManager.PluginUpdatesPath = GetPluginUpdatesPath();
                }
                s_updateManager.ReportTemplates = GetReportTemplates();
                // Precedence runs as follows: a plugin path selects UpdatePlugins. Otherwise any
                // template arguments select UpdateTemplates. With neither, UpdateDatabaseOnly
                // runs.
                var resultCode = string.IsNullOrEmpty(s_updateManager.PluginUpdatesPath) ? (s_updateManager.ReportTemplates.Length > 0 ? s_updateManager.UpdateTemplates() : s_updateManager.UpdateDatabaseOnly()) : s_updateManager.UpdatePlugins();
                Environment.Exit((int)resultCode);
            }
            catch (Exception ex)
            {
                LogException(ex);
                // Writing to stderr as well as the log lets a calling process read the reason next
                // to exit code 1.
                WriteExceptionMessageToStdErr(ex);
                Environment.Exit((int)ResultCode.UnknownError);
            }
        }

        private static void WriteExceptionMessageToStdErr(Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
        }

        private static Form GetMainForm()
        {
            var mainFormHandle = Process.GetCurrentProcess().MainWindowHandle;
            // Returns null when no open form owns the process main window, for example before
            // MainForm is shown.
            return Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Handle == mainFormHandle);
        }

        /// <summary>
        /// Calls to this method are dropped from builds without the DEBUG symbol. On OK it breaks
        /// into an attached debugger, or else prompts to launch one.
        /// </summary>
        [Conditional("DEBUG")]
        private static void WaitInDebugMode()
        {
            if (MessageBox.Show("Подключить отладчик?", "DEBUG Mode", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) != DialogResult.OK)
            {
                return;
            }
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
            else
            {
                Debugger.Launch();
            }
        }

        private static void CheckAppDownloaderProcessRun()
        {
            var processes = Process.GetProcessesByName(AppDownloaderProcessName);
            if (processes.Length == 0)
            {
                return;
            }
            // Select is deferred, so each WaitForExit (up to 5000 ms) runs only when the loop
            // reaches that process.
            var isProcessExitedArray = processes.Select(process => process.WaitForExit(AppDownloaderWaitDelay));
            foreach (var isProcessExited in isProcessExitedArray)
            {
                // A process still running after the wait ends the search, and startup continues
                // anyway.
                if (!isProcessExited)
                {
                    return;
                }
                // After a process exits, a fresh lookup by name catches AppDownloader instances
                // started in the meantime.
                CheckAppDownloaderProcessRun();
            }
        }

        private static void WriteLogFile(string fileName, string message)
        {
            var patchManagerLogsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), PatchManagerLogsDirectoryName);
            // The mode subfolder is Console or WinUI. Below it goes a folder named yyyy.MM.dd, and
            // CreateDirectory also makes any missing parents.
            var logsPath = IsConsoleMode() ? Path.Combine(patchManagerLogsPath, ConsoleModeLogSubdirectoryName) : Path.Combine(patchManagerLogsPath, WinFormsModeLogSubdirectoryName);
            var date = DateTime.Now.ToString(@"yyyy.MM.dd");
            logsPath = Path.Combine(logsPath, date);
            if (!Directory.Exists(logsPath))
            {
                Directory.CreateDirectory(logsPath);
            }
            var logFilePath = Path.Combine(logsPath, fileName);
            // An existing file with the same name is overwritten.
            File.WriteAllText(logFilePath, message);
        }

        /// <summary>
        /// Used in both modes; the subfolder follows IsConsoleMode.
        /// </summary>
        public static void LogWarning(string warningMessage)
        {
            // Every failure is swallowed, so logging a warning can never break the caller.
            try
            {
                if (string.IsNullOrEmpty(warningMessage))
                {
                    return;
                }
                var now = DateTime.Now;
                // Time parts are not zero-padded, so 9:05:07.042 gives "Warning_9_5_7_42.log". Two
                // warnings in the same millisecond share one file.
                var fileName = WarningLogFilePrefix + "_" + now.Hour + "_" + now.Minute + "_" + now.Second + "_" + now.Millisecond + ".log";
                var messageBuilder = new StringBuilder();
                messageBuilder.AppendLine(@"************** Warning Text ****************");
                messageBuilder.AppendLine(warningMessage);
                WriteLogFile(fileName, messageBuilder.ToString());
            }
            catch
            {
            }
        }

        public static void LogException(Exception exception)
        {
            try
            {
                if (exception == null)
                {
                    return;
                }
                var now = DateTime.Now;
                // The file is named after the outermost exception type, as in
                // "LogicException_14_3_9_120.log".
                var fileName = exception.GetType().Name + "_" + now.Hour + "_" + now.Minute + "_" + now.Second + "_" + now.Millisecond + ".log";
                var messageBuilder = new StringBuilder();
                messageBuilder.AppendLine(@"************** Exception Text ****************");
                var innerException = exception;
                // Walks the chain from the outer exception to the innermost one. A separator goes
                // before each inner exception and none after the last.
                do
                {
                    messageBuilder.AppendLine(innerException.GetType().Name);
                    if (!string.IsNullOrEmpty(innerException.Source))
                    {
                        messageBuilder.AppendLine(innerException.Source);
                        messageBuilder.AppendLine();
                    }
                    if (!string.IsNullOrEmpty(innerException.Message))
                    {
                        messageBuilder.AppendLine(innerException.Message);
                        messageBuilder.AppendLine();
                    }
                    // LogicException adds update-specific fields: the result code, the stage
                    // reached and its own error text.
                    var logicException = innerException as LogicException;
                    if (logicException != null)
                    {
                        messageBuilder.AppendLine(string.Format("ResultCode : {0}", logicException.ResultCode));
                        messageBuilder.AppendLine();
                        messageBuilder.AppendLine(string.Format("UpdateState : {0}", logicException.UpdateState));
                        messageBuilder.AppendLine();
                        messageBuilder.AppendLine(string.Format("ErrorMessage : {0}", logicException.ErrorMessage));
                        messageBuilder.AppendLine();
                    }
                    if (!string.IsNullOrEmpty(innerException.StackTrace))
                    {
                        messageBuilder.AppendLine(innerException.StackTrace);
                        messageBuilder.AppendLine();
                    }
                    if (innerException.InnerException != null)
                    {
                        messageBuilder.AppendLine(@"************* Inner Exception ****************");
                    }
                    innerException = innerException.InnerException;
                } while (innerException != null);
                WriteLogFile(fileName, messageBuilder.ToString());
            }
            catch
            {

            }
        }

        /// <summary>
        /// WinForms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Must be registered before any code touches SharpCompress types, since the assembly
            // is resolved from resources rather than disk.
            AppDomain.CurrentDomain.AssemblyResolve += SharpCompressAssemblyResolve;
            // Blocks startup in both modes until AppDownloader processes are gone or one outlasts
            // its wait.
            CheckAppDownloaderProcessRun();
            if (IsConsoleMode())
            {
                // RunInConsoleMode ends the process with Environment.Exit, so the return is only a
                // fallback.
                RunInConsoleMode();
                return;
            }
            // Hooked only in WinForms mode, because console mode catches exceptions itself in
            // RunInConsoleMode.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                var updateMode = IsFileInstallation() ? UpdateMode.File : UpdateMode.All;
                if (updateMode == UpdateMode.File)
                {
                    s_updateManager.TransferOfUpdatesFilePath = GetTransferOfUpdatesFilePath();
                }
                Application.Run(new MainForm(updateMode));
            }
            catch (Exception ex)
            {
                // Exceptions that escape Application.Run are shown to the user, with the main form
                // as owner when it still exists.
                InfoBox.ShowError(GetMainForm(), ex);
            }
        }

        static void UpdateManager_UnhandledErrorOccured(object sender, ParameterEventArgs<Exception> e)
        {
            // Console mode is the only subscriber; each event writes one exception log file.
            LogException(e.Parameter);
        }

        static void UpdateManager_LogicErrorOccured(object sender, ParameterEventArgs<LogicException> e)
        {
            LogException(e.Parameter);
        }

        static void UpdateManager_RollbackUpdateErrorOccured(object sender, ParameterEventArgs<LogicException> e)
        {
            LogException(e.Parameter);
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var mainForm = GetMainForm();
            var exception = e.ExceptionObject as Exception;
            InfoBox.ShowError(mainForm, exception);
            // After the error box closes, the process exits with UnknownError (1).
            Environment.Exit((int)ResultCode.UnknownError);
        }

        static Assembly SharpCompressAssemblyResolve(object sender, ResolveEventArgs args)
        {
            var domain = (AppDomain)sender;
            // args.Name is the full display name, so a prefix match covers any SharpCompress
            // version. Other names return null and resolve as usual.
            if (!args.Name.StartsWith("SharpCompress"))
            {
                return null;
            }
            // Loads the assembly from the byte array resource on first request, then returns the
            // cached instance.
            return s_sharpCompressAssembly ?? (s_sharpCompressAssembly = domain.Load(Resources.SharpCompress));
        }
    }
}
