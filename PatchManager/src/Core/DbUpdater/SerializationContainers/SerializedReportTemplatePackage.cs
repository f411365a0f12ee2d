/*
 * Applies a serialized report template package to a database. ApplyPackage first checks that the
 * [Version] string in [System] exactly matches one entry of DatabaseVersion. It then dispatches on
 * Type to delete a template, synchronize the template tables or synchronize other tables, and then
 * does the same for each direct sub-package. Synchronization works per command builder. Each
 * builder is analysed against the database to set its Action and RecordId. Inserts and updates run
 * first, in table order, and deletes run last, in reverse table order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace PatchManager.Core.DbUpdater.SerializationContainers
{
    [Serializable]
    public class SerializedReportTemplatePackage
    {
        /// <summary>
        /// Cache for MaxDatabaseVersion. It is marked NonSerialized, so it is not stored in the
        /// package file and is rebuilt from DatabaseVersion after deserialization.
        /// </summary>
        [NonSerialized]
        private Version _maxDbVersion;

        public string TemplateName { get; set; }

        public PackageType Type { get; set; }

        public string[] DatabaseVersion { get; set; }

        public Version MaxDatabaseVersion
        {
            get
            {
                // Parses every entry with Version and keeps the largest, comparing components as
                // numbers: {"1.2", "1.10"} gives 1.10 because 10 > 2, where a string comparison
                // would pick 1.2. An entry that Version cannot parse throws here.
                return _maxDbVersion ?? (_maxDbVersion = DatabaseVersion.Select(v => new Version(v)).Max());
            }
        }

        /// <summary>
        /// ApplySubPackages applies only direct sub-packages, after this package's own commands.
        /// Their own SubPackages are not visited, and their DatabaseVersion is not checked against
        /// the database.
        /// </summary>
        public SerializedReportTemplatePackage[] SubPackages { get; set; }

        /// <summary>
        /// These builders are changed during application: AnalyzeCommandsActions writes Action and
        /// RecordId back into them.
        /// </summary>
        public List<SerializedDbCommandBuilder> Commands { get; set; }

        public void ApplyPackage(IDbConnection connection, IDbTransaction transaction)
        {
            // Remembered so that the finally block closes the connection only when this method was
            // the one that opened it.
            ConnectionState prevState = connection.State;

            if (prevState != ConnectionState.Open)
                connection.Open();
            try
            {
                // Runs before any change, so a version mismatch throws NotSupportedException with
                // nothing written. It uses the caller's transaction when there is one, and none
                // otherwise.
                CheckVersionDatabase(connection, DatabaseVersion, transaction);
                // Without a caller transaction, the method owns one at ReadCommitted and commits
                // it only after both this package and its sub-packages succeed. An exception
                // before Commit leaves it disposed and uncommitted. With a caller transaction,
                // committing is left to the caller.
                if (transaction == null)
                {
                    using (transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
                    {
                        ApplyPackageByType(connection, transaction);
                        ApplySubPackages(connection, transaction);
                        transaction.Commit();
                    }
                }
                else
                {
                    ApplyPackageByType(connection, transaction);
                    ApplySubPackages(connection, transaction);
                }
            }
            finally
            {
                // Close errors are swallowed so that they cannot replace an exception already
                // leaving the try block.
                if (prevState != ConnectionState.Open && connection.State != ConnectionState.Closed)
                    try
                    {
                        connection.Close();
                    }
                    catch
                    {}
            }
        }

        /// <summary>
        /// Calls ApplyPackageByType rather than ApplyPackage, so sub-packages share this connection
        /// and transaction and skip the version check.
        /// </summary>
        private void ApplySubPackages(IDbConnection connection, IDbTransaction transaction)
        {
            if (SubPackages == null)
                return;

            foreach (var p in SubPackages)
                p.ApplyPackageByType(connection, transaction);
        }

        private void ApplyPackageByType(IDbConnection connection, IDbTransaction transaction)
        {
            // Container packages do nothing here. Any type not listed throws
            // NotSupportedException, whose message UpdateFactory appends to its own error text.
            switch (Type)
            {
                case PackageType.DeleteTemplate:
                    ExecuteDeletePackageCommands(connection, transaction);
                    break;
                case PackageType.UpdateTemplate:
                    ExecuteUpdateTemplateCommands(connection, transaction);
                    break;
                case PackageType.SyncOtherTables:
                    ExecuteSyncronizeOtherTablesPackage(connection, transaction);
                    break;
                case PackageType.Container:
                    //It does not contain template
                    break;
                default:
                    throw new NotSupportedException(Type.ToString());
            }
        }

        /// <summary>
        /// Reads the [Version] value from [System] and requires an exact, case-sensitive ordinal
        /// match with one of the needed versions, so "1.10" does not match "1.10.0". A NULL version
        /// fails the check, and the message lists every accepted version beside the current one.
        /// </summary>
        private void CheckVersionDatabase(IDbConnection connection, string[] neededDatabaseVersions, IDbTransaction transaction)
        {
            using (var checkDbVersionCommand = SerializedDbCommandBuilder
                .GetDbCommand(connection, "SELECT [Version] FROM [System]"))
            {
                if (transaction != null)
                    checkDbVersionCommand.Transaction = transaction;

                var currentVersion = checkDbVersionCommand.ExecuteScalar();
                var validDatabase = neededDatabaseVersions.Any(neededDatabaseVersion => String.CompareOrdinal(currentVersion as String, neededDatabaseVersion) == 0);

                if (currentVersion is DBNull || !validDatabase)
                    throw new NotSupportedException(String.Format("Даний пакет може бути застосовано тільки до БД версії(й) '{0}', поточна версія БД: '{1}'",
                                                                  String.Join(", ", neededDatabaseVersions),
                                                                  currentVersion));
            }
        }

        /// <summary>
        /// Only builders whose Action is still Unknown are analysed. Builders already marked Delete
        /// are set aside unanalysed, and builders already marked with any other action land in
        /// neither list and never run. Inserts and updates run in GetAllTables order, then deletes
        /// run in GetRevertedSyncAfterReportTemplatesTables order.
        /// </summary>
        private void ExecuteSyncronizeOtherTablesPackage(IDbConnection connection, IDbTransaction transaction)
        {
            var syncCmds = Commands.FindAll(cmd => cmd.Action == SyncronizeAction.Unknown);
            var deleteCmds = Commands.FindAll(cmd => cmd.Action == SyncronizeAction.Delete);
            AnalyzeCommandsActions(syncCmds, connection, transaction);

            var insertOrUpdateCmds = syncCmds.FindAll(c => c.Action == SyncronizeAction.Insert || c.Action == SyncronizeAction.Update);

            ExecuteInsertOrUpdateCommands(connection, transaction, insertOrUpdateCmds);
            ExecuteDeleteOtherTablesCommands(connection, transaction, deleteCmds);
        }

        /// <summary>
        /// For template tables, inserts and updates run table by table inside
        /// ExecuteSyncronizeCommands. The deletes it collects run afterwards, in reverse table
        /// order.
        /// </summary>
        private void ExecuteUpdateTemplateCommands(IDbConnection connection, IDbTransaction transaction)
        {
            var deleteCommands = ExecuteSyncronizeCommands(connection, transaction);
            ExecuteDeleteCommands(connection, transaction, deleteCommands);
        }

        /// <summary>
        /// The delete statements come from the helper for this template name and
        /// MaxDatabaseVersion. Each statement gets the template name as its only parameter and runs
        /// in the package transaction.
        /// </summary>
        private void ExecuteDeletePackageCommands(IDbConnection connection, IDbTransaction transaction)
        {
            var commands = SerializedDbCommandBuildersHelper.GetDeleteTemplateCommands(TemplateName, MaxDatabaseVersion);
            foreach (var commandText in commands)
            {
                using (var command = SerializedDbCommandBuilder.GetDbCommand(connection, commandText))
                {
                    command.Transaction = transaction;
                    command.Parameters.Add(new SerializedDbParam("TemplateName", TemplateName).ConvertToDbParam(command));
                    command.ExecuteNonQuery();
                }
            }
        }
        
        /// <summary>
        /// The query is lazy, so each table is analysed only when the loop reaches it, after the
        /// inserts and updates of every earlier table in GetTables have run on the same
        /// transaction. Deletes are not run here but returned, so that all of them run after every
        /// insert and update.
        /// </summary>
        private List<SerializedDbCommandBuilder> ExecuteSyncronizeCommands(IDbConnection connection, IDbTransaction transaction)
        {
            List<SerializedDbCommandBuilder> deleteCommands = new List<SerializedDbCommandBuilder>();
            foreach (var actionsWithRecordsIdentity in
                SerializedDbCommandBuildersHelper.GetTables()
                    .Select(tableName => new
                                             {
                                                 tableName,
                                                 sCommands = GetCommandsForTable(Commands, tableName)
                                             })
                    .Select(a => GetSyncronizeActions(a.sCommands, connection, transaction, a.tableName)))
            {
                // Builders with any other Action are neither executed here nor returned.
                foreach (var action in actionsWithRecordsIdentity.FindAll(action => action.Action == SyncronizeAction.Insert || action.Action == SyncronizeAction.Update))
                {
                    using (var command = action.GetDbCommand(connection))
                    {
                        command.Transaction = transaction;
                        command.ExecuteNonQuery();
                    }
                }
                deleteCommands.AddRange(actionsWithRecordsIdentity.FindAll(action => action.Action == SyncronizeAction.Delete));
            }
            return deleteCommands;
        }

        /// <summary>
        /// Walks the tables in GetRevertedTablesForDelete order and runs the delete builders of
        /// each one. A builder whose TableName is not in that list never runs.
        /// </summary>
        private void ExecuteDeleteCommands(IDbConnection connection, IDbTransaction transaction, List<SerializedDbCommandBuilder> deleteCommands)
        {
            if (deleteCommands.Count == 0)
                return;
            foreach (var command in SerializedDbCommandBuildersHelper.GetRevertedTablesForDelete()
                                                                     .SelectMany(tableName => GetCommandsForTable(deleteCommands, tableName)))
            {
                using (var dbCommand = command.GetDbCommand(connection))
                {
                    dbCommand.Transaction = transaction;
                    dbCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Works the same as ExecuteDeleteCommands, but the table order comes from
        /// GetRevertedSyncAfterReportTemplatesTables.
        /// </summary>
        private void ExecuteDeleteOtherTablesCommands(IDbConnection connection, IDbTransaction transaction,
            List<SerializedDbCommandBuilder> deleteCommands)
        {
            if (deleteCommands.Count == 0)
                return;

            foreach (var command in SerializedDbCommandBuildersHelper.GetRevertedSyncAfterReportTemplatesTables()
                .SelectMany(tableName => GetCommandsForTable(deleteCommands, tableName)))
            {
                using (var dbCommand = command.GetDbCommand(connection))
                {
                    dbCommand.Transaction = transaction;
                    dbCommand.ExecuteNonQuery();
                }
            }
        }


        /// <summary>
        /// Table order comes from GetAllTables. Within one table, builders keep their order in the
        /// list.
        /// </summary>
        private void ExecuteInsertOrUpdateCommands(IDbConnection connection, IDbTransaction transaction, List<SerializedDbCommandBuilder> commands)
        {
            if (commands.Count == 0)
                return;

            foreach (var command in SerializedDbCommandBuildersHelper.GetAllTables()
                .SelectMany(tableName => GetCommandsForTable(commands, tableName)))
            {
                using (var dbCommand = command.GetDbCommand(connection))
                {
                    dbCommand.Transaction = transaction;
                    dbCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Matches TableName by exact, case-sensitive string equality.
        /// </summary>
        private static List<SerializedDbCommandBuilder> GetCommandsForTable(List<SerializedDbCommandBuilder> commands, string tableName)
        {
            return commands.FindAll(command => command.TableName == tableName);
        }

        /// <summary>
        /// GetCommandAction decides, against the current database and this package's Type, what the
        /// builder must do. The pair's Key becomes Action and its Value becomes the id of the
        /// matching record.
        /// </summary>
        private void AnalyzeCommandsActions(IEnumerable<SerializedDbCommandBuilder> commands, IDbConnection connection, IDbTransaction transaction)
        {
            foreach (var command in commands)
            {
                var commandActionWithRecId = command.GetCommandAction(connection, transaction, Type);
                command.Action = commandActionWithRecId.Key;
                command.RecordId = commandActionWithRecId.Value;
            }
        }

        /// <summary>
        /// An empty command list returns an empty result, so a table with no builders gets no
        /// deletes and keeps all its rows. Otherwise, every record id in the table for
        /// MaxDatabaseVersion that no builder's RecordId equals becomes a new Delete builder.
        /// Example: the table holds ids A, B and C, and the builders resolve to A and D, so Deletes
        /// for B and C are added. Deletes come first in the result, followed by the analysed
        /// builders.
        /// </summary>
        private List<SerializedDbCommandBuilder> GetSyncronizeActions(List<SerializedDbCommandBuilder> commands, IDbConnection connection, IDbTransaction transaction, string tableName)
        {
            var rez = new List<SerializedDbCommandBuilder>();

            if (commands.Count == 0)
                return rez;

            AnalyzeCommandsActions(commands, connection, transaction);

            var recordsIds = commands[0].GetAllRecordsIdentity(connection, transaction, MaxDatabaseVersion);
            rez.AddRange(
                from existingRecord in recordsIds
                where !commands.Exists(command => command.RecordId == existingRecord)
                select new SerializedDbCommandBuilder
                {
                    Action = SyncronizeAction.Delete,
                    RecordId = existingRecord,
                    TableName = tableName
                });
            rez.AddRange(commands);

            return rez;
        }
    }
}
