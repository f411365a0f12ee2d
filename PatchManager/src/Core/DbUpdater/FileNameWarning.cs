namespace PatchManager.Core.DbUpdater
{
	/// <summary>
	/// Структура предупреждений для файлов
	/// </summary>
	struct FileNameWarning
	{
		/// <summary> Свойство возвращает имя файла </summary>
		public string FileName { get; set; }

		/// <summary> Свойство возвращает текст предупреждения </summary>
		public string Message { get; set; }
	}
}
