/*
 * Applies one database update, chosen by its DbUpdateType. An executable is written to a temp file
 * and run. An SQL script is split into statements that execute one by one. A binary file is
 * deserialized into either a list of commands or a report template package. UpdateTemplate
 * packages are skipped when the file's SHA-1 hash equals the checksum stored for that template in
 * [InstalledTemplates], and the hash is written there after they are applied.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using PatchManager.Core.DbUpdater.SerializationContainers;

namespace PatchManager.Core.DbUpdater
{
    public class UpdateFactory
    {
        /// <summary>
        /// Any script whose UpdateFilePath contains this text anywhere runs with failing statements
        /// skipped instead of aborting the update. The match is case-sensitive.
        /// </summary>
        const string NonCriticalSuffix = "non_critical";
        private readonly string _databasePath;
        private readonly string _connectionString;
        private readonly IJetQueryMacroReplacer _jetQueryMacroReplacer;

        public UpdateFactory(string databasePath, string connectionString, IJetQueryMacroReplacer jetQueryMacroReplacer)
        {
            _databasePath = databasePath;
            _connectionString = connectionString;
            _jetQueryMacroReplacer = jetQueryMacroReplacer;
        }

        private void UpdateFromExecutable(UpdateInfo updateInfo)
        {
            // The temp file is deleted when this block ends, which is after the process has
            // exited.
            using (var tempFile = updateInfo.PrepareTempFile())
            {
                // GetDirectoryName returns null for a root path, so the working directory falls
                // back to an empty string.
                var processStart = new ProcessStartInfo(tempFile.FileName)
                {
                    WorkingDirectory = Path.GetDirectoryName(tempFile.FileName) ?? String.Empty,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                using (var process = Process.Start(processStart))
                {
                    // The output is read to its end first, so a tool that fills the pipe does not
                    // block before it exits.
                    process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    if (!process.HasExited)
                        return;
                    // A nonzero exit code is the only failure signal, and the captured output is
                    // discarded.
                    if (process.ExitCode != 0)
                        throw new LogicException(string.Format("Помилка при оновленні бази даних \"{0}\" за допомогою допоміжної утиліти: \"{1}\".", _databasePath, updateInfo.UpdateFilePath));
                }
            }
        }

        /// <summary>
        /// Macros are replaced first. The text is then split after every semicolon that ends a line
        /// and at every blank line, and the semicolon stays with its statement. Example:
        /// "A;\r\nB\r\n\r\nC" becomes "A;", "B" and "C". A blank line made of bare "\n\n" does not
        /// split.
        /// </summary>
        private static IEnumerable<String> GetScripts(UpdateInfo updateInfo, IJetQueryMacroReplacer jetQueryMacroReplacer)
        {
            var scripts = GetStringFromUTFFileData(updateInfo);
            var macrosReplaced = jetQueryMacroReplacer.ReplaceMacro(scripts);
            return macrosReplaced.Replace(";\r\n", ";~~~~~").Replace(";\n", ";~~~~~").Split(new[] { "~~~~~", "\r\n\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Decodes as UTF-8 unless a byte order mark names another encoding. The mark itself is not
        /// part of the result.
        /// </summary>
        private static string GetStringFromUTFFileData(UpdateInfo updateInfo)
        {
            using (var stream = new MemoryStream(updateInfo.UpdateFileData))
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 1024))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Public entry point that passes an EmptyJetQueryMacroReplacer instead of a factory's
        /// replacer.
        /// </summary>
        public static void UpdateFromScript(IDbConnection connection, UpdateInfo updateInfo)
        {
            UpdateFromScript(connection, updateInfo, new EmptyJetQueryMacroReplacer());
        }

        internal static void UpdateFromScript(IDbConnection connection, UpdateInfo updateInfo, IJetQueryMacroReplacer jetQueryMacroReplacer)
        {
            if (connection == null) throw new ArgumentNullException("connection");

            string[] commands;
            try
            {
                // Statements are trimmed and empty ones dropped. A failure in decoding, macro
                // replacement or splitting is reported as a parse error before any statement runs.
                commands = GetScripts(updateInfo, jetQueryMacroReplacer)
                    .Select(script => script.Trim())
                    .Where(script => !String.IsNullOrEmpty(script))
                    .ToArray();
            }
            catch (Exception ex)
            {
                throw new LogicException(ResultCode.DatabaseUpdateFileParseError, String.Format("Не вдалося виконати розбір файлу оновлення бази даних \"{0}\".", updateInfo), ex);
            }
            // UpdateFilePath must not be null here, and the Contains test is ordinal and
            // case-sensitive.
            bool isCritical = !updateInfo.UpdateFilePath.Contains(NonCriticalSuffix);
            UpdateFromSqlCommands(connection, commands, isCritical);
        }

        /// <summary>
        /// Opens the connection if needed and leaves it open for the caller to dispose. Statements
        /// run one at a time with no transaction, so after a failure in critical mode the earlier
        /// statements stay applied. In non-critical mode each failure is ignored and the next
        /// statement runs.
        /// </summary>
        private static void UpdateFromSqlCommands(IDbConnection connection, IEnumerable<String> commands, bool isCritical = true)
        {
            if (connection == null) throw new ArgumentNullException("connection");

            var commandText = String.Empty;
            try
            {
                if (connection.State != ConnectionState.Open)
                    connection.Open();
                foreach (var cmd in commands)
                {
                    // Kept outside the inner try so that the wrapping LogicException can name the
                    // statement that failed. It is still empty when opening the connection fails.
                    commandText = cmd;
                    try
                    {
                        using (var dbCommand = DbCommandHelper.CreateCommand(connection, commandText))
                            dbCommand.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                        if(isCritical)
                            throw;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new LogicException(ResultCode.DatabaseSqlUpdateError, String.Format("Помилка при оновленні бази даних за допомогою SQL скрипту \"{0}\".", commandText), ex);
            }
            finally
            {
                GC.Collect();
            }
        }

        public void ApplyPatch(UpdateInfo file)
        {
            // Any other DbUpdateType value is ignored without error. Each script or serialized
            // update gets its own OleDb connection, which is disposed when the update finishes.
            switch (file.DbUpdateType)
            {
                case DbUpdateType.Executable:
                    UpdateFromExecutable(file);
                    break;
                case DbUpdateType.SqlScript:
                    using (var connection = new OleDbConnection(_connectionString))
                        UpdateFromScript(connection, file, _jetQueryMacroReplacer);
                    break;
                case DbUpdateType.SerializedFile:
                    using (var connection = new OleDbConnection(_connectionString))
                        UpdateFromSerializedFile(connection, file, false, null);
                    break;
            }
        }

        public static void UpdateFromSerializedFile(IDbConnection connection, UpdateInfo update, bool force, IDbTransaction transaction)
        {
            if (connection == null) throw new ArgumentNullException("connection");

            object deserializedObj;
            try
            {
                using (var memStream = new MemoryStream(update.UpdateFileData))
                {
                    // NamespacesNamesFixSerializationBinder chooses the type for each stored type
                    // name. Any deserialization failure is reported as a parse error.
                    var binaryFormatter = new BinaryFormatter { Binder = new NamespacesNamesFixSerializationBinder() };
                    deserializedObj = binaryFormatter.Deserialize(memStream);
                }
            }
            catch (Exception ex)
            {
                throw new LogicException(ResultCode.DatabaseUpdateFileParseError, String.Format("Не вдалося виконати розбір файлу оновлення бази даних \"{0}\".", update), ex);
            }
            try
            {
                // The file holds one of two shapes. Any other deserialized object is ignored
                // without error.
                var commands = deserializedObj as List<SerializedDbCommand>;
                if (commands != null)
                {
                    UpdateFromSerializedDBCommandList(connection, commands);
                }
                else
                {
                    var pack = deserializedObj as SerializedReportTemplatePackage;
                    if (pack != null)
                    {
                        // SHA-1 over the raw file bytes, so any byte difference in the file makes
                        // an UpdateTemplate package apply again.
                        var hash = GetHash(update);
                        if (IsPackageNeedApply(connection, force, pack, hash, transaction))
                        {
                            // When no transaction is passed, the package commits its own
                            // transaction before the checksum is written below, and that write
                            // runs outside it.
                            UpdateFromReportTemplatePack(connection, pack, transaction);

                            // Only UpdateTemplate records a checksum. DeleteTemplate removes the
                            // row, and other types leave [InstalledTemplates] unchanged.
                            switch (pack.Type)
                            {
                                case PackageType.UpdateTemplate:
                                    WriteReportTemplatePackCrc(hash, pack, connection, transaction);
                                    break;
                                case PackageType.DeleteTemplate:
                                    DeleteReportTemplatePackCrc(pack, connection, transaction);
                                    break;
                            }
                        }
                    }
                }
            }
            catch (NotSupportedException ex)
            {
                // NotSupportedException carries a readable message, such as the version mismatch
                // from CheckVersionDatabase, so its text is appended. Other exceptions are only
                // chained as inner exceptions.
                throw new LogicException(ResultCode.DatabaseBinaryUpdateError, String.Format("Помилка при оновленні бази даних за допомогою бінарного файлу \"{0}\".", update) + Environment.NewLine + ex.Message, ex);
            }
            catch (Exception ex)
            {
                throw new LogicException(ResultCode.DatabaseBinaryUpdateError, String.Format("Помилка при оновленні бази даних за допомогою бінарного файлу \"{0}\".", update), ex);
            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// Runs each command in list order on an open connection, with no transaction, and leaves
        /// the connection open.
        /// </summary>
        private static void UpdateFromSerializedDBCommandList(IDbConnection connection, IEnumerable<SerializedDbCommand> serializedDBCommandList)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            if (serializedDBCommandList == null) throw new ArgumentNullException("serializedDBCommandList");

            if (connection.State != ConnectionState.Open)
                connection.Open();

            foreach (var serializedDbCmd in serializedDBCommandList)
            {
                using (var command = SerializedCommandHelper.GetDbCommand(serializedDbCmd, connection))
                    command.ExecuteNonQuery();
            }
        }

        private static void UpdateFromReportTemplatePack(IDbConnection connection, SerializedReportTemplatePackage package, IDbTransaction transaction)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            if (package == null) throw new ArgumentNullException("package");

            package.ApplyPackage(connection, transaction);
        }

        /// <summary>
        /// A force flag always applies the package, and so does any type other than UpdateTemplate.
        /// An UpdateTemplate applies only when no checksum is stored for its name or the stored one
        /// differs.
        /// </summary>
        private static bool IsPackageNeedApply(IDbConnection connection, bool force, SerializedReportTemplatePackage pack, byte[] crc, IDbTransaction transaction)
        {
            return force || pack.Type != PackageType.UpdateTemplate || HashNotEqualsWithSavedInDatabase(crc, pack, connection, transaction);
        }

        /// <summary>
        /// Removing the row means the next UpdateTemplate package with this name applies whatever
        /// its hash.
        /// </summary>
        private static void DeleteReportTemplatePackCrc(SerializedReportTemplatePackage pack, IDbConnection connection, IDbTransaction transaction)
        {
            if (connection.State != ConnectionState.Open)
                connection.Open();

            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = "DELETE FROM [InstalledTemplates] WHERE Name = @Name";
                cmd.Parameters.Add(new OleDbParameter("Name", pack.TemplateName));
                cmd.ExecuteNonQuery();
            }
        }
        private static void WriteReportTemplatePackCrc(byte[] hash, SerializedReportTemplatePackage pack, IDbConnection connection, IDbTransaction transaction)
        {
            if (connection.State != ConnectionState.Open)
                connection.Open();

            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                // ExecuteScalar returns null when no row matches, which selects INSERT. An
                // existing row selects UPDATE.
                cmd.CommandText = "SELECT 1 FROM [InstalledTemplates] WHERE Name = @Name";
                cmd.Parameters.Add(new OleDbParameter("Name", pack.TemplateName));
                cmd.CommandText = cmd.ExecuteScalar() != null
                                             ? "UPDATE [InstalledTemplates] SET [CheckSum] = @CheckSum WHERE Name = @Name"
                                             : "INSERT INTO [InstalledTemplates] ([CheckSum], [Name]) VALUES (@CheckSum, @Name)";
                // The statement has changed, so the parameters are rebuilt. OleDb binds parameters
                // by position, and both statements use @CheckSum before @Name, matching the order
                // they are added here.
                cmd.Parameters.Clear();
                cmd.Parameters.Add(new OleDbParameter("CheckSum", hash));
                cmd.Parameters.Add(new OleDbParameter("Name", pack.TemplateName));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns true when no row exists for the name. A row with a NULL CheckSum gives DBNull,
        /// and the cast to byte[] then throws.
        /// </summary>
        private static bool HashNotEqualsWithSavedInDatabase(byte[] hash, SerializedReportTemplatePackage pack, IDbConnection connection, IDbTransaction transaction)
        {
            if (connection.State != ConnectionState.Open)
                connection.Open();

            using (var getHashCmd = connection.CreateCommand())
            {
                getHashCmd.Transaction = transaction;
                getHashCmd.CommandText = "SELECT [CheckSum] FROM [InstalledTemplates] WHERE Name = @Name";
                getHashCmd.Parameters.Add(new OleDbParameter("Name", pack.TemplateName));
                var savedHash = getHashCmd.ExecuteScalar();
                if (savedHash == null)
                    return true;

                return !SerializedDbCommandBuilder.IsByteArrayEquals(hash, (byte[])savedHash);
            }
        }

        /// <summary>
        /// Produces the 20-byte SHA-1 digest that is stored in [InstalledTemplates].[CheckSum].
        /// </summary>
        private static byte[] GetHash(UpdateInfo update)
        {
            var sha1CryptoService = new SHA1CryptoServiceProvider();
            return sha1CryptoService.ComputeHash(update.UpdateFileData);
        }
    }
}
