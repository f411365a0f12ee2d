/*
 * An update item whose content is held in memory. The given name becomes UpdateFilePath, and the
 * caller's byte array is kept by reference, so later changes to it are visible here.
 */
namespace PatchManager.Core
{
    using PatchManager.Core.DbUpdater;

    class ArchiveUpdateInfo : UpdateInfo
    {
        private readonly byte[] _updateFileData;

        public ArchiveUpdateInfo(string updateName, byte[] updateData)
        {
            UpdateFilePath = updateName;
            _updateFileData = updateData;
        }

        public override byte[] UpdateFileData
        {
            get { return _updateFileData; }
        }
    }
}
