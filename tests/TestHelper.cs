using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The patcher is a process-wide singleton and the PatchManager runs share the Mono registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Temporary folders, the repository's build outputs and process runs shared by the tests.
    /// </summary>
    internal static class TestHelper
    {
        public static readonly string RepositoryDirectory = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

        /// <summary>
        /// Debug or Release, as the tests were built.
        /// </summary>
        public static readonly string Configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;

        public static string NewTempDirectory()
        {
            var path = Path.Combine(Path.GetTempPath(), "updater-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static string BuildOutput(string projectDirectory)
        {
            return Path.Combine(RepositoryDirectory, projectDirectory, "bin", Configuration, "net48");
        }

        public static string OutputFile(string fileName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }

        /// <summary>
        /// Runs a program and returns its exit code; the environment gets MONO_IOMAP=all and the
        /// given name and value pairs.
        /// </summary>
        public static int Run(string fileName, string arguments, string workingDirectory, params string[] environment)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = workingDirectory,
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
                    throw new TimeoutException(fileName + " " + arguments);
                }
                return process.ExitCode;
            }
        }

        public static int RunMono(string exePath, string arguments, string workingDirectory = null, params string[] environment)
        {
            return Run("mono", "\"" + exePath + "\" " + arguments, workingDirectory ?? Path.GetDirectoryName(exePath), environment);
        }

        public static void CopyDirectory(string source, string destination)
        {
            Directory.CreateDirectory(destination);
            foreach (var file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(destination, Path.GetFileName(file)));
            }
            foreach (var directory in Directory.GetDirectories(source))
            {
                CopyDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)));
            }
        }
    }
}
