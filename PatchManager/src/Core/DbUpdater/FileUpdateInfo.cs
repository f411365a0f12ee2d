/*
 * An update backed by a file path, with an optional update number; UpdateFileData reads the file
 * from disk on first access and caches the bytes for later reads.
 */
using System.IO;

namespace PatchManager.Core.DbUpdater
{
	public class FileUpdateInfo : UpdateInfo
	{
		public FileUpdateInfo( string updateFilePath, int updateNumber )
			: this( updateFilePath )
		{
			Number = updateNumber;
		}

		public FileUpdateInfo( string updateFilePath )
		{
			UpdateFilePath = updateFilePath;
		}

		private byte[] _updateFileData;
		public override byte[] UpdateFileData
		{
			get
			{
				if( _updateFileData != null )
					return _updateFileData;

				return _updateFileData = File.ReadAllBytes( UpdateFilePath );
			}
		}
	}
}
