/*
 * Applies a plugin patch package by reusing the application updater's flow, with a plugin-specific
 * directory pair and no version check. BeginUpdateLogic clears read-only flags on the plugin
 * target and the update source, then hands both to DirectoryPatcher with the base begin and end
 * callbacks.
 */
using System.IO;
using System.Linq;
using PatchManager.Configuration.ConfigurationSections;
using PatchManager.Core.AppUpdater;
using PatchUtils;

namespace PatchManager.Core.PluginUpdater
{
    internal class PluginUpdater : AppUpdater.AppUpdater
    {
        private readonly string _installPluginDirectory;

        public PluginUpdater(ApplicationUpdateSection configSection, string pluginsUpdateDir) : base(configSection)
        {
            // Assigned after the base constructor runs, so it replaces any updates path the base
            // constructor set.
            _updatesDirectoryPath = pluginsUpdateDir;
            _installPluginDirectory = Path.Combine(InstallDirectory, PluginInstallDirectory);
            IsAzTemplatesInstallation = true;
        }

        protected override void BeginUpdateLogic()
        {
            RemoveReadOnlyDirectoryAttribute(_installPluginDirectory);
            RemoveReadOnlyDirectoryAttribute(_updatesDirectoryPath);
            DirectoryPatcher.Instance.ApplyPatchPackage(_installPluginDirectory, _updatesDirectoryPath, CallBeginApplyPatch, CallEndApplyPatch);
        }

        public override int GetTotalUpdatesCount()
        {
            // Counts every file at any depth, never directories; two top-level files plus a
            // subfolder holding three files gives 5.
            return Directory.GetDirectories(UpdatesDirectoryPath).Sum(directory => GetUpdatesCount(directory)) + Directory.GetFiles(UpdatesDirectoryPath).Count();
        }

        private static int GetUpdatesCount(string directoryPath)
        {
            return Directory.GetDirectories(directoryPath).Sum(directory => GetUpdatesCount(directory)) + Directory.GetFiles(directoryPath).Count();
        }

        protected override void CheckVersion()
        {
            //Нет необходимости проверять версию обновления для плагинов.
        }
    }
}
