namespace PatchManager.Core
{
    #region Using

    // Custom
    using PatchManager.Core.TemplateUpdater;
    using PatchManager.Domain;
    using PatchManager.Properties;
    using System;
    using System.IO;
    using System.Windows.Forms;
    using QuabeNix.Ngen;
    using System.Windows;
    using System.Linq;
    using AppDownloader.Core;
    using AppDownloader.Core.DataObjects;
    using PatchManager.Core.AppUpdater;
    using PatchManager.Core.DbUpdater;
    using PatchManager.Core.PluginUpdater;
    using PatchUtils;
    using Configuration = PatchManager.Configuration;
    using Configurations = PatchManager.Configuration.ConfigurationSections;
    using System.Diagnostics;

    #endregion

    /// <summary>
    /// Класс, осуществляющий обновления
    /// </summary>
    internal class UpdateManager
    {
        /// <summary>
        /// Имя секции в конфигурационном файле, используемой для настройки обновления приложения
        /// </summary>
        private const string ApplicationUpdateConfigSectionName = "ApplicationUpdateSection";

        /// <summary>
        /// Имя секции в конфигурационном файле, используемой для настройки обновления БД пользователя
        /// </summary>
        private const string QuabeNixUserDatabaseUpdateSection = "QuabeNixUserDatabaseUpdateSection";

        /// <summary>
        /// Имя секции в конфигурационном файле, используемой для настройки обновления мета-БД
        /// </summary>
        private const string QuabeNixMetaDatabaseUpdateSection = "QuabeNixMetaDatabaseUpdateSection";

        /// <summary>
        /// Текущее количество обновлений
        /// </summary>
        private int _appliedUpdatesCount;

        /// <summary>
        /// Коллекция шаблонов отчетов
        /// </summary>
        public string[] ReportTemplates { get; set; }

        /// <summary>
        /// Осуществляет обновление приложения, базы данных и шаблонов отчетов
        /// в соответствии с установленными параметрами обновления
        /// </summary>
        /// <param name="mode">Режим обновления</param>
        /// <returns>Код результата обновления</returns>
        private ResultCode UpdateInternal(UpdateMode mode)
        {
            // Starts as Success and is overwritten only by a failure: a LogicException code, a
            // rollback LogicException code, or UnknownError for anything else.
            var resultCode = ResultCode.Success;

            // Получаем необходимые конфигурации
            Configurations.ApplicationUpdateSection applicationUpdateSection = Configuration.UpdateSectionFactory.GetUpdateSection<Configurations.ApplicationUpdateSection>(
                UpdateManager.ApplicationUpdateConfigSectionName);
            // Both database sections are read in every mode, even Plugins, because the macro
            // replacer below needs both file paths before any updater exists.
            Configurations.DatabaseUpdateSection metaDbUpdateSection = Configuration.UpdateSectionFactory.GetUpdateSection<Configurations.DatabaseUpdateSection>(
                UpdateManager.QuabeNixMetaDatabaseUpdateSection);
            Configurations.DatabaseUpdateSection userDbUpdateSection = Configuration.UpdateSectionFactory.GetUpdateSection<Configurations.DatabaseUpdateSection>(
                UpdateManager.QuabeNixUserDatabaseUpdateSection);

            // Получаем JetQueryMacroReplacer, необходимый для обновления БД шаблонов
            JetQueryMacroReplacer jetQueryMacroReplacer = UpdateManager.GetJetQueryMacroReplacer(metaDbUpdateSection, userDbUpdateSection);

            // The outer catch receives everything that is not a LogicException raised during apply
            // or commit, including construction and subscription failures; those end in
            // UnknownError with no rollback attempted.
            try
            {
                this.OnBeginInitializingUpdater();

                AppUpdater.AppUpdater appUpdater;
                // Only All and Plugins create an application updater; every later use of
                // appUpdater is guarded by the same two modes, because in the other modes it stays
                // null.
                switch (mode)
                {
                    case UpdateMode.Plugins:
                        // In Plugins mode PluginUpdatesPath must already be set; UpdateFromFile
                        // assigns it just before calling this method.
                        appUpdater = new PluginUpdater.PluginUpdater(applicationUpdateSection, PluginUpdatesPath); // создаем apluginUpdater
                        break;
                    case UpdateMode.All:
                        appUpdater = new AppUpdater.AppUpdater(applicationUpdateSection); // создаем appUpdater
                        break; // обновляем приложение
                    default:
                        appUpdater = null;
                        break;
                }
                
                DbUpdater.DbUpdater userDbUpdater = null;
                // The database updater is created for All and DatabasesOnly only; ReportTemplates
                // and Plugins leave it null.
                switch (mode)
                {
                    case UpdateMode.ReportTemplates: break;
                    case UpdateMode.Plugins: break;
                    default:
                        userDbUpdater = new DbUpdater.DbUpdater(userDbUpdateSection, jetQueryMacroReplacer); // создаем userDbUpdater
                        break; // обновляем БД
                }

                DbUpdater.DbUpdater reportTemplateUpdater = null;
                if (mode != UpdateMode.Plugins) //обновление шаблонов тоже нам не нужно
                {
                    // ReportTemplates mode works on the explicit ReportTemplates list; All and
                    // DatabasesOnly instead run an ordinary DbUpdater over the meta-database
                    // section.
                    reportTemplateUpdater = 
                            mode == UpdateMode.ReportTemplates ?
                            new ReportTemplateUpdater(metaDbUpdateSection, this.ReportTemplates) :  // создаем reportTemplateUpdater
                            new DbUpdater.DbUpdater(metaDbUpdateSection, jetQueryMacroReplacer); // создаем reportTemplateUpdater
           
                }
                
                // Подписываемся на события обновления приложения
                if (mode == UpdateMode.All || mode == UpdateMode.Plugins)
                {
                    appUpdater.BeginApplyPatch += Updater_BeginApplyPatch;
                    appUpdater.EndApplyPatch += Updater_EndApplyPatch;
                    appUpdater.LogicWarningOccured += Updater_LogicWarningOccured;
                }

                switch (mode)
                {
                    case UpdateMode.ReportTemplates: break;
                    case UpdateMode.Plugins: break;
                    default:
                        // Подписываемся на события обновления бд
                        userDbUpdater.BeginApplyPatch += Updater_BeginApplyPatch;
                        userDbUpdater.EndApplyPatch += Updater_EndApplyPatch;
                        userDbUpdater.LogicWarningOccured += Updater_LogicWarningOccured;
                        break;
                }

                // Подписываемся на события обновления шаблонов отчетов
                if (mode != UpdateMode.Plugins) //обновление шаблонов тоже нам не нужно
                {
                    reportTemplateUpdater.BeginApplyPatch += Updater_BeginApplyPatch;
                    reportTemplateUpdater.EndApplyPatch += Updater_EndApplyPatch;
                    reportTemplateUpdater.LogicWarningOccured += Updater_LogicWarningOccured;
                }

                // Subscriptions are finished before this event, so every patch event raised during
                // the update reaches this manager's handlers.
                this.OnEndInitializingUpdater();                               
                
                try
                {
                    this.OnUpdateStarted(); // извещаем о начале обновления

                    // Определяем количество обновлений
                    int count;
                    // The total is fixed before any patch runs, because each EndApplyPatch reports
                    // progress as applied out of total.
                    switch (mode)
                    {
                        case UpdateMode.Plugins:
                            count = appUpdater.GetTotalUpdatesCount();
                            break;
                        case UpdateMode.ReportTemplates:
                            // Here the count is the template list length rather than the updater's
                            // own count, so ReportTemplates must not be null in this mode.
                            count = ReportTemplates.Length;
                            break;
                        default:
                            // DatabasesOnly adds no application updates because appUpdater is null
                            // there; for example 3 app, 2 database and 4 template patches give 9.
                            count =
                                (mode == UpdateMode.DatabasesOnly ? 0 : appUpdater.GetTotalUpdatesCount()) +
                                userDbUpdater.GetTotalUpdatesCount() +
                                reportTemplateUpdater.GetTotalUpdatesCount();
                            break;
                    }
                    this.TotalUpdatesCount = count;
                    this._appliedUpdatesCount = 0;

                    // Запускаем процесс обновления
                    if (mode == UpdateMode.All || mode == UpdateMode.Plugins)
                    {
                        // Every component is applied before any is committed, so a LogicException
                        // in any apply step can still roll all of them back.
                        appUpdater.BeginUpdate();
                    }
                    switch (mode)
                    {
                        case UpdateMode.ReportTemplates: break;
                        case UpdateMode.Plugins: break;
                        default:
                            userDbUpdater.BeginUpdate();
                            break;
                    }
                    if(mode!=UpdateMode.Plugins)//обновление шаблонов тоже нам не нужно в данном случае
                    {
                        reportTemplateUpdater.BeginUpdate();
                    }

                    // Фиксируем процесс обновления
                    if (mode == UpdateMode.All || mode == UpdateMode.Plugins)
                    {
                        // Commits follow the same order as the apply steps: application, database,
                        // templates.
                        appUpdater.CommitUpdate();
                    }
                    switch (mode)
                    {
                        case UpdateMode.ReportTemplates: break;
                        case UpdateMode.Plugins: break;
                        default:
                            userDbUpdater.CommitUpdate();
                            break;
                    }
                    //обновление шаблонов тоже нам не нужно в данном случае
                    if(mode!=UpdateMode.Plugins)
                    {
                        reportTemplateUpdater.CommitUpdate();
                    }

                    this.OnUpdateCompleted(); // извещаем об окончании обновления
                    
                    //запускаем на компиляцю
                    try
                    {
                        // Native image compilation runs only after files have changed, and any
                        // failure there is swallowed so a completed update still returns Success.
                        if (mode == UpdateMode.All || mode==UpdateMode.Plugins)
                            this.RunNgen();
                    }
                    catch (Exception)
                    {
                    }
                }
                catch (LogicException ex)
                {
                    // Сообщаем о возникновении ошибки
                    this.OnLogicErrorOccured(ex);
                    // Error holds the original failure even when the rollback fails afterwards.
                    this.Error = ex;
                    this.OnErrorOccured();

                    // Откатываем обновления
                    bool error = false;
                    try
                    {
                        // Rollback is attempted on every component created for this mode,
                        // whichever one failed; the first LogicException from a rollback stops the
                        // remaining rollbacks.
                        if (mode == UpdateMode.All || mode == UpdateMode.Plugins)
                        {
                            appUpdater.RollbackUpdate();
                        }
                        if (userDbUpdater != null)
                        {
                            userDbUpdater.RollbackUpdate();
                        }
                        if (reportTemplateUpdater != null)
                        {
                            reportTemplateUpdater.RollbackUpdate();
                        }

                        this.OnRollbackUpdateCompleted(); // извещаем об окончании обновления
                    }
                    catch (LogicException otherEx)
                    {
                        // When the rollback fails, the result code comes from the rollback error
                        // instead of the original update error.
                        resultCode = otherEx.ResultCode;
                        this.OnRollbackUpdateErrorOccured(otherEx);
                        error = true;
                    }

                    if (!error)
                    {
                        resultCode = ex.ResultCode;
                    }
                }

                // The update cache is cleared after both success and a handled LogicException, and
                // a failure during clearing does not change the result.
                try
                {
                    // Очищаем кеш обновлений
                    if (mode == UpdateMode.All || mode == UpdateMode.Plugins)
                    {
                        appUpdater.ClearUpdateCache();
                    }
                }
                catch(Exception)
                {
                }
            }
            catch (Exception ex)
            {
                // Сообщаем о возникновении ошибки
                this.OnUnhandledErrorOccured(ex);
                this.Error = ex;
                this.OnErrorOccured();

                resultCode = ResultCode.UnknownError;
            }

            return resultCode;
        }

        // Формирует объект JetQueryMacroReplacer
        private static JetQueryMacroReplacer GetJetQueryMacroReplacer(Configurations.DatabaseUpdateSection metaDbUpdateSection,
                                                                         Configurations.DatabaseUpdateSection userDbUpdateSection)
        {
            // The database paths in the configuration are relative to the application data folder.
            string applicationDataPath = EnvironmentExt.GetApplicationDataPath();

            string metaDbPath = Path.Combine(applicationDataPath, metaDbUpdateSection.DatabaseFilePath);
            string userDbPath = Path.Combine(applicationDataPath, userDbUpdateSection.DatabaseFilePath);

            return new JetQueryMacroReplacer(metaDbPath, userDbPath);
        }
        
        /// <summary>
        /// Запускает дополнительный процесс (обновленное ПО)
        /// </summary>        
        public void RunApplication()
        {
            try
            {
                // With no start application configured, nothing is launched and no error is
                // raised.
                if (string.IsNullOrEmpty(StartApplicationName))
                {
                    return;
                }

                string startApplicationPath = Path.Combine(InstallDirectory, StartApplicationName);
                if (!File.Exists(startApplicationPath))
                {
                    return;
                }
                // Every exception from launching is swallowed, so callers cannot tell whether the
                // process started.
                StartProcess(startApplicationPath);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Запускает ngen
        /// </summary>        
        public void RunNgen()
        {
            try
            {
                if (string.IsNullOrEmpty(StartApplicationName))
                {
                    return;
                }

                string startApplicationPath = Path.Combine(InstallDirectory, StartApplicationName);
                if (!File.Exists(startApplicationPath))
                {
                    return;
                }

                // Compiles the main executable found at the start application path, which is the
                // same file RunApplication launches.
                NgenQuabeNix ngenQuabeNix = new NgenQuabeNix(startApplicationPath, false, true);
                ngenQuabeNix.Install();

            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Запускает дополнительный процесс
        /// </summary>
        /// <param name="startApplicationPath">Полный путь к запускаемому процессу</param>
        private static void StartProcess(string startApplicationPath)
        {
            // When the path has no directory part, the working directory is an empty string. The
            // output is not redirected: nothing would read it once this process has exited.
            var startInfo = new ProcessStartInfo(startApplicationPath)
            {
                WorkingDirectory = Path.GetDirectoryName(startApplicationPath) ?? string.Empty,
                UseShellExecute = false,
                RedirectStandardOutput = false,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            Process.Start(startInfo)?.Dispose();
        }

        /// <summary>
        /// Осуществляет обновление приложения, базы данных и шаблонов отчетов
        /// в соответствии с установленными параметрами обновления.
        /// </summary>
        /// <returns>Код результата обновления</returns>
        public ResultCode UpdateAll()
        {
            return this.UpdateInternal(UpdateMode.All);
        }

        /// <summary>
        /// Осуществляет обновления только базы данных.
        /// </summary>
        /// <returns>Код результата обновления</returns>
        public ResultCode UpdateDatabaseOnly()
        {
            return this.UpdateInternal(UpdateMode.DatabasesOnly);
        }

        /// <summary>
        /// Осуществляет обновления шаблонов отчетов.
        /// </summary>
        /// <returns>Код результата обновления</returns>
        public ResultCode UpdateTemplates()
        {
            return this.UpdateInternal(UpdateMode.ReportTemplates);
        }

        /// <summary>
        /// Осуществляет обновления плагинов.
        /// </summary>
        /// <returns>Код результата обновления</returns>
        public ResultCode UpdatePlugins()
        {
            return this.UpdateInternal(UpdateMode.Plugins);
        }

        /// <summary>
        /// Обновляет только заданные файлы.
        /// </summary>
        /// <param name="window">Окно, для которого задается модальность</param>
        /// <returns>код результата обновления.</returns>
        public ResultCode UpdateFromFile(IWin32Window window)
        {
            // The transfer file can lead to two separate runs, first templates and then plugins,
            // each with its own rollback.
            var transactionOfUpdates = UpdateFileHelper.ReadDataTransferFile(window, this.TransferOfUpdatesFilePath);

            var code = ResultCode.Success;

            if (transactionOfUpdates.TemplateUpdateInfo.Any())
            {
                // Only the file name part of each template URL is kept as the template identifier.
                ReportTemplates = transactionOfUpdates.TemplateUpdateInfo.Select(t =>Path.GetFileName( t.Url)).ToArray();
                code = UpdateInternal(UpdateMode.ReportTemplates);
            }

            // Plugins are updated only when the template run succeeded or there were no templates
            // to update.
            if (code == ResultCode.Success )
            {
                if(transactionOfUpdates.PluginUpdate != null && transactionOfUpdates.PluginUpdate.PluginUpdateInfo.Any())
                {
                    if (Directory.Exists(transactionOfUpdates.PluginUpdate.PluginUpdatesPath))
                    {                        
                        PluginUpdatesPath = transactionOfUpdates.PluginUpdate.PluginUpdatesPath;
                        code = UpdateInternal(UpdateMode.Plugins); //метод для обновления плагина
                    }
                    else
                    {
                        // A missing plugin folder is reported as FileNotFoundError without running
                        // any update.
                        code = ResultCode.FileNotFoundError;
                    }
                }
            }
            return code;
        }

        #region Свойства

        /// <summary>
        /// Общее количество обновлений
        /// </summary>
        public int TotalUpdatesCount { get; private set; }

        /// <summary>
        /// Задает команду запуска
        /// </summary>
        protected string StartApplicationName => Configuration.CommonApplicationConfiguration.CommonSettings.StartApplicationName;

        /// <summary>
        /// Команда запуска для Ngen
        /// </summary>
        protected string NgenApplicationName => Configuration.CommonApplicationConfiguration.CommonSettings.NgenApplicationName;
        
        /// <summary>
        /// Псевдоним директории для установки обновлений
        /// </summary>
        protected string InstallDirectory => Configuration.CommonApplicationConfiguration.InstallDirectory;

        #endregion

        #region События

        /// <summary>
        /// Происходит перед инициализациями компонента обновления
        /// </summary>
        public event EventHandler BeginInitializingUpdater;

        /// <summary>
        /// Происходит после инициализациями компонента обновления
        /// </summary>
        public event EventHandler EndInitializingUpdater;

        /// <summary>
        /// Происходит перед выполнением обновления приложения
        /// </summary>
        public event EventHandler UpdateStarted;

        /// <summary>
        /// Происходит по завершении обновления приложение
        /// </summary>
        public event EventHandler UpdateCompleted;

        /// <summary>
        /// Происходит по завершении отката обновления приложения
        /// </summary>
        public event EventHandler RollbackUpdateCompleted;

        /// <summary>
        /// Происходит в случае возникновения ошибки во время отката обновления
        /// </summary>
        public event EventHandler<ParameterEventArgs<LogicException>> RollbackUpdateErrorOccured;

        /// <summary>
        /// Происходит в случае возникновения (внутренней) ошибки во время обновления
        /// </summary>
        public event EventHandler<ParameterEventArgs<LogicException>> LogicErrorOccured;

        /// <summary>
        /// Происходит в случае возникновения предупреждения
        /// </summary>
        public event EventHandler<ParameterEventArgs<string>> LogicWarningOccured = delegate { };

        /// <summary>
        /// Происходит в случае возникновения не обрабатываемой ошибки
        /// </summary>
        public event EventHandler<ParameterEventArgs<Exception>> UnhandledErrorOccured;

        /// <summary>
        /// Хранит ошибку, возникшую во время обновления
        /// </summary>
        public Exception Error { get; set; }

        /// <summary>
        /// Происходит в случае возникновения ошибки во время обновления
        /// </summary>
        public event EventHandler ErrorOccuredRef;

        /// <summary>
        /// Происходит перед применением патча
        /// </summary>
        public event EventHandler<ParameterEventArgs<string>> BeginApplyPatch;

        /// <summary>
        /// Наименование патча, применяемого в текущий момент
        /// </summary>
        public string PatchName { get; set; }

        /// <summary>
        /// Folder holding the plugin update packages; it must be set before Plugins mode runs.
        /// </summary>
        public string PluginUpdatesPath { get; set; }

        /// <summary>
        /// Path of the transfer file read by UpdateFromFile.
        /// </summary>
        public string TransferOfUpdatesFilePath { get; set; }

        /// <summary>
        /// Происходит перед применением патча
        /// </summary>
        public event EventHandler BeginApplyPatchRef;

        /// <summary>
        /// Происходит после применения патча
        /// </summary>
        public event EventHandler<UpdateAppliedEventArgs> EndApplyPatch;

        /// <summary>
        /// Происходит после применения патча
        /// </summary>
        public event EventHandler EndApplyPatchRef;

        #endregion                            

        #region Вызов событий

        private void OnBeginInitializingUpdater()
        {
            var handler = this.BeginInitializingUpdater;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void OnEndInitializingUpdater()
        {
            var handler = this.EndInitializingUpdater;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void OnUpdateStarted()
        {
            var handler = this.UpdateStarted;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void OnUpdateCompleted()
        {
            var handler = this.UpdateCompleted;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void OnRollbackUpdateCompleted()
        {
            var handler = this.RollbackUpdateCompleted;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void OnRollbackUpdateErrorOccured(LogicException exception)
        {
            var handler = this.RollbackUpdateErrorOccured;
            if (handler != null)
            {
                handler(this, new ParameterEventArgs<LogicException>(exception));
            }
        }

        private void OnLogicErrorOccured(LogicException exception)
        {
            var handler = this.LogicErrorOccured;
            if (handler != null)
            {
                handler(this, new ParameterEventArgs<LogicException>(exception));
            }
        }

        private void OnUnhandledErrorOccured(Exception exception)
        {
            var handler = this.UnhandledErrorOccured;
            if (handler != null)
            {
                handler(this, new ParameterEventArgs<Exception>(exception));
            }
        }

        private void OnErrorOccured()
        {
            var handler = this.ErrorOccuredRef;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void OnBeginApplyPatch(string patchName)
        {
            var handler = this.BeginApplyPatch;
            if (handler != null)
            {
                handler(this, new ParameterEventArgs<string>(patchName));
            }
        }

        private void OnBeginApplyPatchRef()
        {
            var handler = this.BeginApplyPatchRef;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void OnEndApplyPatch(UpdateAppliedEventArgs e)
        {
            var handler = this.EndApplyPatch;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void OnEndApplyPatchRef()
        {
            var handler = this.EndApplyPatchRef;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #endregion

        #region Низкоуровневые события

        /// <summary>
        /// Обрабатывает событие BeginApplyPatch компонентов UpdateManager
        /// </summary>
        private void Updater_BeginApplyPatch(object sender, ParameterEventArgs<string> e)
        {
            this.PatchName = e.Parameter;
            this.OnBeginApplyPatch(e.Parameter);
            this.OnBeginApplyPatchRef();
        }

        /// <summary>
        /// Обрабатывает событие EndApplyPatch компонентов UpdateManager
        /// </summary>
        private void Updater_EndApplyPatch(object sender, ParameterEventArgs<string> e)
        {
            // Counts patches across all components, so the number is compared against
            // TotalUpdatesCount for the whole run.
            this._appliedUpdatesCount++;
            this.OnEndApplyPatch(new UpdateAppliedEventArgs(TotalUpdatesCount, this._appliedUpdatesCount, e.Parameter));
            this.OnEndApplyPatchRef();
        }

        /// <summary>
        /// Обрабатывает событие LogicWarningOccured компонентов UpdateManager
        /// </summary>
        private void Updater_LogicWarningOccured(object sender, ParameterEventArgs<string> e)
        {
            // Raised without a null check; this works only because the event is initialised with
            // an empty delegate. The original sender is passed through rather than this manager.
            this.LogicWarningOccured(sender, e);
        }

        #endregion
    }
}
