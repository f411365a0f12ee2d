// Stand-in for the Jet OLE DB provider's command (see OleDbConnection.cs). It turns Jet's SQL into
// SQLite's: each @name placeholder takes the next parameter whatever its name, extra parameters stay
// unused, [;DATABASE=path]. names a table of another database file, and integers come back as
// Int32, since Jet has no 64-bit integers.
using System.Collections;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    internal class OleDbCommand : IDbCommand
    {
        /// <summary>
        /// String literals and bracketed names are kept; the other group is a placeholder.
        /// </summary>
        private static readonly Regex s_placeholderRegex = new Regex(@"'(?:[^']|'')*'|\[[^\]]*\]|(@[\w@#$]+)");
        private static readonly Regex s_remoteDatabaseRegex = new Regex(@"\[;DATABASE=([^\]]*)\]\.", RegexOptions.IgnoreCase);

        private OleDbConnection _connection;
        private readonly OleDbParameterCollection _parameters = new OleDbParameterCollection();

        public OleDbCommand(OleDbConnection connection)
        {
            _connection = connection;
            CommandType = CommandType.Text;
        }

        public IDbConnection Connection
        {
            get { return _connection; }
            set { _connection = (OleDbConnection)value; }
        }

        public IDbTransaction Transaction { get; set; }
        public string CommandText { get; set; }
        public int CommandTimeout { get; set; }
        public CommandType CommandType { get; set; }
        public UpdateRowSource UpdatedRowSource { get; set; }

        public IDataParameterCollection Parameters
        {
            get { return _parameters; }
        }

        public IDbDataParameter CreateParameter()
        {
            return new OleDbParameter();
        }

        public void Prepare()
        {
        }

        public void Cancel()
        {
        }

        /// <summary>
        /// The SQLite command for the current text and parameters.
        /// </summary>
        private SqliteCommand CreateSqliteCommand()
        {
            var commandText = s_remoteDatabaseRegex.Replace(CommandText, match => _connection.GetAttachedDatabaseAlias(match.Groups[1].Value) + ".");
            var placeholderCount = 0;
            commandText = s_placeholderRegex.Replace(commandText, match =>
            {
                if (!match.Groups[1].Success)
                {
                    return match.Value;
                }
                placeholderCount++;
                return "?";
            });
            var command = new SqliteCommand(commandText, _connection.SqliteConnection, (SqliteTransaction)Transaction);
            foreach (IDataParameter parameter in _parameters.Cast<IDataParameter>().Take(placeholderCount))
            {
                command.Parameters.Add(new SqliteParameter { Value = parameter.Value ?? DBNull.Value });
            }
            return command;
        }

        private static object ToJetValue(object value)
        {
            return value is long ? Convert.ToInt32(value) : value;
        }

        public int ExecuteNonQuery()
        {
            using (var command = CreateSqliteCommand())
            {
                return command.ExecuteNonQuery();
            }
        }

        public object ExecuteScalar()
        {
            using (var command = CreateSqliteCommand())
            {
                return ToJetValue(command.ExecuteScalar());
            }
        }

        public IDataReader ExecuteReader()
        {
            return ExecuteReader(CommandBehavior.Default);
        }

        /// <summary>
        /// The rows are read into a table first, so their integers can be given as Int32.
        /// </summary>
        public IDataReader ExecuteReader(CommandBehavior behavior)
        {
            var table = new DataTable();
            using (var command = CreateSqliteCommand())
            using (var reader = command.ExecuteReader(behavior))
            {
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    table.Columns.Add(reader.GetName(i), typeof(object));
                }
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    table.Rows.Add(values.Select(ToJetValue).ToArray());
                }
            }
            return table.CreateDataReader();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The parameters of an OleDbCommand, in the order they bind.
    /// </summary>
    internal class OleDbParameterCollection : ArrayList, IDataParameterCollection
    {
        public object this[string parameterName]
        {
            get { return this[IndexOf(parameterName)]; }
            set { this[IndexOf(parameterName)] = value; }
        }

        public bool Contains(string parameterName)
        {
            return IndexOf(parameterName) >= 0;
        }

        public int IndexOf(string parameterName)
        {
            for (var i = 0; i < Count; i++)
            {
                if (((IDataParameter)this[i]).ParameterName == parameterName)
                {
                    return i;
                }
            }
            return -1;
        }

        public void RemoveAt(string parameterName)
        {
            RemoveAt(IndexOf(parameterName));
        }
    }
}
