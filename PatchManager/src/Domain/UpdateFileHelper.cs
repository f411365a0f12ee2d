using System;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using AppDownloader.Core.DataObjects;
using PatchUtils.WinUI.InfoBox;

namespace PatchManager.Domain
{
    /// <summary>
    /// Reads the transfer file in which the downloader names the updates it fetched.
    /// </summary>
    internal static class UpdateFileHelper
    {
        /// <summary>
        /// A missing or unreadable file is shown to the user and gives an empty transaction, so
        /// nothing is installed.
        /// </summary>
        /// <param name="window">Окно, для которого задается модальность</param>
        /// <param name="path">Путь к файлу передачи обновлений</param>
        public static TransactionOfUpdates ReadDataTransferFile(IWin32Window window, string path)
        {
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    return (TransactionOfUpdates)new XmlSerializer(typeof(TransactionOfUpdates)).Deserialize(stream);
                }
            }
            catch (Exception exception)
            {
                InfoBox.ShowError(window, exception);
                return new TransactionOfUpdates();
            }
        }
    }
}
