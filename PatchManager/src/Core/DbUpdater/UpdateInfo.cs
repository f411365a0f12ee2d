/*
 * Base for one numbered update item: a path-like name plus data supplied by subclasses. The
 * extension, dot included, selects the database update type, and PrepareTempFile passes the name
 * and data to TempFile.
 */
using System.IO;

namespace PatchManager.Core.DbUpdater
{
    public abstract class UpdateInfo
    {
        public int Number { get; set; }
        public string UpdateFilePath { get; set; }
        public abstract byte[] UpdateFileData { get; }
        public DbUpdateType DbUpdateType
        {
            get { return DbUpdateFileExtensionsHelper.GetUpdateTypeByFileInfo(UpdateFileExtension); }
        }
        public string UpdateFileExtension
        {
            get { return Path.GetExtension(UpdateFilePath); }
        }

        public override string ToString()
        {
            return UpdateFilePath;
        }

        public TempFile PrepareTempFile()
        {
            return new TempFile(UpdateFilePath, UpdateFileData);
        }
    }
}
