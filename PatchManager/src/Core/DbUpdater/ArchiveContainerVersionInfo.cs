using System.Collections.Generic;
using System.IO;
using System.Linq;
using SharpCompress.Archives.Zip;

namespace PatchManager.Core.DbUpdater
{
	/// <summary>
	/// A .zip archive of database update files.
	/// </summary>
	internal class ArchiveContainerVersionInfo : ContainerVersionInfo
	{
		public override IEnumerable<string> GetContainerFileNames()
		{
			using( var archive = ZipArchive.Open( Path ) )
				return archive.Entries.Where( entry => !entry.IsDirectory ).Select( entry => entry.Key ).ToList();
		}

		protected override IEnumerable<UpdateInfo> FileNameToUpdateInfo( IEnumerable<string> rightFileNames )
		{
			// Entries are read into memory; each update keeps the entry's own name, so an
			// executable one is written to the temporary folder.
			var updates = new List<UpdateInfo>();
			using( var archive = ZipArchive.Open( Path ) )
			{
				foreach( var fileName in rightFileNames.Where( name => GetUpdateNumber( name ).HasValue ).OrderBy( name => GetUpdateNumber( name ).Value ) )
				{
					var entryKey = fileName.Substring( Path.Length + 1 );
					var entry = archive.Entries.First( e => e.Key == entryKey );
					using( var entryStream = entry.OpenEntryStream() )
					using( var memoryStream = new MemoryStream() )
					{
						entryStream.CopyTo( memoryStream );
						updates.Add( new ArchiveUpdateInfo( System.IO.Path.GetFileName( entryKey ), memoryStream.ToArray() ) { Number = GetUpdateNumber( fileName ).Value } );
					}
				}
			}
			return updates;
		}
	}
}
