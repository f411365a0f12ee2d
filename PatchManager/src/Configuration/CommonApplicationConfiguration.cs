/*
 * Loads the shared update settings section once, from the configuration file beside this assembly,
 * and turns configured paths into real ones. GetActualPath replaces placeholder tokens with the
 * working directory, the install directory, the utilities folder, the system folder and the
 * application data folder. The install directory comes from a machine-wide registry value. When
 * that value is missing it falls back to a fixed default folder, if that folder exists.
 * InstallDirectory caches the result after the first successful read.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using PatchManager.Configuration.ConfigurationSections;
using PatchManager.Core;

namespace PatchManager.Configuration
{
    internal static class CommonApplicationConfiguration
    {
        #region Constants

        /// <summary>
        /// Opened under HKEY_LOCAL_MACHINE; the value named below holds the install folder.
        /// </summary>
        private const string InstallInfoRegistryKey = @"Software\MELVOLIA\ArtZvit";
        private const string InstallInfoRegistryKeyName = "InstallPath";

        /// <summary>
        /// Used only when the registry key or its value is missing, and only if this folder exists
        /// on disk.
        /// </summary>
        private const string DefaultInstallDirectory = @"C:\Program Files\MASTERKEY\MKClient3";

        /// <summary>
        /// The tokens are matched case-sensitively by string.Replace in GetActualPath.
        /// </summary>
        private const string InstallDirectoryKey = "{inst.dir}";
        private const string UtilsDirectoryKey = "{utl.dir}";
        private const string WorkDirectoryKey = "{work.dir}";
        private const string System32DirectoryKey = "{sys32.dir}";
        private const string CommonDataDirectoryKey = "{common.dir}";
        private const string CommonUpdateSectionName = "CommonUpdateSection";

        #endregion

        #region Private Static Methods

        /// <summary>
        /// Runs once, before the class is first used. OpenExeConfiguration with an assembly path
        /// reads that path's .config file. GetSection yields null when the section is absent, so
        /// members that read CommonSettings need the section to be present.
        /// </summary>
        static CommonApplicationConfiguration()
        {
            Type methodType = MethodBase.GetCurrentMethod().DeclaringType;
            if (methodType != null)
            {
                System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(methodType.Assembly.Location);
                CommonSettings = (CommonUpdateSection) config.GetSection(CommonUpdateSectionName);
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Null or empty input is returned unchanged. Every Replace argument is evaluated on each
        /// call, even when its token is absent, so the first call already reads the install
        /// directory and can throw its LogicException. Example: "{inst.dir}\Tools\a.exe" becomes
        /// the install folder followed by \Tools\a.exe. {utl.dir} becomes the working directory
        /// combined with UtilitiesDirectoryPath.
        /// </summary>
        public static string GetActualPath(string toolPathInConfig)
        {
            if (string.IsNullOrEmpty(toolPathInConfig))
            {
                return toolPathInConfig;
            }

            return toolPathInConfig.Replace(WorkDirectoryKey, Directory.GetCurrentDirectory()).
                Replace(InstallDirectoryKey, InstallDirectory).
                Replace(UtilsDirectoryKey, Path.Combine(Directory.GetCurrentDirectory(), UtilitiesDirectoryPath)).
                Replace(System32DirectoryKey, Environment.GetFolderPath(Environment.SpecialFolder.System)).
                Replace(CommonDataDirectoryKey, EnvironmentExt.GetApplicationDataPath());
        }

        /// <summary>
        /// If the key is missing, the result is the default folder, or UninstallRegKeyNullError
        /// when that folder does not exist. If the value is missing, empty or not a string (the
        /// as-cast gives null), the result is the default folder, or InstallPathNotFoundError when
        /// it does not exist. The key handle is disposed on every path.
        /// </summary>
        public static string GetInstallDirectoryFromRegistry()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(InstallInfoRegistryKey))
            {
                if (key == null)
                {
                    if (Directory.Exists(DefaultInstallDirectory))
                    {
                        return DefaultInstallDirectory;
                    }
                    throw new LogicException(ResultCode.UninstallRegKeyNullError);
                }
                var directory = key.GetValue(InstallInfoRegistryKeyName) as string;
                if (string.IsNullOrEmpty(directory))
                {
                    if (!Directory.Exists(DefaultInstallDirectory))
                    {
                        throw new LogicException(ResultCode.InstallPathNotFoundError);
                    }
                    directory = DefaultInstallDirectory;
                }
                return directory;
            }
        }

        private static string s_installDirectory;

        // Щоб не лізти в реєстр кожен раз і постійно бачити UAC - буде тут
        public static string InstallDirectory
        {
            get
            {
                // The field is set only after a successful read. A thrown exception leaves it
                // null, so the next access tries the registry again.
                return s_installDirectory ?? (s_installDirectory = GetInstallDirectoryFromRegistry());
            }
        }

        public static string PluginInstallDirectory
        {
            get { return CommonSettings.PluginInstallDirectory; }
        }

        public static string UtilitiesDirectoryPath
        {
            get { return CommonSettings.UtilitiesDirectoryPath; }
        }
            #endregion

        public static CommonUpdateSection CommonSettings { get; private set; }
    }
}
