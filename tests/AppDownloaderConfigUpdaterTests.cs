/*
 * Runs AppDownloaderConfigUpdater.exe under Mono against temporary config files, then checks its
 * exit code and the XML it leaves. One test gives a config whose two type attributes hold old
 * names and reads both attributes back. The other covers no argument, a missing file and XML that
 * does not parse.
 */
using System.IO;
using System.Xml;
using Xunit;

namespace Tests
{
    /// <summary>
    /// AppDownloaderConfigUpdater.exe started as a process; its exit code is the ResultCode.
    /// </summary>
    public class AppDownloaderConfigUpdaterTests
    {
        private static readonly string s_exePath = TestHelper.OutputFile("AppDownloaderConfigUpdater.exe");

        [Fact]
        public void RewritesBothTypeAttributes()
        {
            var config = Path.Combine(TestHelper.NewTempDirectory(), "config.xml");
            File.WriteAllText(config,
                "<UpdaterConfiguration UpdaterConfigurationType=\"Old.Type\">" +
                "<ManifestLocation ManifestLocationType=\"Old.Location\" /></UpdaterConfiguration>");

            // The path is quoted so that a temporary folder with spaces stays one argument; exit
            // code 0 means the rewrite succeeded.
            Assert.Equal(0, TestHelper.RunMono(s_exePath, "\"" + config + "\""));

            var document = new XmlDocument();
            document.Load(config);
            Assert.Equal("AppDownloader.Core.UpdaterConfiguration",
                document.SelectSingleNode("UpdaterConfiguration/@UpdaterConfigurationType").Value);
            Assert.Equal("AppDownloader.Core.Location.HttpLocation",
                document.SelectSingleNode("UpdaterConfiguration/ManifestLocation/@ManifestLocationType").Value);
        }

        [Fact]
        public void FailuresExitWithTheirResultCode()
        {
            var directory = TestHelper.NewTempDirectory();
            // Expected codes: no argument gives 1, and a path that does not exist gives 3; the
            // next step shows unparsable XML giving 4.
            Assert.Equal(1, TestHelper.RunMono(s_exePath, ""));
            Assert.Equal(3, TestHelper.RunMono(s_exePath, "\"" + Path.Combine(directory, "missing.xml") + "\""));

            var broken = Path.Combine(directory, "broken.xml");
            File.WriteAllText(broken, "<UpdaterConfiguration");
            Assert.Equal(4, TestHelper.RunMono(s_exePath, "\"" + broken + "\""));
            // The broken file must still hold exactly what was written, so a failed parse writes
            // nothing back.
            Assert.Equal("<UpdaterConfiguration", File.ReadAllText(broken));
        }
    }
}
