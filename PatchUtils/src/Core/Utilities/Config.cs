namespace PatchUtils.Core.Utilities
{
    /// <summary>
    /// Patch readers depend on AddDataBlockSize: DiffWriter's chunk size, AsyncStreamBlockSize,
    /// must not exceed it, or Patch rejects the records.
    /// </summary>
    class Config
    {
        /// <summary>
        /// For checksum generation
        /// </summary>
        public const int ChecksumBlockSize = 1024;

        /// <summary>
        /// For diff searching
        /// </summary>
        public const int DiffBlockSize = ChecksumBlockSize * 8;

        /// <summary>
        /// For data adding to diff
        /// </summary>
        public const int AddDataBlockSize = 1024*1024;


        #region buffers config

        public const int AsyncStreamBlockSize = 1024 * 1024;
        public const int AsyncStreamCacheSize = 64 * 1024 * 1024;

        public const int SourceBufferSize = 512 * 1024;
        public const int TargetBufferSize = 64 * 1024 * 1024;

        #endregion buffers config
    }
}
