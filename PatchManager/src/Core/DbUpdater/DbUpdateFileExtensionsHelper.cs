using System;
using System.Collections.Generic;
using System.Linq;

namespace PatchManager.Core.DbUpdater
{
	/// <summary>
	/// Содержит методы определения типа обновления по его расширению
	/// </summary>
	internal static class DbUpdateFileExtensionsHelper
	{
		/// <summary> Массив расширений исполняемых файлов </summary>
		private static readonly IEnumerable<string> s_executableExtensions = new[] { ".exe", ".bat" };

		/// <summary> Массив расширений файлов SQL-запросов </summary>
		private static readonly IEnumerable<string> s_sqlExtensions = new[] { ".sql" };

		/// <summary> Массив расширений бинарных файлов </summary>
		private static readonly IEnumerable<string> s_binaryExtensions = new[] { ".bin", ".rtp", ".mtp" };

		/// <summary>
		/// Метод, помогающий определить тип обновления на основе расширения ресурса обновления
		/// </summary>
		/// <param name="fileExtension">Расширение ресурса обновления</param>
		/// <returns>Тип обновления</returns>
		public static DbUpdateType GetUpdateTypeByFileInfo(this string fileExtension)
		{
			// A null or empty extension is a caller error, so it throws instead of mapping to
			// Unknown.
			if (string.IsNullOrEmpty(fileExtension)) throw new ArgumentException();

			// Matching is case-insensitive, so ".SQL" and ".Sql" are both treated as SQL scripts.
			var extension = fileExtension.ToLowerInvariant();

			// Each extension appears in only one list, so the order of these checks doesn't
			// matter.
			if (s_executableExtensions.Contains(extension)) return DbUpdateType.Executable;
			if (s_sqlExtensions.Contains(extension)) return DbUpdateType.SqlScript;
			if (s_binaryExtensions.Contains(extension)) return DbUpdateType.SerializedFile;
			// Any extension not listed here, including one without a leading dot, comes back as
			// Unknown.
			return DbUpdateType.Unknown;
		}
	}
}
