/*
 * Runs PatchManager.exe /C /P with a plugin patch package made from a new plugin folder and the
 * installed one. It then checks the plugin folder and whether the update package folder was
 * removed.
 */
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// PatchManager.exe /C /P folder: a plugin patch package applied onto the plugin folder.
    /// </summary>
    public class PluginUpdateTests
    {
        [Fact]
        public void AppliesThePluginPackageAndRemovesTheUpdatePackage()
        {
            var run = new PatchManagerRun();
            File.WriteAllText(Path.Combine(run.PluginDirectory, "plugin.cfg"), "old");
            var newPlugins = Path.Combine(run.Root, "new-plugins");
            Directory.CreateDirectory(Path.Combine(newPlugins, "Reports"));
            File.WriteAllText(Path.Combine(newPlugins, "plugin.cfg"), "new");
            File.WriteAllText(Path.Combine(newPlugins, "Reports", "report.dll"), "report");
            var pluginPackage = Path.Combine(run.PackageDirectory, "PluginPackage");
            // The package records plugin.cfg changing from old to new and Reports/report.dll being
            // added.
            Packages.MakePatchPackage(newPlugins, run.PluginDirectory, pluginPackage);

            Assert.Equal(0, run.Run("/C /P \"" + pluginPackage + "\""));

            Assert.Equal("new", File.ReadAllText(Path.Combine(run.PluginDirectory, "plugin.cfg")));
            Assert.Equal("report", File.ReadAllText(Path.Combine(run.PluginDirectory, "Reports", "report.dll")));
            // A successful run deletes the whole package folder that PatchManager.exe ran from.
            Assert.False(Directory.Exists(run.PackageDirectory));
        }

        [Fact]
        public void MissingPluginPackageFolderIsLoggedAndExitsWithUnknownError()
        {
            var run = new PatchManagerRun();

            // A plugin folder that does not exist gives exit code 1, and the package folder is
            // kept.
            Assert.Equal(1, run.Run("/C /P \"" + Path.Combine(run.Root, "missing") + "\""));

            Assert.NotEmpty(run.LogFiles());
            Assert.True(Directory.Exists(run.PackageDirectory));
        }
    }
}
