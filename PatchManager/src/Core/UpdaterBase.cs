/*
 * Drives one update run through three public calls. BeginUpdate checks rights and version, makes
 * the backup, runs configured before-actions and starts the subclass's update logic; CommitUpdate
 * or RollbackUpdate then finishes or undoes it. _updateState records the last step that succeeded,
 * is attached to every LogicException thrown from these calls, and decides what RollbackUpdate
 * undoes. Before, after and rollback actions come from the config section and run as hidden
 * external processes, with paths expanded through CommonApplicationConfiguration. Update type,
 * update version and the updates folder are each computed once and cached.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using PatchManager.Configuration;
using PatchManager.Configuration.ConfigurationSections.UpdateActionsSection;
using PatchManager.Configuration.ConfigurationSections;

namespace PatchManager.Core
{
    public abstract class UpdaterBase<T> where T : BaseUpdateSection
    {
        private const string RootConfigDirectoryName = "MelvoLia";

        private const int Windows2000MajorVersion = 5;

        #region Private Members

        /// <summary>
        /// Last step that BeginUpdate or CommitUpdate completed. RollbackUpdate reads it to choose
        /// which steps to undo.
        /// </summary>
        private UpdateState _updateState;
        /// <summary>
        /// Protected so a subclass can preset it; any non-empty value skips the checks in
        /// UpdatesDirectoryPath.
        /// </summary>
        protected string _updatesDirectoryPath;
        /// <summary>
        /// Null means the setting has not been read yet; UpdateType fills it on first access.
        /// </summary>
        private UpdateType? _updateType;
        private Version _updateVersion;

        #endregion

        #region Abstract Methods

        /// <summary>
        /// Hooks for subclasses, which BeginUpdate, CommitUpdate and RollbackUpdate call in a fixed
        /// order.
        /// </summary>
        protected abstract bool IsNeedUpdate();
        protected abstract void CreateBackup();
        protected abstract void BeginUpdateLogic();
        protected abstract void CommitUpdateLogic();
        protected abstract void RollbackUpdateLogic();
        protected abstract bool IsUpdateFile(string fileName);
        protected abstract void CheckVersion();

        #endregion

        #region Protected Constructors

        protected UpdaterBase(T configSection)
        {
            ConfigSection = configSection;
            IsAzTemplatesInstallation = false;
        }

        #endregion
        /// <summary>
        /// When true, BeginUpdate skips the administrator check and the before-update actions, and
        /// CommitUpdate skips the after-update actions.
        /// </summary>
        public bool IsAzTemplatesInstallation { get; set; }
        #region Public Internal Methods

        /// <summary>
        /// Any exception while reading the identity is caught and counted as not an administrator,
        /// including the LogicException for a null identity. Callers therefore only ever see
        /// UserIsNotAdministrator from here.
        /// </summary>
        private void CheckUserAdministrator()
        {
            // Недоцільно перевіряти групу доступу користувача, під яким виконується програма, коли ОС просто NT, 
            // а не Windows XP, Windows 2000 тощо.
            if (!IsNtSystem())
            {
                return;
            }

            bool isAdmin;

            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                if (identity == null)
                {
                    throw new LogicException(ResultCode.UserIsNotAdministrator);
                }
                var principal = new WindowsPrincipal(identity);
                isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                isAdmin = false;
            }

            if (!isAdmin)
            {
                throw new LogicException(ResultCode.UserIsNotAdministrator);
            }
        }

        /// <summary>
        /// Метод повертає абсолютний шлях, визначений відносно поточної робочої директорії, що використовується програмою. 
        /// Ця директорія відповідає директорії якоїсь поштової скриньки зі сповіщеннями, в яку було скопійовано 
        /// файли допоміжної програми та файли, які повинні бути застосовані до програми
        /// </summary>
        /// <param name="toolPathInConfig">Абсолютний шлях програми, який визначений в конфігураційному файлі</param>
        /// <returns>Актуальний абсолютний шлях файлу</returns>
        protected virtual string GetActualPath(string toolPathInConfig)
        {
            return CommonApplicationConfiguration.GetActualPath(toolPathInConfig);
        }

        /// <summary>
        /// Метод перевіряє, чи операційна система Windows NT або чи Windows 2000 і вище
        /// </summary>
        /// <returns>
        /// Результат виконання операції
        /// </returns>
        protected static bool IsNtSystem()
        {
            Version osVersion = Environment.OSVersion.Version;
            // Windows NT of major version 5 and above passes; older systems and other platforms
            // skip the administrator and access-rights steps.
            return Environment.OSVersion.Platform == PlatformID.Win32NT && osVersion.Major >= Windows2000MajorVersion;
        }

        /// <summary>
        /// Returns -1 when the expanded tool path is empty or not an existing file; otherwise it
        /// returns the exit code, with 0 for success. The tool runs hidden from its own folder, and
        /// an empty string is used when the path has no directory part. Standard output is read to
        /// the end before WaitForExit, so the child cannot stall on a full output pipe.
        /// </summary>
        private int DoAction(UpdateActionSection updateAction, out string toolActualPath, out string paramsActualPath)
        {
            toolActualPath = GetActualPath(updateAction.Tool);
            paramsActualPath = GetActualPath(updateAction.Params);

            if (string.IsNullOrEmpty(toolActualPath) || !File.Exists(toolActualPath))
            {
                return -1;
            }

            var processStartInfo = new ProcessStartInfo(toolActualPath)
                                       {
                                           WorkingDirectory = Path.GetDirectoryName(toolActualPath) ?? string.Empty,
                                           Arguments = paramsActualPath,
                                           CreateNoWindow = true,
                                           UseShellExecute = false,
                                           RedirectStandardOutput = true,
                                       };

            using (Process process = Process.Start(processStartInfo))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                if (process.HasExited && (process.ExitCode != 0))
                {
                    return process.ExitCode;
                }
            }

            return 0;
        }

        /// <summary>
        /// Runs actions in configuration order and stops at the first failure; a null or empty
        /// collection does nothing. Any negative result, including a negative exit code, is
        /// reported as a missing file. Example: exit code 3 gives UpdateActionError naming "tool
        /// params" and 3.
        /// </summary>
        private void DoUpdateActions(UpdateActionCollectionSection actions)
        {
            if ((actions == null) || (actions.Count == 0))
            {
                return;
            }

            foreach (UpdateActionSection action in actions)
            {
                string toolActualPath, paramsActualPath;
                int doActionResult = DoAction(action, out toolActualPath, out paramsActualPath);
                if (doActionResult < 0)
                {
                    throw new LogicException(ResultCode.UpdateActionError, string.Format("Не знайдено файл \"{0}\".", 
                        toolActualPath));
                }
                if (doActionResult != 0)
                {
                    throw new LogicException(ResultCode.UpdateActionError, string.Format
                        (
                            "Помилка під час виконання допоміжної команди \"{0}\". Код результату виконання - \"{1}\".",
                            toolActualPath + " " + paramsActualPath, 
                            doActionResult
                        ));
                }
            }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Counts recursively: a folder with 2 matching files and a subfolder holding 1 more gives
        /// 3. Files that IsUpdateFile rejects are not counted.
        /// </summary>
        protected virtual int GetTotalUpdatesCountInternal(string updateDirectoryPath)
        {
            return Directory.GetDirectories(updateDirectoryPath).Sum(
                directory => GetTotalUpdatesCountInternal(directory)) + Directory.GetFiles(updateDirectoryPath).
                Count(IsUpdateFile);
        }

        protected string GetInstallDirectoryFromRegistry()
        {
            return CommonApplicationConfiguration.GetInstallDirectoryFromRegistry();
        }

        /// <summary>
        /// With no config section, no actions run; the same applies to the after and rollback
        /// variants below.
        /// </summary>
        protected void DoBeforeUpdateActions()
        {
            if (ConfigSection == null)
            {
                return;
            }
            DoUpdateActions(ConfigSection.BeforeUpdateActions);
        }

        protected void DoAfterUpdateActions()
        {
            if (ConfigSection == null)
            {
                return;
            }
            DoUpdateActions(ConfigSection.AfterUpdateActions);
        }

        protected void DoRollbackUpdateActions()
        {
            if (ConfigSection == null)
            {
                return;
            }
            DoUpdateActions(ConfigSection.RollbackUpdateActions);
        }

        protected string GetUpdateShortFileName(string fileName)
        {
            return Path.GetPathRoot(fileName) + ".." +
                   Path.DirectorySeparatorChar + ConfigSection.UpdatesDirectoryPath + Path.DirectorySeparatorChar + Path.GetFileName(fileName);
        }

        /// <summary>
        /// The event starts with an empty delegate, so raising it never meets null.
        /// </summary>
        protected void DoLogicWarningOccured(string warningMessage)
        {
            LogicWarningOccured(this, new ParameterEventArgs<string>(warningMessage));
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns 0 when IsNeedUpdate is false. A LogicException passes through unchanged; any
        /// other exception becomes UnknownError.
        /// </summary>
        public virtual int GetTotalUpdatesCount()
        {
            try
            {
                return IsNeedUpdate() ? GetTotalUpdatesCountInternal(UpdatesDirectoryPath) : 0;
            }
            catch (LogicException)
            {
                throw;
            }
            catch (Exception exc)
            {
                throw new LogicException(ResultCode.UnknownError, exc);
            }
        }

        /// <summary>
        /// Each step records its state only after it succeeds: admin check, version check, backup
        /// (no state), before-actions, then begin logic. The state is reset to None on every call,
        /// and on failure the last recorded state is put on the thrown LogicException.
        /// </summary>
        public void BeginUpdate()
        {
            try
            {
                _updateState = UpdateState.None;

                if (!IsNeedUpdate())
                {
                    return;
                }

                if (!IsAzTemplatesInstallation)
                {
                    CheckUserAdministrator();
                    _updateState = UpdateState.CheckedAdministrator;
                }

                CheckVersion();
                _updateState = UpdateState.CheckedVersion;

                CreateBackup();

                if (!IsAzTemplatesInstallation)
                {
                    DoBeforeUpdateActions();
                    _updateState = UpdateState.BeforeUpdateActionsDone;
                }

                BeginUpdateLogic();
                _updateState = UpdateState.UpdateLogicBeginned;
            }
            catch (LogicException logicExc)
            {
                logicExc.UpdateState = _updateState;
                throw;
            }
            catch (Exception exc)
            {
                throw new LogicException(ResultCode.ApplyUpdateError, exc, _updateState);
            }
        }

        /// <summary>
        /// Commit logic runs first, then the after-update actions unless IsAzTemplatesInstallation
        /// is set. _updateState carries on from BeginUpdate and is not reset here.
        /// </summary>
        public void CommitUpdate()
        {
            try
            {
                if (!IsNeedUpdate())
                {
                    return;
                }
                CommitUpdateLogic();
                _updateState = UpdateState.UpdateLogicCommited;

                if (IsAzTemplatesInstallation)
                    return;

                DoAfterUpdateActions();
                _updateState = UpdateState.AfterUpdateActionsDone;
            }
            catch (LogicException logicExc)
            {
                logicExc.UpdateState = _updateState;
                throw;
            }
            catch (Exception exc)
            {
                throw new LogicException(ResultCode.CommitUpdateError, exc, _updateState);
            }
        }

        /// <summary>
        /// Undoes in reverse order. RollbackUpdateLogic runs once the state has reached
        /// UpdateLogicBeginned, and the rollback actions run once it has reached
        /// UpdateLogicCommited. Both checks compare UpdateState by its numeric values.
        /// </summary>
        public void RollbackUpdate()
        {
            try
            {
                if (!IsNeedUpdate())
                {
                    return;
                }

                if (_updateState >= UpdateState.UpdateLogicBeginned)
                {
                    RollbackUpdateLogic();
                }
                if (_updateState >= UpdateState.UpdateLogicCommited)
                {
                    DoRollbackUpdateActions();
                }
            }
            catch (LogicException logicExc)
            {
                logicExc.UpdateState = _updateState;
                throw;
            }
            catch (Exception exc)
            {
                throw new LogicException(ResultCode.RollbackUpdateError, exc, _updateState);
            }
        }

        #endregion

        #region Protected Properties

        /// <summary>
        /// Relative to CurrentDirectory, the folder of this assembly, not the process working
        /// directory. Throws UpdatesDirectoryNotSpecified when the setting is empty and
        /// UpdatesDirectoryNotFound when the folder is absent. Only a path that was found is
        /// cached.
        /// </summary>
        protected string UpdatesDirectoryPath
        {
            get
            {
                if (string.IsNullOrEmpty(_updatesDirectoryPath))
                {
                    if (string.IsNullOrEmpty(ConfigSection.UpdatesDirectoryPath))
                    {
                        throw new LogicException(ResultCode.UpdatesDirectoryNotSpecified);
                    }
                    var updatesDirectoryPath = Path.Combine(CurrentDirectory, ConfigSection.UpdatesDirectoryPath);
                    if (!Directory.Exists(updatesDirectoryPath))
                    {
                        throw new LogicException(ResultCode.UpdatesDirectoryNotFound, string.Format(
                                                                                            "Не знайдено папку з файлами оновлень \"{0}\".",
                                                                                            updatesDirectoryPath));
                    }
                    _updatesDirectoryPath = updatesDirectoryPath;
                }
                return _updatesDirectoryPath;
            }
        }

        protected T ConfigSection { get; private set; }

        #endregion

        #region Public Properties

        /// <summary>
        /// Тип оновлення, отриманий з конфігураційного файлу
        /// </summary>
        public UpdateType UpdateType
        {
            // Any failure, such as an unknown name, a null setting or missing CommonSettings,
            // yields Dual, and the result is cached. Enum.Parse here is case-sensitive and also
            // accepts numeric text.
            get
            {
                if (_updateType == null)
                {
                    try
                    {
                        _updateType =
                            (UpdateType)
                            Enum.Parse(typeof(UpdateType),
                                       CommonApplicationConfiguration.CommonSettings.UpdateTypeString);
                    }
                    catch (Exception)
                    {
                        _updateType = Core.UpdateType.Dual;
                    }
                }
                return _updateType.Value;
            }
        }

        /// <summary>
        /// Версія оновлення, отримана з конфігураційного файлу
        /// </summary>
        public Version UpdateVersion
        {
            get
            {
                // An empty setting gives UpdateVersionIsEmpty. Text that Version cannot parse,
                // such as "1" or "a.b", gives UpdateVersionParseError. The value is cached after
                // the first successful parse.
                if (_updateVersion == null)
                {
                    if (string.IsNullOrEmpty(CommonApplicationConfiguration.CommonSettings.UpdateVersionString))
                    {
                        throw new LogicException(ResultCode.UpdateVersionIsEmpty);
                    }
                    try
                    {
                        _updateVersion = new Version(CommonApplicationConfiguration.CommonSettings.UpdateVersionString);
                    }
                    catch (Exception exc)
                    {
                        throw new LogicException(ResultCode.UpdateVersionParseError,
                                                 "Помилка при отриманні даних про версію оновлення.", exc);
                    }
                }
                return _updateVersion;
            }
        }

        /// <summary>
        /// Шлях до каталогу, де встановлено MasterKey
        /// </summary>
        protected string InstallDirectory
        {
            get
            {
                // Shared with every updater through the static cache in
                // CommonApplicationConfiguration.
                return CommonApplicationConfiguration.InstallDirectory;
            }
        }

        protected string PluginInstallDirectory
        {
            get
            {
                return CommonApplicationConfiguration.PluginInstallDirectory;
            }
        }

        protected string RootConfigDirectory
        {
            get
            {
                // The configuration folder whose access rules AppUpdater resets on commit.
                return Path.Combine(EnvironmentExt.GetApplicationDataPath(), RootConfigDirectoryName);
            }
        }

        // Поточна директорія
        protected string CurrentDirectory
        {
            get
            {
                // Folder of the assembly containing UpdaterBase, unlike {work.dir}, which expands
                // to the process working directory.
                return  Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
        }
        #endregion

        #region Public Events

        /// <summary>
        /// Initialized with empty delegates, so the Fire methods can invoke them when there are no
        /// subscribers.
        /// </summary>
        public event EventHandler<ParameterEventArgs<string>> BeginApplyPatch = delegate { };
        public event EventHandler<ParameterEventArgs<string>> EndApplyPatch = delegate { };

        protected void FireBeginApplyPatch(object sender, ParameterEventArgs<string> args)
        {
            BeginApplyPatch(sender, args);
        }

        protected void FireEndApplyPatch(object sender, ParameterEventArgs<string> args)
        {
            EndApplyPatch(sender, args);
        }

        public event EventHandler<ParameterEventArgs<string>> LogicWarningOccured = delegate { };

        #endregion
    }
}
