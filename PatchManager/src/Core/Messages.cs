/*
 * Holds the Ukrainian user-facing error texts of the updater and maps each result code to one of
 * them. GetMessageByResultCode returns the raw constant, so the texts with {0} or {1} placeholders
 * still need string.Format by the caller, with the file, directory, database or version they name.
 * Success yields an empty string, and any code without a case yields the generic unknown-error
 * text.
 */
namespace PatchManager.Core
{
    internal static class Messages
    {
        /// <summary>
        /// Fallback text for any result code that the switch below does not list, including integer
        /// values cast to ResultCode that have no case.
        /// </summary>
        public const string UnknownError = "Невідома помилка.";
        /// <summary>
        /// Reports that no record of the install folder was found, unlike the next text, which
        /// reports that the folder itself is missing.
        /// </summary>
        public const string UninstallRegKeyNullError = "Не знайдено даних про папку, у яку встановлено програму.";
        public const string InstallPathNotFoundError = "Не знайдено папку, у яку встановлено програму.";
        public const string UpdateVersionParseError = "Помилка при отриманні даних про версію оновлення.";
        /// <summary>
        /// Fits a missing update version, whereas the text above fits a version that is present but
        /// cannot be parsed.
        /// </summary>
        public const string UpdateVersionIsEmpty = "Не вказано версію оновлення.";
        public const string DatabaseNotFound = "Не знайдено базу даних для виконання оновлення.";
        public const string UserIsNotAdministrator = "У поточного користувача недостатньо прав для виконання операції. Зверніться до системного адміністратора.";
        public const string UpdatesDirectoryNotSpecified = "Не вказано шлях до папки, що містить файли оновлення.";
        /// <summary>
        /// The three texts below differ only in the database version quoted in brackets; the fourth
        /// quotes none.
        /// </summary>
        public const string DatabaseCheck300VersionError = "Помилка під час визчення версії бази даних (3.0.0.1).";
        public const string DatabaseCheck301VersionError = "Помилка під час визчення версії бази даних (3.0.1.1973).";
        public const string DatabaseCheck330VersionError = "Помилка під час визчення версії бази даних (3.3.0.0).";
        public const string DatabaseCheckVersionBySystemTableError = "Помилка під час визченні версії бази даних.";
        /// <summary>
        /// Texts for the three stages of an update: applying it, saving the changed data, and
        /// undoing the changes.
        /// </summary>
        public const string ApplyUpdateError = "Помилка під час виконання оновлення.";
        public const string CommitUpdateError = "Помилка під час збереження оновлених данних.";
        public const string RollbackUpdateError = "Помилка під час скасування змін при оновленні.";
        /// <summary>
        /// From here on every text is a composite format string; for example
        /// string.Format(FileNotFoundError, "a.dll") places the file name inside the escaped quotes
        /// that surround {0}.
        /// </summary>
        public const string FileNotFoundError = "Не знайдено файл \"{0}\".";
        public const string GetFileVersionError = "Не вдалося визначити версію файлу \"{0}\".";
        /// <summary>
        /// Takes two arguments, {0} for the auxiliary command and {1} for its result code, so
        /// formatting it with one argument throws FormatException.
        /// </summary>
        public const string UpdateActionError = "Помилка під час виконання допоміжної команди \"{0}\". Код результату виконання - \"{1}\".";
        /// <summary>
        /// {0} receives the update version and {1} the current application version, in that order.
        /// </summary>
        public const string ApplicationUpdateVersionNotValid = "Оновлення версії \"{0}\" не може бути застосоване до поточної версії програми \"{1}\".";
        public const string DatabaseBackupError = "Не вдалося виконати резервне збереження бази даних \"{0}\".";
        public const string DatabaseRestoreError = "Не вдалося виконати відновлення з резервної копії бази даних \"{0}\".";
        public const string UpdatesDirectoryNotFound = "Не знайдено папку з файлами оновлень \"{0}\".";
        /// <summary>
        /// {0} receives the database and {1} the text shown after the colon.
        /// </summary>
        public const string DatabaseExecutableUpdateError = "Помилка при оновленні бази даних \"{0}\" за допомогою допоміжної утиліти: \"{1}\".";
        public const string DatabaseUpdateFileParseError = "Не вдалося виконати розбір файлу оновлення бази даних \"{0}\".";
        public const string DatabaseSqlUpdateError = "Помилка при оновленні бази даних за допомогою SQL скрипту \"{0}\".";
        public const string DatabaseBinaryUpdateError = "Помилка при оновленні бази даних за допомогою бінарного файлу \"{0}\".";
        public const string SetFileOrDirectoryFullAccessError = "Помилка під час встановлення повного доступу до \"{0}\".";
        public const string ConfigDirectoryNotFoundError = "Не знайдено директорію конфігурації \"{0}\".";

        /// <summary>
        /// Повертає повідомлення про помилку по коду
        /// </summary>
        /// <param name="resultCode">Код помилки</param>
        /// <returns>Помилка</returns>
        public static string GetMessageByResultCode(ResultCode resultCode)
        {
            // Maps codes one to one onto the constants above; every constant except UnknownError
            // has a case, so a new ResultCode value also needs a case here or it falls to the
            // unknown text.
            switch (resultCode)
            {
                // Success has no message, so callers receive an empty string rather than null.
                case ResultCode.Success:
                    return string.Empty;

                case ResultCode.DatabaseNotFound:
                    return DatabaseNotFound;

                case ResultCode.UserIsNotAdministrator:
                    return UserIsNotAdministrator;

                // From this case on, several returned texts still hold their placeholders;
                // DatabaseBackupError, for example, comes back with {0} unfilled.
                case ResultCode.DatabaseBackupError:
                    return DatabaseBackupError;

                case ResultCode.DatabaseRestoreError:
                    return DatabaseRestoreError;

                case ResultCode.DatabaseExecutableUpdateError:
                    return DatabaseExecutableUpdateError;
                    
                case ResultCode.DatabaseUpdateFileParseError:
                    return DatabaseUpdateFileParseError;

                case ResultCode.DatabaseSqlUpdateError:
                    return DatabaseSqlUpdateError;

                case ResultCode.DatabaseBinaryUpdateError:
                    return DatabaseBinaryUpdateError;

                case ResultCode.UpdateVersionParseError:
                    return UpdateVersionParseError;

                // Returns a template that needs two format arguments, not one like the other
                // formatted texts apart from the version and utility ones.
                case ResultCode.UpdateActionError:
                    return UpdateActionError;

                case ResultCode.UninstallRegKeyNullError:
                    return UninstallRegKeyNullError;

                case ResultCode.FileNotFoundError:
                    return FileNotFoundError;

                case ResultCode.GetFileVersionError:
                    return GetFileVersionError;

                case ResultCode.UpdateVersionIsEmpty:
                    return UpdateVersionIsEmpty;

                case ResultCode.ApplicationUpdateVersionNotValid:
                    return ApplicationUpdateVersionNotValid;
                    
                case ResultCode.UpdatesDirectoryNotSpecified:
                    return UpdatesDirectoryNotSpecified;

                case ResultCode.UpdatesDirectoryNotFound:
                    return UpdatesDirectoryNotFound;

                case ResultCode.InstallPathNotFoundError:
                    return InstallPathNotFoundError;

                case ResultCode.SetFileOrDirectoryFullAccessError:
                    return SetFileOrDirectoryFullAccessError;

                case ResultCode.DatabaseCheck300VersionError:
                    return DatabaseCheck300VersionError;

                case ResultCode.DatabaseCheck301VersionError:
                    return DatabaseCheck301VersionError;

                case ResultCode.DatabaseCheck330VersionError:
                    return DatabaseCheck330VersionError;

                case ResultCode.DatabaseCheckVersionBySystemTableError:
                    return DatabaseCheckVersionBySystemTableError;

                case ResultCode.ApplyUpdateError:
                    return ApplyUpdateError;

                case ResultCode.CommitUpdateError:
                    return CommitUpdateError;

                case ResultCode.RollbackUpdateError:
                    return RollbackUpdateError;

                case ResultCode.ConfigDirectoryNotFoundError:
                    return ConfigDirectoryNotFoundError;

                default:
                    return UnknownError;
            }
        }
    }
}
