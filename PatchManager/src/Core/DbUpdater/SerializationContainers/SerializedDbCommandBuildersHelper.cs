using System;
using System.Collections.Generic;
using System.Linq;

namespace PatchManager.Core.DbUpdater.SerializationContainers
{
	/// <summary>
	/// Knows the report template tables of the meta database: which tables make a template, in
	/// parent-first order, which are synchronised after the templates, and the queries on them.
	/// Every table has an integer [Id] as its first column; template rows carry [TemplateName].
	/// </summary>
	internal class SerializedDbCommandBuildersHelper
	{
		private const string IdentityField = "Id";
		private const string TemplateNameField = "TemplateName";

		/// <summary> Таблицы шаблона отчета, родительские первыми </summary>
		private static readonly string[] s_templateTables = { "ReportTemplates", "ReportTemplateForms" };

		/// <summary> Таблицы, синхронизируемые после шаблонов отчетов </summary>
		private static readonly string[] s_syncAfterReportTemplatesTables = { "ReportDictionary" };

		public string TableName { get; set; }
		public string ReportTemplateName { get; set; }

		public IEnumerable<string> GetTableIdentityFields()
		{
			return new[] { IdentityField };
		}

		/// <summary>
		/// The row whose identity fields equal the parameters, all columns, the id first.
		/// </summary>
		public string GetSelectConcreteItemCommandText()
		{
			return string.Format( "SELECT * FROM [{0}] WHERE {1}", TableName,
				string.Join( " AND ", GetTableIdentityFields().Select( field => string.Format( "[{0}] = @{0}", field ) ).ToArray() ) );
		}

		/// <summary>
		/// The ids of this table's rows of the template; the template name is its parameter.
		/// </summary>
		public string GetSelectAllItemsIdentityCommandText( Version databaseVersion )
		{
			return string.Format( "SELECT [{1}] FROM [{0}] WHERE [{2}] = @{2}", TableName, IdentityField, TemplateNameField );
		}

		public static IEnumerable<string> GetTables()
		{
			return s_templateTables;
		}

		public static IEnumerable<string> GetRevertedTablesForDelete()
		{
			return s_templateTables.Reverse();
		}

		public static IEnumerable<string> GetAllTables()
		{
			return s_templateTables.Concat( s_syncAfterReportTemplatesTables );
		}

		public static IEnumerable<string> GetRevertedSyncAfterReportTemplatesTables()
		{
			return s_syncAfterReportTemplatesTables.Reverse();
		}

		/// <summary>
		/// One DELETE per template table, children first; the template name is their parameter.
		/// </summary>
		public static IEnumerable<string> GetDeleteTemplateCommands( string templateName, Version databaseVersion )
		{
			return GetRevertedTablesForDelete().Select( tableName => string.Format( "DELETE FROM [{0}] WHERE [{1}] = @{1}", tableName, TemplateNameField ) );
		}
	}
}
