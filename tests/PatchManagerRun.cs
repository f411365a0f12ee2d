/*
 * Builds one isolated PatchManager setup per instance under a new temporary root. PatchManager's
 * build output is copied in as the update package, and a Python script makes a demo installation
 * and its databases. Run starts PatchManager.exe under Mono with environment variables pointing at
 * this root's folders. LogFiles and Rows read back what the run wrote.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A demo installation made by the installer stand-in and a copy of PatchManager's build
    /// output as its update package, with the folders and environment a run uses.
    /// </summary>
    internal class PatchManagerRun
    {
        public readonly string Root = TestHelper.NewTempDirectory();

        public PatchManagerRun()
        {
            // The package is copied first because the script is given PatchManager.exe.config from
            // it.
            TestHelper.CopyDirectory(TestHelper.BuildOutput("PatchManager"), PackageDirectory);
            var script = Path.Combine(TestHelper.RepositoryDirectory, "stubs", "ArtZvit", "make-demo-install.py");
            var exe = Path.Combine(TestHelper.BuildOutput(Path.Combine("stubs", "ArtZvit")), "ArtZvit.exe");
            // The script runs with Root as its working directory and must exit 0, otherwise the
            // test fails during setup.
            Assert.Equal(0, TestHelper.Run("python3", string.Format("\"{0}\" \"{1}\" \"{2}\" --exe \"{3}\" --config \"{4}\"",
                script, InstallDirectory, AppDataDirectory, exe, Path.Combine(PackageDirectory, "PatchManager.exe.config")), Root));
        }

        public string PackageDirectory { get { return Path.Combine(Root, "package"); } }
        public string InstallDirectory { get { return Path.Combine(Root, "install"); } }
        public string PluginDirectory { get { return Path.Combine(InstallDirectory, "Plugins"); } }
        public string AppDataDirectory { get { return Path.Combine(Root, "appdata"); } }
        /// <summary>
        /// Both databases sit in the same folder, which DatabaseUpdateTests counts files in.
        /// </summary>
        public string UserDatabase { get { return Path.Combine(AppDataDirectory, "MelvoLia", "ArtZvit", "User.mdb"); } }
        public string MetaDatabase { get { return Path.Combine(AppDataDirectory, "MelvoLia", "ArtZvit", "Meta.mdb"); } }

        /// <summary>
        /// Mono's application-data folder of the run, under which PatchManager writes its logs.
        /// </summary>
        public string ConfigHome { get { return Path.Combine(Root, "config"); } }

        public string UpdatesFolder(string name)
        {
            return Path.Combine(PackageDirectory, name);
        }

        public int Run(string arguments, string workingDirectory = null)
        {
            // The working directory defaults to the package folder; tests that pass relative .rtp
            // names give Root instead. AZAPPDATA is set to this root's app-data folder, which
            // holds the databases, and XDG_CONFIG_HOME is set to ConfigHome.
            return TestHelper.RunMono(Path.Combine(PackageDirectory, "PatchManager.exe"), arguments, workingDirectory ?? PackageDirectory,
                "AZAPPDATA", AppDataDirectory, "XDG_CONFIG_HOME", ConfigHome);
        }

        public string[] LogFiles()
        {
            var logs = Path.Combine(ConfigHome, "PatchManager", "Logs");
            // A run that logged nothing may leave no Logs folder; in that case the result is an
            // empty array.
            return Directory.Exists(logs) ? Directory.GetFiles(logs, "*.log", SearchOption.AllDirectories) : new string[0];
        }

        /// <summary>
        /// The rows of a query as strings, columns joined with '|'.
        /// </summary>
        public static string[] Rows(string database, string query)
        {
            using (var connection = new SqliteConnection("Data Source=" + database))
            {
                connection.Open();
                using (var command = new SqliteCommand(query, connection))
                using (var reader = command.ExecuteReader())
                {
                    var rows = new List<string>();
                    while (reader.Read())
                    {
                        // NULL columns become empty strings, so a row holding 1 and NULL reads
                        // "1|".
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? "" : reader.GetValue(i).ToString())));
                    }
                    return rows.ToArray();
                }
            }
        }
    }
}
