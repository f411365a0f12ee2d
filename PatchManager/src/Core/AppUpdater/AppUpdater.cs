/*
 * Applies a patch package from the updates folder to the installed application, filling in the
 * steps that UpdaterBase calls. Before patching, the installed main executable's file version must
 * equal the update version. Begin clears read-only flags and hands both folders to
 * DirectoryPatcher, whose per-file callbacks raise the base events with shortened names. Commit
 * discards the patcher's backup files and resets access rights on the shared configuration folder.
 * Rollback calls the patcher's ResumePatchPackage on the install folder. ClearUpdateCache removes
 * the folder of the running assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using PatchManager.Configuration.ConfigurationSections;

namespace PatchManager.Core.AppUpdater
{
    class AppUpdater: UpdaterBase<ApplicationUpdateSection>
    {
        /// <summary>
        /// CheckVersion requires this file's version to equal the update version.
        /// </summary>
        private const string ArtZvitExecutableAssemblyName = "ArtZvit.exe";
        /// <summary>
        /// Well-known SID of the Everyone group; it is translated to the local account name before
        /// use.
        /// </summary>
        private const string EveryoneUserSid = "S-1-1-0";
        public AppUpdater(ApplicationUpdateSection section) : base(section)
        {
            // empty
        }
        #region Private Static Methods

        /// <summary>
        /// Clears the read-only flag on the directory itself and on its top-level files only; files
        /// in subdirectories keep their flags.
        /// </summary>
        protected void RemoveReadOnlyDirectoryAttribute(string directory)
        {
            RemoveReadOnlyFileAttribute(directory);
            foreach (string fileName in Directory.GetFiles(directory))
            {
                RemoveReadOnlyFileAttribute(fileName);
            }
        }

        private static void RemoveReadOnlyFileAttribute(string path)
        {
            // Clears the bit with a mask: ReadOnly|Archive becomes Archive. Paths without the flag
            // are not written.
            if ((File.GetAttributes(path) & FileAttributes.ReadOnly) != 0)
            {
                var attr = ~(FileAttributes.ReadOnly) & (File.GetAttributes(path));
                File.SetAttributes(path, attr);
            }
        }

        /// <summary>
        /// Deletes bottom-up. A file that fails to delete is skipped, so its folder still holds
        /// files and is kept. Directory.Delete is not recursive: when a kept subfolder remains it
        /// throws, and that exception reaches the caller.
        /// </summary>
        private static void DeleteDirectoryWithFilesAndSubDirectories(string path)
        {
            if (!Directory.Exists(path))
            {
                return;
            }

            foreach (string file in Directory.GetFiles(path))
            {
                RemoveReadOnlyFileAttribute(file);
                try
                {
                    File.Delete(file);
                }
                catch
                {
                    // пропісую цей Catch і просто переходжу до наступного елементу в колекції файлів
                    // До Delete можна дійти, коли обновляюся з CD
                }
            }

            foreach (string directory in Directory.GetDirectories(path))
            {
                RemoveReadOnlyFileAttribute(directory);
                DeleteDirectoryWithFilesAndSubDirectories(directory);
            }

            if (Directory.GetFiles(path).Length == 0)
            {
                Directory.Delete(path);
            }
        }

        /// <summary>
        /// Acts only on NT 5 or later. It resets the Everyone rules to full control inherited by
        /// subfolders, then adds the same right inherited by files. Every failure, including the
        /// missing-directory LogicException thrown inside, is rewrapped as
        /// SetFileOrDirectoryFullAccessError with the original as the inner exception.
        /// </summary>
        private static void SetFullAccessToDirectory(string directoryName)
        {
            try
            {
                if (!IsNtSystem())
                {
                    return;
                }

                if (string.IsNullOrEmpty(directoryName) || !Directory.Exists(directoryName))
                {
                    throw new LogicException(ResultCode.ConfigDirectoryNotFoundError,
                                             string.Format("Не знайдено директорію конфігурації \"{0}\".",
                                                           directoryName));
                }
                var everyoneSid = new SecurityIdentifier(EveryoneUserSid);
                IdentityReference identityReference = everyoneSid.Translate(typeof(NTAccount));

                DirectorySecurity directorySecurity = Directory.GetAccessControl(directoryName);
                
                // ResetAccessRule first removes any existing rules for this identity, then adds
                // this one.
                directorySecurity.ResetAccessRule(new FileSystemAccessRule(identityReference,
                                                                       FileSystemRights.FullControl,
                                                                       InheritanceFlags.ContainerInherit,
                                                                       PropagationFlags.None,
                                                                       AccessControlType.Allow));
                
                directorySecurity.AddAccessRule(new FileSystemAccessRule(identityReference,
                                                                       FileSystemRights.FullControl,
                                                                       InheritanceFlags.ObjectInherit,
                                                                       PropagationFlags.None,
                                                                       AccessControlType.Allow));
                // The first argument blocks inheritance from the parent; the second discards the
                // inherited rules instead of copying them, so only explicit rules remain.
                directorySecurity.SetAccessRuleProtection(true, false);

                Directory.SetAccessControl(directoryName, directorySecurity);
            }
            catch (Exception exc)
            {
                throw new LogicException(ResultCode.SetFileOrDirectoryFullAccessError,
                                         string.Format("Помилка під час встановлення повного доступу до \"{0}\".",
                                                       directoryName),
                                         exc);
            }
        }

        #endregion
        
        #region Protected Methods

        /// <summary>
        /// Passed to DirectoryPatcher as the per-file callback; the full path is shortened by
        /// GetUpdateShortFileName before BeginApplyPatch is raised.
        /// </summary>
        protected void CallBeginApplyPatch(string fileName)
        {
            FireBeginApplyPatch(this, new ParameterEventArgs<string>(GetUpdateShortFileName(fileName)));
        }

        protected void CallEndApplyPatch(string fileName)
        {
            FireEndApplyPatch(this, new ParameterEventArgs<string>(GetUpdateShortFileName(fileName)));
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Deletes the folder that holds the executing assembly, with everything inside it; any
        /// failure is ignored.
        /// </summary>
        public void ClearUpdateCache()
        {
            try
            {
                DeleteDirectoryWithFilesAndSubDirectories(CurrentDirectory);
            }
            catch
            {
                // Мені не принципово, чи будуть видалені тимчасові файли, 
                // якщо не вдасться видалити кеш оновлення
            }
        }

        #endregion

        #region Overrides Methods

        /// <summary>
        /// Application patching runs only for the Application and Dual types; for any other type
        /// every base step returns early.
        /// </summary>
        protected override bool IsNeedUpdate()
        {
            return (UpdateType == UpdateType.Application || UpdateType == UpdateType.Dual);
        }

        /// <summary>
        /// No separate backup step here.
        /// </summary>
        protected override void CreateBackup()
        {
            // empty
        }

        /// <summary>
        /// Read-only flags are cleared on the top level of both folders before patching. Each
        /// patched file then raises BeginApplyPatch and EndApplyPatch through the two callbacks.
        /// </summary>
        protected override void BeginUpdateLogic()
        {
            RemoveReadOnlyDirectoryAttribute(InstallDirectory);
            RemoveReadOnlyDirectoryAttribute(UpdatesDirectoryPath);
            PatchUtils.DirectoryPatcher.Instance.ApplyPatchPackage(InstallDirectory, UpdatesDirectoryPath, 
                                                                   CallBeginApplyPatch, CallEndApplyPatch);
        }

        /// <summary>
        /// Removes the patcher's backup files from the install folder, then resets access rules on
        /// the configuration folder under application data.
        /// </summary>
        protected override void CommitUpdateLogic()
        {
            PatchUtils.DirectoryPatcher.Instance.ClearBackupFiles(InstallDirectory);
            SetFullAccessToDirectory(RootConfigDirectory);
        }

        protected override void RollbackUpdateLogic()
        {
            PatchUtils.DirectoryPatcher.Instance.ResumePatchPackage(InstallDirectory);
        }

        /// <summary>
        /// The list is matched both against the extension with its dot, such as ".dll", and against
        /// the whole file name, so entries of either form count.
        /// </summary>
        protected override bool IsUpdateFile(string fileName)
        {
            var patchExtensionList = PatchUtils.DirectoryPatcher.Instance.PatchFileExtensionList;
            return patchExtensionList.Contains(Path.GetExtension(fileName)) || patchExtensionList.Contains(Path.GetFileName(fileName));
        }

        protected override void CheckVersion()
        {
            string installDirectory = GetInstallDirectoryFromRegistry();
            string fileName = Path.Combine(installDirectory, ArtZvitExecutableAssemblyName);
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            {
                throw new LogicException(ResultCode.FileNotFoundError, string.Format("Не знайдено файл \"{0}\".", fileName));
            }

            Version versionMkClient3;
            try
            {
                string fileVersion = FileVersionInfo.GetVersionInfo(fileName).FileVersion;
                versionMkClient3 = new Version(fileVersion);
            }
            catch (Exception exc)
            {
                throw new LogicException(ResultCode.GetFileVersionError, 
                                         string.Format("Не вдалося визначити версію файлу \"{0}\".", ArtZvitExecutableAssemblyName), 
                                         exc);
            }

            if (versionMkClient3.CompareTo(UpdateVersion) != 0)
            {
                throw new LogicException(ResultCode.ApplicationUpdateVersionNotValid,
                                         string.Format(
                                             "Оновлення версії \"{0}\" не може бути застосоване до поточної версії програми \"{1}\".",
                                             UpdateVersion, versionMkClient3));
            }
        }

        #endregion
    }
}
