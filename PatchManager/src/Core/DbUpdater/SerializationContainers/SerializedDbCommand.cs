/*
 * Serializable containers that carry database changes. SerializedDbCommand captures the text and
 * parameter values of an existing command. SerializedDbCommandBuilder describes a change to one
 * table row: it splits its parameters into identity and data parts, uses a helper to check whether
 * the row already exists and has changed, and then builds an INSERT, UPDATE or DELETE with
 * bracket-quoted names and @-placeholders. The helper is not serialized and is recreated on demand
 * from the table and template names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using PatchUtils;

namespace PatchManager.Core.DbUpdater.SerializationContainers
{
	[Serializable]
	public class SerializedDbCommand
	{
		public List<SerializedDbParam> Params { get; set; }
		public string CommandText { get; set; }

		public SerializedDbCommand( IDbCommand command )
		{
			this.CommandText = command.CommandText;
			this.Params = new List<SerializedDbParam>();
			// Only the name and value of each parameter are kept; the type, direction and size of
			// the parameters are not captured.
			foreach( IDataParameter param in command.Parameters )
			{
				this.Params.Add( new SerializedDbParam( param.ParameterName, param.Value ) );
			}
		}

		internal SerializedDbCommand()
		{}
	}

	[Serializable]
	public class SerializedDbCommandBuilder
	{
		private string _tableName;
		private string _reportTemplateName;
		[NonSerialized]
		private SerializedDbCommandBuildersHelper _commandFactory;

		public SyncronizeAction Action { get; set; }
		public long? RecordId { get; set; }

		public string TableName
		{
			get { return this._tableName; }
			set 
			{
				this._tableName = value;
				// Keeps the helper in step with the field; on first use the getter creates the
				// helper, which already sees the new value because the field is assigned before
				// it.
				this.CommandFactory.TableName = value;
			}
		}
		public string ReportTemplateName
		{
			get { return this._reportTemplateName; }
			set
			{
				this._reportTemplateName = value;
				this.CommandFactory.ReportTemplateName = value;
			}
		}

        public List<SerializedDbParam> ActionParams { get; set; }

		private SerializedDbCommandBuildersHelper CommandFactory
		{
			// The field is marked NonSerialized, so after deserialization it is null; the helper
			// is then rebuilt lazily from the restored names, without the setters having to run.
			get { return this._commandFactory ?? (this._commandFactory = new SerializedDbCommandBuildersHelper() { ReportTemplateName = ReportTemplateName, TableName = TableName }); }
		}

        public SerializedDbCommandBuilder()
        {
            this.ActionParams = new List<SerializedDbParam>();
        }

		public IDbCommand GetDbCommand( IDbConnection connection )
		{
			var command = connection.CreateCommand();

			List<SerializedDbParam> identityParams;
			List<SerializedDbParam> actionParams;
			// Identity parameters feed the WHERE clause and action parameters feed SET or VALUES;
			// both are added to the command, and placeholders are bound by name.
			GetQueryParams(out identityParams, out actionParams);
			command.CommandText = GetCommandText(TableName, Action, actionParams, identityParams);
			AddParameters(command, actionParams);
			AddParameters(command, identityParams);
			return command;
		}

		public static IDbCommand GetDbCommand( IDbConnection connection, string commandText )
		{
			var command = connection.CreateCommand();
			command.CommandText = commandText;
			return command;
		}

		public List<long> GetAllRecordsIdentity( IDbConnection connection, IDbTransaction transaction, Version databaseVersion )
		{
			var result = new List<long>();
			using( var command = connection.CreateCommand() )
			{
				command.Transaction = transaction;
				// The SELECT text depends on the database version, and the template name is always
				// passed as the TemplateName parameter.
				command.CommandText = CommandFactory.GetSelectAllItemsIdentityCommandText( databaseVersion );
				command.Parameters.Add( new SerializedDbParam( "TemplateName", ReportTemplateName ).ConvertToDbParam( command ) );

				using( var reader = command.ExecuteReader() )
				{
					while( reader != null && reader.Read() )
						result.Add( Convert.ToInt64( reader[ 0 ] ) );
				}
			}
			return result;
		}

		private void GetQueryParams( out List<SerializedDbParam> identityParams, out List<SerializedDbParam> actionParams )
		{
			identityParams = new List<SerializedDbParam>();
			// A copy is taken so that moving identity parameters out does not change ActionParams
			// itself.
			actionParams = new List<SerializedDbParam>( this.ActionParams );

			if( this.Action == SyncronizeAction.None )
				return;

			// With an Unknown action the identity columns come from the helper, and each one is
			// moved out of the action parameters by a case-insensitive name match.
			if( this.Action == SyncronizeAction.Unknown )
			{
				var identityFields = this.CommandFactory.GetTableIdentityFields();
				foreach( var field in identityFields )
				{
					var identityArg = actionParams.Find( par => string.Compare( par.Name, field, StringComparison.OrdinalIgnoreCase ) == 0 );
					identityParams.Add( identityArg );
					actionParams.Remove( identityArg );
				}
			}
			else
			{
				// Example: ActionParams {Id=5, Name="x"}, RecordId 7 and Update give identity
				// [Id=7] and action [Name="x"], so the text becomes "UPDATE [T] SET [Name] = @Name
				// WHERE [Id] = @Id".
				var identityArg = actionParams.Find( par => string.Compare( par.Name, "id", StringComparison.OrdinalIgnoreCase ) == 0 );
				if( identityArg == null )
				{
					var identityFields = this.CommandFactory.GetTableIdentityFields();
					// Without an "id" parameter, every identity column of the table is bound to
					// RecordId.
					identityParams.AddRange( identityFields.Select( field => new SerializedDbParam( field, this.RecordId ) ) );
				}
				else
				{
					actionParams.Remove( identityArg );
					// RecordId takes precedence over the value stored in the id parameter whenever
					// it is set.
					identityParams.Add( new SerializedDbParam( identityArg.Name, this.RecordId.HasValue ? (object)this.RecordId.Value : identityArg.Value ) );
				}
			}
		}

		public KeyValuePair<SyncronizeAction, int?> GetCommandAction( IDbConnection connection, IDbTransaction transaction, PackageType packageType )
		{
			using( var command = connection.CreateCommand() )
			{
				List<SerializedDbParam> identityParams;
				List<SerializedDbParam> actionParams;

				GetQueryParams(out identityParams, out actionParams);
				
				command.Transaction = transaction;
				// Only the identity parameters are bound, so the lookup selects the existing row
				// by its key.
				command.CommandText = CommandFactory.GetSelectConcreteItemCommandText();
				AddParameters( command, identityParams );

				using( var reader = command.ExecuteReader() )
				{
					if( reader != null && reader.Read() )
					{
						var id = (int)reader[ 0 ];
						var fileParams = actionParams.Select( param => new { param, paramValueArray = param.Value as byte[] } );
						// Byte arrays are compared element by element and other values with
						// object.Equals, each against the reader column of the same name.
						var changedParams = fileParams.Where( a => a.paramValueArray != null 
																	? !IsByteArrayEquals( a.paramValueArray, reader[a.param.Name] as byte[] ) 
																	: !Equals( reader[a.param.Name], a.param.Value ) );
						// Any() runs the deferred query here, while the reader is still open and
						// on the found row.
						var hasDataChanged = changedParams.Select( a => a.param ).Any();
						return hasDataChanged ? new KeyValuePair<SyncronizeAction, int?>(SyncronizeAction.Update, id) : new KeyValuePair<SyncronizeAction, int?>(SyncronizeAction.None, id);
					}
					else
					{
						// With no matching row the change becomes an Insert, and no id is
						// returned.
						return new KeyValuePair<SyncronizeAction, int?>(SyncronizeAction.Insert, null);
					}
				}
			}
		}

		public static bool IsByteArrayEquals( byte[] a, byte[] b )
		{
			if( a == null && b == null )
				return true;

			// Arrays of different length are unequal without their elements being checked; for
			// example [1,2] against [1,3] fails at index 1.
			if( a == null || b == null 
				|| a.Length != b.Length )
				return false;

			return !a.Where( (t, i) => t != b[i] ).Any();
		}

		private void AddParameters( IDbCommand command, List<SerializedDbParam> parameters)
		{
			// Each parameter is converted for the given command through SerializedCommandHelper
			// before it is added.
			parameters.ForEach(parameter => command.Parameters.Add(SerializedCommandHelper.ConvertToDbParam(parameter, command)));
		}

		private string GetCommandText(string tableName, SyncronizeAction action, IList<SerializedDbParam> actionParams, IEnumerable<SerializedDbParam> whereParams)
		{
			switch (action)
			{
				case SyncronizeAction.Insert:
					return GetInsertCommandText(tableName, actionParams);
				case SyncronizeAction.Update:
					// Updates filter on the identity parameters, the ones that GetDbCommand adds
					// after the action parameters.
					return GetUpdateCommandText(tableName, actionParams, whereParams);
				case SyncronizeAction.Delete:
					return GetDeleteCommandText(tableName, whereParams);
				default:
					// None and Unknown produce no SQL text, so GetDbCommand leaves CommandText
					// null for them.
					return null;
			}
		}

		private static string QuoteIdentifier(string name)
		{
			// Closing brackets are doubled, so "a]b" becomes "[a]]b]" and a null name becomes
			// "[]".
			return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
		}

		private static string ParameterPlaceholder(string name)
		{
			// Only letters, digits and the characters _ @ # $ are allowed; for example "Name"
			// gives "@Name", while "my name" throws ArgumentException.
			if (string.IsNullOrEmpty(name) || !name.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$'))
				throw new ArgumentException(string.Format("Invalid parameter name: {0}", name));
			return "@" + name;
		}

		private string GetDeleteCommandText(string tableName, IEnumerable<SerializedDbParam> whereParams)
		{
			return string.Format("DELETE FROM {0} WHERE {1}", QuoteIdentifier(tableName), GetWhereClause(whereParams));
		}

		private string GetWhereClause(IEnumerable<SerializedDbParam> parameters)
		{
			return GetClause(" AND ", parameters);
		}

		private string GetUpdateClause(IEnumerable<SerializedDbParam> parameters)
		{
			return GetClause(", ", parameters);
		}

		private string GetClause(string separator, IEnumerable<SerializedDbParam> parameters)
		{
			// Each part takes the form "[Name] = @Name"; the parts are joined with " AND " for
			// WHERE and with ", " for SET.
			return string.Join(separator,
							   parameters.Select(
								   (SerializedDbParam parameter) => QuoteIdentifier(parameter.Name) + " = " + ParameterPlaceholder(parameter.Name)).ToArray());
		}

		private string GetInsertFields(IEnumerable<SerializedDbParam> parameters)
		{
			return string.Join(", ", parameters.Select((SerializedDbParam parameter) => QuoteIdentifier(parameter.Name)).ToArray());
		}

		private string GetInsertValues(IEnumerable<SerializedDbParam> parameters)
		{
			return string.Join(", ", parameters.Select((SerializedDbParam parameter) => ParameterPlaceholder(parameter.Name)).ToArray());
		}

		private string GetUpdateCommandText(string tableName, IEnumerable<SerializedDbParam> actionParams, IEnumerable<SerializedDbParam> whereParams)
		{
			return string.Format("UPDATE {0} SET {1} WHERE {2}", QuoteIdentifier(tableName), GetUpdateClause(actionParams), GetWhereClause(whereParams));
		}

		private string GetInsertCommandText(string tableName, IList<SerializedDbParam> actionParams)
		{
			// Columns and placeholders come from the same list in the same order, so they line up
			// one to one, as in "INSERT INTO [T] ([A], [B]) VALUES (@A, @B)".
			return string.Format("INSERT INTO {0} ({1}) VALUES ({2})", QuoteIdentifier(tableName), GetInsertFields(actionParams), GetInsertValues(actionParams));
		}
	}
}
