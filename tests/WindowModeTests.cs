/*
 * Two end-to-end tests stage updates for a PatchManagerRun, run PatchManager.exe once, then check
 * the files, database rows and side effects it leaves. The first puts an application patch and one
 * SQL script per database into the run's update folders and passes no arguments. The second writes
 * a template package, a plugin patch and an XML transfer file describing them into a downloads
 * folder, then passes that file with /FILE.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using AppDownloader.Core.DataObjects;
using PatchManager.Core.DbUpdater.SerializationContainers;
using Xunit;

namespace Tests
{
    /// <summary>
    /// PatchManager.exe in window mode (the test run has an X display): everything, and the
    /// updates named in the downloader's transfer file.
    /// </summary>
    public class WindowModeTests
    {
        [Fact]
        public void UpdatesTheApplicationAndBothDatabasesThenStartsTheApplication()
        {
            var run = new PatchManagerRun();
            // The new version has no obsolete.txt, so the later check shows that patching removes
            // installed files the new version lacks.
            File.WriteAllText(Path.Combine(run.InstallDirectory, "obsolete.txt"), "old");
            var newVersion = Path.Combine(run.Root, "new-version");
            Directory.CreateDirectory(newVersion);
            File.Copy(TestHelper.OutputFile(Path.Combine("ArtZvitNext", "ArtZvit.exe")), Path.Combine(newVersion, "ArtZvit.exe"));
            Directory.CreateDirectory(Path.Combine(newVersion, "Plugins"));
            // The patch is built from the new version against the current install and written to
            // the AppUpdates folder.
            Packages.MakePatchPackage(newVersion, run.InstallDirectory, run.UpdatesFolder("AppUpdates"));
            File.WriteAllText(Path.Combine(run.UpdatesFolder("UserDbUpdates"), "1_user.sql"), "INSERT INTO [Organizations] ([Name]) VALUES ('window');");
            File.WriteAllText(Path.Combine(run.UpdatesFolder("MetaDbUpdates"), "1_meta.sql"), "INSERT INTO [Settings] ([Name]) VALUES ('window');");

            // An empty argument string gives window mode with no transfer file, so only the update
            // folders drive the run.
            Assert.Equal(0, run.Run(""));

            var exe = Path.Combine(run.InstallDirectory, "ArtZvit.exe");
            Assert.Equal("1.0.0.1", FileVersionInfo.GetVersionInfo(exe).FileVersion);
            Assert.False(File.Exists(Path.Combine(run.InstallDirectory, "obsolete.txt")));
            Assert.Equal(new[] { "window" }, PatchManagerRun.Rows(run.UserDatabase, "SELECT [Name] FROM [Organizations]"));
            Assert.Equal(new[] { "window" }, PatchManagerRun.Rows(run.MetaDatabase, "SELECT [Name] FROM [Settings]"));
            Assert.True(File.Exists(exe + ".so"));
            Assert.False(Directory.Exists(run.PackageDirectory));
            var log = Path.Combine(run.InstallDirectory, "ArtZvit.log");
            // The updated application may write its log only after PatchManager has exited, so the
            // test polls up to 100 times at 100 ms, about 10 seconds in all.
            for (var i = 0; i < 100 && !File.Exists(log); i++)
            {
                Thread.Sleep(100);
            }
            Assert.StartsWith("ArtZvit 1.0.0.1 started", File.ReadAllText(log));
        }

        [Fact]
        public void InstallsTheTemplatesAndPluginsOfTheTransferFile()
        {
            var run = new PatchManagerRun();
            var downloads = Path.Combine(run.Root, "downloads");
            Directory.CreateDirectory(downloads);
            Packages.Write(Path.Combine(downloads, "t1.rtp"), Packages.Template("t1", PackageType.UpdateTemplate, "1.0",
                Packages.Row("ReportTemplates", "t1", "Id", 1, "TemplateName", "t1", "Title", "First")));
            var newPlugins = Path.Combine(run.Root, "new-plugins");
            Directory.CreateDirectory(newPlugins);
            File.WriteAllText(Path.Combine(newPlugins, "plugin.dll"), "plugin");
            var pluginPackage = Path.Combine(downloads, "plugins");
            Packages.MakePatchPackage(newPlugins, run.PluginDirectory, pluginPackage);
            // The plugin patch is given by its path, while template and plugin entries are given
            // only by URL.
            var transfer = new TransactionOfUpdates { PluginUpdate = new PluginUpdate { PluginUpdatesPath = pluginPackage } };
            transfer.TemplateUpdateInfo.Add(new TemplateUpdateInfo { Url = "http://localhost/templates/t1.rtp" });
            transfer.PluginUpdate.PluginUpdateInfo.Add(new PluginUpdateInfo { Url = "http://localhost/plugins/plugin.dll" });
            using (var stream = File.Create(Path.Combine(downloads, "transfer.xml")))
            {
                new XmlSerializer(typeof(TransactionOfUpdates)).Serialize(stream, transfer);
            }

            // The transfer file is named without a directory, and the downloads folder is passed
            // alongside it.
            Assert.Equal(0, run.Run("/FILE transfer.xml", downloads));

            // Each row comes back with its columns joined by "|", so "t1|First" is the
            // TemplateName and Title of the single expected row.
            Assert.Equal(new[] { "t1|First" }, PatchManagerRun.Rows(run.MetaDatabase, "SELECT [TemplateName], [Title] FROM [ReportTemplates]"));
            Assert.Equal("plugin", File.ReadAllText(Path.Combine(run.PluginDirectory, "plugin.dll")));
        }
    }
}
