/*
 * Tests the database update stage, mostly by running PatchManager.exe /C on a demo installation
 * and reading both SQLite databases afterwards. Some tests instead call UpdateFactory and the
 * extension-to-type mapping directly. Update folders get scripts, a serialized command list, a
 * compiled executable and a zip. Each of these is named with a leading number that fixes the order
 * in which it is applied.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.CSharp;
using Mono.Data.Sqlite;
using PatchManager.Core;
using PatchManager.Core.DbUpdater;
using PatchManager.Core.DbUpdater.SerializationContainers;
using Xunit;

namespace Tests
{
    /// <summary>
    /// PatchManager.exe /C: both databases updated from their update folders.
    /// </summary>
    public class DatabaseUpdateTests
    {
        [Fact]
        public void AppliesEveryKindOfUpdateInNumberOrder()
        {
            var run = new PatchManagerRun();
            var userUpdates = run.UpdatesFolder("UserDbUpdates");
            // Update 1 creates the table that every later update writes to, so the run succeeds
            // only if updates are applied in numeric order.
            File.WriteAllText(Path.Combine(userUpdates, "1_table.sql"), "CREATE TABLE [Steps] ([Id] INTEGER PRIMARY KEY, [Name] TEXT);\r\n");
            // Serialized under the old type names through OldTypeNameBinder, so the run must read
            // lists stored that way; the inserted row takes its Name from the Name parameter.
            Packages.Write(Path.Combine(userUpdates, "2_rows.bin"), new List<SerializedDbCommand>
            {
                new SerializedDbCommand { CommandText = "INSERT INTO [Steps] ([Name]) VALUES (@Name)", Params = new List<SerializedDbParam> { new SerializedDbParam("Name", "binary") } }
            }, new Packages.OldTypeNameBinder());
            // A tool that writes more output than a pipe holds.
            var tool = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(userUpdates, "3_tool.exe") },
                "class Tool { static void Main() { System.Console.Write(new string('x', 1 << 20)); } }");
            Assert.Empty(tool.Errors);
            // In ordinal string order 10_last.sql sorts ahead of 1_table.sql, because '0' precedes
            // '_', and ahead of 2_rows.bin too; it would then insert before the table exists. The
            // rows expected below need numeric order.
            File.WriteAllText(Path.Combine(userUpdates, "10_last.sql"), "INSERT INTO [Steps] ([Name]) VALUES ('script');");
            // This extension maps to no update type; the run must still exit 0 with the file
            // present.
            File.WriteAllText(Path.Combine(userUpdates, "readme.txt"), "not an update");
            // The zip's entry 11_zip.sql is applied as an update as well, after 10_last.sql.
            using (var archive = ZipFile.Open(Path.Combine(userUpdates, "more.zip"), ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("11_zip.sql").Open()))
            {
                writer.Write("INSERT INTO [Steps] ([Name]) VALUES ('zip');");
            }
            // The #UserDatabase# prefix lets a meta script write to the user database, so the
            // second insert lands in User's Organizations table.
            File.WriteAllText(Path.Combine(run.UpdatesFolder("MetaDbUpdates"), "1_meta.sql"),
                "INSERT INTO [Settings] ([Name], [Value]) VALUES ('Theme', 'Dark');\nINSERT INTO #UserDatabase#.[Organizations] ([Name]) VALUES ('from meta');\n");

            Assert.Equal(0, run.Run("/C"));

            // binary, script, zip is the order of updates 2, 10 and 11; the tool adds no row, and
            // update 1 only creates the table.
            Assert.Equal(new[] { "binary", "script", "zip" }, PatchManagerRun.Rows(run.UserDatabase, "SELECT [Name] FROM [Steps] ORDER BY [Id]"));
            Assert.Equal(new[] { "from meta" }, PatchManagerRun.Rows(run.UserDatabase, "SELECT [Name] FROM [Organizations]"));
            Assert.Equal(new[] { "Theme|Dark" }, PatchManagerRun.Rows(run.MetaDatabase, "SELECT [Name], [Value] FROM [Settings]"));
            // Both .mdb files share this folder, so a count of 2 means the run left no other file
            // beside them.
            Assert.Equal(2, Directory.GetFiles(Path.GetDirectoryName(run.UserDatabase)).Length);
        }

        [Fact]
        public void FailingScriptLeavesBothDatabasesAsTheyWere()
        {
            var run = new PatchManagerRun();
            File.WriteAllText(Path.Combine(run.UpdatesFolder("UserDbUpdates"), "1_ok.sql"), "INSERT INTO [Organizations] ([Name]) VALUES ('applied');");
            File.WriteAllText(Path.Combine(run.UpdatesFolder("MetaDbUpdates"), "1_bad.sql"),
                "INSERT INTO [Settings] ([Name]) VALUES ('x');\nINSERT INTO [Missing] ([Name]) VALUES ('y');\n");
            var userBefore = File.ReadAllBytes(run.UserDatabase);
            var metaBefore = File.ReadAllBytes(run.MetaDatabase);

            // Meta's second statement targets a table that does not exist, so the run exits with
            // DatabaseSqlUpdateError.
            Assert.Equal((int)ResultCode.DatabaseSqlUpdateError, run.Run("/C"));

            // Both files match the bytes read before the run, so User's insert and Meta's first
            // insert are both undone.
            Assert.Equal(userBefore, File.ReadAllBytes(run.UserDatabase));
            Assert.Equal(metaBefore, File.ReadAllBytes(run.MetaDatabase));
            Assert.Equal(2, Directory.GetFiles(Path.GetDirectoryName(run.UserDatabase)).Length);
            // The error's name must appear in at least one log file.
            Assert.Contains(run.LogFiles(), log => File.ReadAllText(log).Contains("DatabaseSqlUpdateError"));
        }

        [Fact]
        public void ScriptsSplitOnStatementEndsAndNonCriticalFilesGoOnPastErrors()
        {
            // An in-memory database lets the factory be called directly, without a PatchManager
            // run.
            using (var connection = new SqliteConnection("Data Source=:memory:"))
            {
                connection.Open();
                // Four statements: the first two end with a semicolon before CRLF or LF. The third
                // has no semicolon and ends at the blank line, and the fourth ends at the end of
                // the text.
                UpdateFactory.UpdateFromScript(connection, new ArchiveUpdateInfo("1_table.sql", Encoding.UTF8.GetBytes(
                    "CREATE TABLE [T] ([V] INTEGER);\r\nINSERT INTO [T] VALUES (1);\nINSERT INTO [T] VALUES (2)\r\n\r\nINSERT INTO [T] VALUES (3)")));
                const string failingScript = "INSERT INTO [Missing] VALUES (0);\nINSERT INTO [T] VALUES (4);";
                // Under a non_critical name the same failing script does not throw and goes on
                // past its first statement, so 4 is inserted.
                UpdateFactory.UpdateFromScript(connection, new ArchiveUpdateInfo("2_non_critical.sql", Encoding.UTF8.GetBytes(failingScript)));
                // Under a plain name the first failure throws LogicException and the second
                // statement never runs, so 4 appears only once.
                var exception = Assert.Throws<LogicException>(() =>
                    UpdateFactory.UpdateFromScript(connection, new ArchiveUpdateInfo("3_critical.sql", Encoding.UTF8.GetBytes(failingScript))));

                Assert.Equal(ResultCode.DatabaseSqlUpdateError, exception.ResultCode);
                using (var command = new SqliteCommand("SELECT group_concat([V]) FROM [T]", connection))
                {
                    // 1, 2 and 3 come from the first script; the single 4 comes from the
                    // non-critical one.
                    Assert.Equal("1,2,3,4", command.ExecuteScalar());
                }
            }
        }

        [Fact]
        public void UpdateTypesFollowTheFileExtension()
        {
            // Extension case does not matter. An empty extension throws ArgumentException rather
            // than giving Unknown.
            Assert.Equal(DbUpdateType.SqlScript, ".SQL".GetUpdateTypeByFileInfo());
            Assert.Equal(DbUpdateType.SerializedFile, ".rtp".GetUpdateTypeByFileInfo());
            Assert.Equal(DbUpdateType.Executable, ".bat".GetUpdateTypeByFileInfo());
            Assert.Equal(DbUpdateType.Unknown, ".zip".GetUpdateTypeByFileInfo());
            Assert.Throws<System.ArgumentException>(() => "".GetUpdateTypeByFileInfo());
        }
    }
}
