/*
 * Finds the application data folder: the first non-empty AZAPPDATA value from the process, user
 * and machine environments, in that order, or otherwise the common application data folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PatchManager.Core
{
    public static class EnvironmentExt
    {
        const string CustomAppData = "AZAPPDATA";
        public static string GetApplicationDataPath()
        {
            return GetCustomAppData().FirstOrDefault(i => !String.IsNullOrEmpty(i));
        }

        /// <summary>
        /// Lazy iterator, so sources after the first non-empty one are not read. If every source is
        /// empty, GetApplicationDataPath returns null.
        /// </summary>
        static IEnumerable<String> GetCustomAppData()
        {
            yield return Environment.GetEnvironmentVariable(CustomAppData, EnvironmentVariableTarget.Process);
            yield return Environment.GetEnvironmentVariable(CustomAppData, EnvironmentVariableTarget.User);
            yield return Environment.GetEnvironmentVariable(CustomAppData, EnvironmentVariableTarget.Machine);
            yield return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        }
    }
}
