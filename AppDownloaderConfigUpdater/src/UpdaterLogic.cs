/*
 * Rewrites two type-name attributes in an XML configuration file in place. UpdateConfig checks the
 * path, loads the whole file into an XmlDocument, applies ConfigModifications and saves back to
 * the same path. Each stage that throws is logged through LogException and mapped to its own
 * ResultCode, so the first failing stage decides the result and later stages are skipped.
 */
using System;
using System.IO;
using System.Xml;

namespace AppDownloaderConfigUpdater
{
    static class UpdaterLogic
    {
        /// <summary>
        /// Writes the exception text and stack trace to a new file under the user's application
        /// data folder, named from the current time. Any failure while logging is swallowed, so it
        /// cannot replace the result code the caller returns.
        /// </summary>
        private static void LogException(Exception exception)
        {
            try
            {
                // Logs go under the application data folder, in an AppDownloaderConfigUpdater
                // subfolder.
                var appDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var loggingFolderPath = Path.Combine(appDataFolderPath, "AppDownloaderConfigUpdater");
                if (Directory.Exists(loggingFolderPath) == false)
                {
                    Directory.CreateDirectory(loggingFolderPath);
                }
                var now = DateTime.Now;
                var fileName =
                    "AppDownloaderConfigUpdater_" +
                    now.Year + "_" +
                    now.Month + "_" +
                    now.Day + "_" +
                    now.Hour + "_" +
                    now.Minute + "_" +
                    now.Second + "_" +
                    now.Millisecond +
                    ".log";
                var filePath = Path.Combine(loggingFolderPath, fileName);
                string content;
                if (exception != null)
                {
                    content = exception +
                              Environment.NewLine +
                              Environment.NewLine +
                              Environment.NewLine +
                              Environment.NewLine +
                              "Stack:" +
                              Environment.NewLine +
                              Environment.NewLine +
                              exception.StackTrace;
                }
                else
                {
                    content = "Empty";
                }
                File.WriteAllText(filePath, content);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Both lookups assume the expected shape. A missing UpdaterConfiguration root,
        /// ManifestLocation child or attribute yields null and then a NullReferenceException, which
        /// UpdateConfig reports as ConfigModificationError without saving the file.
        /// </summary>
        private static void ConfigModifications(XmlDocument config)
        {
            config
                .SelectSingleNode("UpdaterConfiguration")
                .Attributes["UpdaterConfigurationType"]
                .Value = "AppDownloader.Core.UpdaterConfiguration";

            config
                .SelectSingleNode("UpdaterConfiguration/ManifestLocation")
                .Attributes["ManifestLocationType"]
                .Value = "AppDownloader.Core.Location.HttpLocation";
        }

        public static ResultCode UpdateConfig(string filePath)
        {
            if (String.IsNullOrEmpty(filePath))
            {
                return ResultCode.ConfigFileNotSpecified;
            }
            // A missing file is reported without logging; only the three later stages write a log.
            if (File.Exists(filePath) == false)
            {
                return ResultCode.ConfigFileNotFound;
            }

            XmlDocument config;
            try
            {
                // The read stream is disposed before Save reopens the same path for writing, so no
                // open read handle blocks the write.
                using (Stream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    config = new XmlDocument();
                    config.Load(fileStream);
                }
            }
            catch (Exception exception)
            {
                // Malformed XML and I/O errors, such as the file vanishing after the existence
                // check, both end here as ConfigToXmlParseError.
                LogException(exception);
                return ResultCode.ConfigToXmlParseError;
            }

            try
            {
                ConfigModifications(config);
            }
            catch (Exception exception)
            {
                LogException(exception);
                return ResultCode.ConfigModificationError;
            }

            try
            {
                config.Save(filePath);
            }
            catch (Exception exception)
            {
                LogException(exception);
                return ResultCode.ConfigSaveError;
            }

            return ResultCode.Success;
        }
    }
}
