using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PatchManager.Configuration.ConfigurationSections;

namespace PatchManager.Core.DbUpdater
{
    /// <summary>
    /// Updates one database from the numbered files of its update folder and the .zip archives
    /// in it; a copy of the database file beside it is the backup for a rollback.
    /// </summary>
    internal class DbUpdater : UpdaterBase<DatabaseUpdateSection>
    {
        private const string BackupFileExtension = ".backup";
        private const string ArchiveSearchPattern = "*.zip";
        private const string ConnectionStringFormat = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0}";
        private const string RemoteDbTemplateFormat = "[;DATABASE={0}]";

        private readonly IJetQueryMacroReplacer _jetQueryMacroReplacer;

        public DbUpdater(DatabaseUpdateSection configSection, IJetQueryMacroReplacer jetQueryMacroReplacer) : base(configSection)
        {
            _jetQueryMacroReplacer = jetQueryMacroReplacer;
        }

        /// <summary>
        /// Jet's reference to another database file, so a script can name its tables as
        /// [;DATABASE=path].[Table].
        /// </summary>
        public static string GetRemoteDbTemplate(string databasePath)
        {
            return string.Format(RemoteDbTemplateFormat, databasePath);
        }

        #region Properties

        /// <summary>
        /// Путь к файлу базы данных
        /// </summary>
        protected string DatabasePath
        {
            get { return Path.Combine(EnvironmentExt.GetApplicationDataPath(), ConfigSection.DatabaseFilePath); }
        }

        private string BackupPath
        {
            get { return DatabasePath + BackupFileExtension; }
        }

        /// <summary>
        /// Строка подключения к базе данных
        /// </summary>
        protected string ConnectionString
        {
            get { return string.Format(ConnectionStringFormat, DatabasePath); }
        }

        #endregion

        #region Overrides Methods

        protected override bool IsNeedUpdate()
        {
            return (UpdateType == UpdateType.Database || UpdateType == UpdateType.Dual);
        }

        protected override bool IsUpdateFile(string fileName)
        {
            return ContainerVersionInfo.IsUpdateFile(fileName);
        }

        protected override void CheckVersion()
        {
            if (!File.Exists(DatabasePath))
            {
                throw new LogicException(ResultCode.DatabaseNotFound);
            }
        }

        protected override void CreateBackup()
        {
            try
            {
                File.Copy(DatabasePath, BackupPath, true);
            }
            catch (Exception exc)
            {
                throw new LogicException(ResultCode.DatabaseBackupError, string.Format(Messages.DatabaseBackupError, DatabasePath), exc);
            }
        }

        /// <summary>
        /// Applies the folder's updates, then those of each archive in name order. When one fails
        /// the backup is put back here, because RollbackUpdate skips a component whose begin step
        /// did not finish.
        /// </summary>
        protected override void BeginUpdateLogic()
        {
            var updateFactory = new UpdateFactory(DatabasePath, ConnectionString, _jetQueryMacroReplacer);
            var containers = new List<ContainerVersionInfo> { new DirectoryContainerVersionInfo { Path = UpdatesDirectoryPath } };
            containers.AddRange(Directory.GetFiles(UpdatesDirectoryPath, ArchiveSearchPattern)
                                         .OrderBy(archivePath => archivePath, StringComparer.OrdinalIgnoreCase)
                                         .Select(archivePath => new ArchiveContainerVersionInfo { Path = archivePath }));
            try
            {
                foreach (var container in containers)
                {
                    List<FileNameWarning> warnings;
                    var updates = container.GetUpdateInfos(out warnings);
                    warnings.ForEach(warning => DoLogicWarningOccured(warning.FileName + ": " + warning.Message));
                    foreach (var update in updates)
                    {
                        var updateName = GetUpdateShortFileName(update.UpdateFilePath);
                        FireBeginApplyPatch(this, new ParameterEventArgs<string>(updateName));
                        updateFactory.ApplyPatch(update);
                        FireEndApplyPatch(this, new ParameterEventArgs<string>(updateName));
                    }
                }
            }
            catch (Exception)
            {
                RestoreBackup();
                throw;
            }
        }

        protected override void CommitUpdateLogic()
        {
            File.Delete(BackupPath);
        }

        protected override void RollbackUpdateLogic()
        {
            RestoreBackup();
        }

        #endregion

        /// <summary>
        /// Copies the backup over the database file and deletes it.
        /// </summary>
        private void RestoreBackup()
        {
            try
            {
                File.Copy(BackupPath, DatabasePath, true);
                File.Delete(BackupPath);
            }
            catch (Exception exc)
            {
                throw new LogicException(ResultCode.DatabaseRestoreError, string.Format(Messages.DatabaseRestoreError, DatabasePath), exc);
            }
        }
    }
}
