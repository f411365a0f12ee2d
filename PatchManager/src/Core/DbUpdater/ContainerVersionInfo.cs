using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PatchManager.Core.DbUpdater
{
	/// <summary>
	/// A container of numbered database update files: a folder or an archive.
	/// </summary>
	internal abstract class ContainerVersionInfo
	{
		private const string NoUpdateNumberWarning = "Ім'я файлу оновлення не починається з номера оновлення, тому файл пропущено.";
		private static readonly Regex s_updateNumberRegex = new Regex( @"^\d+" );

		/// <summary> Путь к контейнеру </summary>
		public string Path { get; set; }

		/// <summary> Имена файлов контейнера, относительно его пути </summary>
		public abstract IEnumerable<string> GetContainerFileNames();

		/// <summary> Обновления из файлов известного типа, в порядке их номеров </summary>
		protected abstract IEnumerable<UpdateInfo> FileNameToUpdateInfo( IEnumerable<string> rightFileNames );

		/// <summary>
		/// The number that the file's name starts with, for example 3 for "003_add_table.sql";
		/// null when there is none.
		/// </summary>
		public static int? GetUpdateNumber( string fileName )
		{
			var match = s_updateNumberRegex.Match( System.IO.Path.GetFileName( fileName ) );
			int updateNumber;
			return match.Success && int.TryParse( match.Value, out updateNumber ) ? updateNumber : (int?)null;
		}

		/// <summary>
		/// A file of a known update type; readme files and archives are none.
		/// </summary>
		public static bool IsUpdateFile( string fileName )
		{
			var extension = System.IO.Path.GetExtension( fileName );
			return !string.IsNullOrEmpty( extension ) && extension.GetUpdateTypeByFileInfo() != DbUpdateType.Unknown;
		}

		/// <summary>
		/// The container's updates in number order. Files of a known type whose name has no
		/// number are skipped, each with a warning.
		/// </summary>
		public IEnumerable<UpdateInfo> GetUpdateInfos( out List<FileNameWarning> warnings )
		{
			var rightFileNames = GetContainerFileNames()
				.Where( IsUpdateFile )
				.Select( fileName => System.IO.Path.Combine( Path, fileName ) )
				.ToList();
			warnings = rightFileNames
				.Where( fileName => !GetUpdateNumber( fileName ).HasValue )
				.Select( fileName => new FileNameWarning { FileName = fileName, Message = NoUpdateNumberWarning } )
				.ToList();
			return FileNameToUpdateInfo( rightFileNames ).ToList();
		}
	}
}
