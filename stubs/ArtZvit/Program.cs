// Stand-in for the application ArtZvit.exe that PatchManager updates: started, it appends a line
// with its file version to ArtZvit.log beside itself, so a run can see that it was started.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace ArtZvit
{
    internal class Program
    {
        private static void Main()
        {
            var exePath = Assembly.GetExecutingAssembly().Location;
            var version = FileVersionInfo.GetVersionInfo(exePath).FileVersion;
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(exePath), "ArtZvit.log"),
                               string.Format("ArtZvit {0} started {1:s}{2}", version, DateTime.Now, Environment.NewLine));
        }
    }
}
