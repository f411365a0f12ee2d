/*
 * Lists the file names in a directory container and turns those that yield an update number into
 * FileUpdateInfo objects ordered by that number.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace PatchManager.Core.DbUpdater
{
	internal class DirectoryContainerVersionInfo : ContainerVersionInfo
	{
		protected override IEnumerable<UpdateInfo> FileNameToUpdateInfo( IEnumerable<string> rightFileNames )
		{
			// Names for which GetUpdateNumber gives no value are dropped, and the query is
			// deferred, so it runs only when the result is enumerated.
			var correctFiles = from fileName in rightFileNames
							   let updateNumber = GetUpdateNumber(fileName)
							   where updateNumber.HasValue
							   orderby updateNumber.Value
							   select new FileUpdateInfo(fileName, updateNumber.Value);
			return correctFiles;
		}

		public override IEnumerable<string> GetContainerFileNames()
		{
			var filePathes = Directory.GetFiles(Path);
			return (from path in filePathes select System.IO.Path.GetFileName( path )).ToArray();
		}
	}
}
