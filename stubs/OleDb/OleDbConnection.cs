// Stand-in for the Jet OLE DB provider's connection (System.Data.OleDb.OleDbConnection), which Mono
// does not implement and no Jet engine runs on Linux. The database files are SQLite files at the
// configured .mdb paths; the work is done with Mono.Data.Sqlite. Compiled into PatchManager when
// not building on Windows.
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    /// <summary>
    /// A connection to the database file named by the connection string's Data Source.
    /// </summary>
    internal class OleDbConnection : IDbConnection
    {
        private const string AttachedDatabaseAliasFormat = "jet_db{0}";

        private readonly SqliteConnection _connection;
        private readonly Dictionary<string, string> _attachedDatabases = new Dictionary<string, string>();

        public OleDbConnection(string connectionString)
        {
            ConnectionString = connectionString;
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = ToLocalPath((string)builder["Data Source"]) }.ConnectionString);
        }

        /// <summary>
        /// The configured paths may use Windows separators.
        /// </summary>
        internal static string ToLocalPath(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }

        internal SqliteConnection SqliteConnection
        {
            get { return _connection; }
        }

        /// <summary>
        /// The schema name under which another database file is attached, as Jet reaches it with
        /// [;DATABASE=path]; SQLite attaches no file inside a transaction.
        /// </summary>
        internal string GetAttachedDatabaseAlias(string databasePath)
        {
            string alias;
            if (!_attachedDatabases.TryGetValue(databasePath, out alias))
            {
                alias = string.Format(AttachedDatabaseAliasFormat, _attachedDatabases.Count);
                using (var command = new SqliteCommand("ATTACH DATABASE @Path AS " + alias, _connection))
                {
                    command.Parameters.Add(new SqliteParameter("@Path", ToLocalPath(databasePath)));
                    command.ExecuteNonQuery();
                }
                _attachedDatabases.Add(databasePath, alias);
            }
            return alias;
        }

        public string ConnectionString { get; set; }

        public int ConnectionTimeout
        {
            get { return _connection.ConnectionTimeout; }
        }

        public string Database
        {
            get { return _connection.Database; }
        }

        public ConnectionState State
        {
            get { return _connection.State; }
        }

        public IDbTransaction BeginTransaction()
        {
            return _connection.BeginTransaction();
        }

        public IDbTransaction BeginTransaction(IsolationLevel il)
        {
            return _connection.BeginTransaction(il);
        }

        public void ChangeDatabase(string databaseName)
        {
            _connection.ChangeDatabase(databaseName);
        }

        public void Close()
        {
            _connection.Close();
            _attachedDatabases.Clear();
        }

        public IDbCommand CreateCommand()
        {
            return new OleDbCommand(this);
        }

        public void Open()
        {
            _connection.Open();
        }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }
}
