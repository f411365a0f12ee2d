using System;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>
    /// Temporary folders and Mono process runs shared by the tests.
    /// </summary>
    internal static class TestHelper
    {
        public static string NewTempDirectory()
        {
            var path = Path.Combine(Path.GetTempPath(), "updater-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Runs a managed exe with Mono and returns its exit code; the environment gets
        /// MONO_IOMAP=all and the given variables.
        /// </summary>
        public static int RunMono(string exePath, string arguments, string workingDirectory = null, params string[] environment)
        {
            var startInfo = new ProcessStartInfo("mono", "\"" + exePath + "\" " + arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(exePath),
            };
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            for (var i = 0; i + 1 < environment.Length; i += 2)
            {
                startInfo.EnvironmentVariables[environment[i]] = environment[i + 1];
            }
            using (var process = Process.Start(startInfo))
            {
                if (!process.WaitForExit(300000))
                {
                    process.Kill();
                    throw new TimeoutException(exePath + " " + arguments);
                }
                return process.ExitCode;
            }
        }

        public static string OutputFile(string fileName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }
    }
}
