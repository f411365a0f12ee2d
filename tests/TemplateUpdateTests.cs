/*
 * Tests report template packages written with BinaryFormatter. They are given either on
 * PatchManager's command line or as .rtp and .mtp files in the meta database's update folder.
 * After the runs each test reads the meta database to see which template rows, installed-template
 * records and dictionary rows remain.
 */
using System.IO;
using PatchManager.Core;
using PatchManager.Core.DbUpdater.SerializationContainers;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Report template packages: PatchManager.exe /C a.rtp b.rtp, and among the meta database's
    /// updates of /C.
    /// </summary>
    public class TemplateUpdateTests
    {
        /// <summary>
        /// Ordered by Id so that assertions can list forms as Id|TemplateName|FormName.
        /// </summary>
        private const string FormsQuery = "SELECT [Id], [TemplateName], [FormName] FROM [ReportTemplateForms] ORDER BY [Id]";

        /// <summary>
        /// Template t1 has one ReportTemplates row and forms F1 and F2 (Ids 1 and 2). The version
        /// parameter lets a test build the same package for another database version.
        /// </summary>
        private static SerializedReportTemplatePackage FirstTemplate(string version = "1.0")
        {
            return Packages.Template("t1", PackageType.UpdateTemplate, version,
                Packages.Row("ReportTemplates", "t1", "Id", 1, "TemplateName", "t1", "Title", "First"),
                Packages.Row("ReportTemplateForms", "t1", "Id", 1, "TemplateName", "t1", "FormName", "F1", "Content", new byte[] { 1, 2 }),
                Packages.Row("ReportTemplateForms", "t1", "Id", 2, "TemplateName", "t1", "FormName", "F2", "Content", new byte[] { 3 }));
        }

        private static SerializedReportTemplatePackage SecondTemplate()
        {
            return Packages.Template("t2", PackageType.UpdateTemplate, "1.0",
                Packages.Row("ReportTemplates", "t2", "Id", 2, "TemplateName", "t2", "Title", "Second"),
                Packages.Row("ReportTemplateForms", "t2", "Id", 3, "TemplateName", "t2", "FormName", "G1", "Content", new byte[] { 4 }));
        }

        [Fact]
        public void InstallsTemplatesAndLaterVersionsLeaveExactlyTheirRows()
        {
            var run = new PatchManagerRun();
            Packages.Write(Path.Combine(run.Root, "t1.rtp"), FirstTemplate());
            Packages.Write(Path.Combine(run.Root, "t2.rtp"), SecondTemplate());

            // The package names are relative, so Root is passed as the working directory.
            Assert.Equal(0, run.Run("/C t1.rtp t2.rtp", run.Root));

            Assert.Equal(new[] { "1|t1|First", "2|t2|Second" }, PatchManagerRun.Rows(run.MetaDatabase, "SELECT [Id], [TemplateName], [Title] FROM [ReportTemplates] ORDER BY [Id]"));
            Assert.Equal(new[] { "1|t1|F1", "2|t1|F2", "3|t2|G1" }, PatchManagerRun.Rows(run.MetaDatabase, FormsQuery));
            // Each installed template gets one InstalledTemplates row whose CheckSum is 20 bytes
            // long.
            Assert.Equal(new[] { "t1|20", "t2|20" }, PatchManagerRun.Rows(run.MetaDatabase, "SELECT [Name], length([CheckSum]) FROM [InstalledTemplates] ORDER BY [Name]"));

            // A second version of t1: form 1 is renamed, form 2 is left out and form 4 is added.
            Packages.Write(Path.Combine(run.Root, "t1v2.rtp"), Packages.Template("t1", PackageType.UpdateTemplate, "1.0",
                Packages.Row("ReportTemplates", "t1", "Id", 1, "TemplateName", "t1", "Title", "First v2"),
                Packages.Row("ReportTemplateForms", "t1", "Id", 1, "TemplateName", "t1", "FormName", "F1 v2", "Content", new byte[] { 1, 2 }),
                Packages.Row("ReportTemplateForms", "t1", "Id", 4, "TemplateName", "t1", "FormName", "F3", "Content", new byte[] { 5 })));

            Assert.Equal(0, run.Run("/C t1v2.rtp", run.Root));

            Assert.Equal(new[] { "First v2", "Second" }, PatchManagerRun.Rows(run.MetaDatabase, "SELECT [Title] FROM [ReportTemplates] ORDER BY [Id]"));
            // Only t1's forms are replaced: F2 (Id 2) is gone, Id 1 is renamed and Id 4 is new,
            // while t2's G1 (Id 3) stays.
            Assert.Equal(new[] { "1|t1|F1 v2", "3|t2|G1", "4|t1|F3" }, PatchManagerRun.Rows(run.MetaDatabase, FormsQuery));
        }

        [Fact]
        public void PackageForAnotherDatabaseVersionLeavesNothingOfTheRun()
        {
            var run = new PatchManagerRun();
            Packages.Write(Path.Combine(run.Root, "t1.rtp"), FirstTemplate());
            // The same template t1, built for database version 9.9.
            Packages.Write(Path.Combine(run.Root, "t9.rtp"), FirstTemplate("9.9"));

            // t9.rtp fails with DatabaseBinaryUpdateError, and t1 from the same run is not kept
            // either: no form row and no installed-template row remains.
            Assert.Equal((int)ResultCode.DatabaseBinaryUpdateError, run.Run("/C t1.rtp t9.rtp", run.Root));

            Assert.Empty(PatchManagerRun.Rows(run.MetaDatabase, "SELECT [Id] FROM [ReportTemplateForms]"));
            Assert.Empty(PatchManagerRun.Rows(run.MetaDatabase, "SELECT [Id] FROM [InstalledTemplates]"));
        }

        [Fact]
        public void DatabaseUpdatesDeleteTemplatesSyncDictionariesAndSkipInstalledTemplates()
        {
            var run = new PatchManagerRun();
            Packages.Write(Path.Combine(run.Root, "t1.rtp"), FirstTemplate());
            Packages.Write(Path.Combine(run.Root, "t2.rtp"), SecondTemplate());
            Assert.Equal(0, run.Run("/C t1.rtp t2.rtp", run.Root));
            // Every title is edited directly, so the test can tell whether a later update rewrites
            // t1's row.
            using (var connection = new Mono.Data.Sqlite.SqliteConnection("Data Source=" + run.MetaDatabase))
            using (var command = new Mono.Data.Sqlite.SqliteCommand("UPDATE [ReportTemplates] SET [Title] = 'Edited'", connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
            var metaUpdates = run.UpdatesFolder("MetaDbUpdates");
            // A DeleteTemplate package for t2 that carries no rows.
            Packages.Write(Path.Combine(metaUpdates, "1_delete.rtp"), Packages.Template("t2", PackageType.DeleteTemplate, "1.0"));
            // SyncOtherTables rows carry no template name; these fill ReportDictionary.
            Packages.Write(Path.Combine(metaUpdates, "2_dictionary.mtp"), Packages.Template(null, PackageType.SyncOtherTables, "1.0",
                Packages.Row("ReportDictionary", null, "Id", 1, "Code", "UA", "Name", "Україна"),
                Packages.Row("ReportDictionary", null, "Id", 2, "Code", "PL", "Name", "Польща")));
            // The same t1 package that was already installed above.
            File.Copy(Path.Combine(run.Root, "t1.rtp"), Path.Combine(metaUpdates, "3_t1.rtp"));

            Assert.Equal(0, run.Run("/C"));

            // t2's form G1 is deleted along with its template, and t1's forms are untouched.
            Assert.Equal(new[] { "1|t1|F1", "2|t1|F2" }, PatchManagerRun.Rows(run.MetaDatabase, FormsQuery));
            // The title is still Edited, so the already installed t1 package was not applied
            // again.
            Assert.Equal(new[] { "t1|Edited" }, PatchManagerRun.Rows(run.MetaDatabase, "SELECT [TemplateName], [Title] FROM [ReportTemplates]"));
            Assert.Equal(new[] { "t1" }, PatchManagerRun.Rows(run.MetaDatabase, "SELECT [Name] FROM [InstalledTemplates]"));
            // Dictionary rows come out as written, including the non-ASCII names.
            Assert.Equal(new[] { "UA|Україна", "PL|Польща" }, PatchManagerRun.Rows(run.MetaDatabase, "SELECT [Code], [Name] FROM [ReportDictionary] ORDER BY [Id]"));
        }
    }
}
