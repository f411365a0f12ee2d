// Stand-in for QuabeNix.Ngen, a wrapper of the Windows native image generator: Install() runs
// Mono's ahead-of-time compiler on the assembly (mono --aot), Mono's counterpart of ngen install.
using System.Diagnostics;

namespace QuabeNix.Ngen
{
    /// <summary>
    /// Makes the native image of one assembly.
    /// </summary>
    public class NgenQuabeNix
    {
        private readonly string _assemblyPath;
        private readonly bool _showWindow;
        private readonly bool _waitForExit;

        public NgenQuabeNix(string assemblyPath, bool showWindow, bool waitForExit)
        {
            _assemblyPath = assemblyPath;
            _showWindow = showWindow;
            _waitForExit = waitForExit;
        }

        /// <summary>
        /// Writes the native image beside the assembly (for example ArtZvit.exe.so).
        /// </summary>
        public void Install()
        {
            var startInfo = new ProcessStartInfo("mono", "--aot \"" + _assemblyPath + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = !_showWindow
            };
            using (var process = Process.Start(startInfo))
            {
                if (_waitForExit)
                {
                    process.WaitForExit();
                }
            }
        }
    }
}
