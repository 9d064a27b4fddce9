/*
 * Backs up a MySQL database to a SQL file, compresses that file with 7-Zip (optionally
 * password-protected), then deletes the SQL file, turning each outcome into a numeric process exit
 * code. Main first checks for a registry key and returns success without doing anything if it is
 * absent. It then requires three positional arguments and runs the three steps in order, stopping
 * at the first failure. Each step method catches its own exceptions, logs them and returns false,
 * so Main only branches on booleans. Every return from Main goes through ExitCodeToInt, which logs
 * the code.
 */
using System;
using Microsoft.Win32;
using MySqlConnector;
using NLog;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace MySqlExport
{
    internal class Program
    {
        /// <summary>
        /// Members are positions in args; ArgumentCount follows the last index, so it equals 3 and
        /// serves as the minimum argument count.
        /// </summary>
        private enum ArgumentIndex
        {
            ConnectionString = 0,
            BackupFilePath,
            ZipPassword,

            ArgumentCount
        };

        /// <summary>
        /// These values become the process exit code: Success 0, NotEnoughCommandArguments 1,
        /// BackupError 2, ZipError 3, DeleteSqlFileError 4, so reordering members changes what
        /// callers see.
        /// </summary>
        private enum ExitCode
        {
            Success = 0,
            NotEnoughCommandArguments,
            BackupError,
            ZipError,
            DeleteSqlFileError
        };

        /// <summary>
        /// The password argument is positional and cannot be omitted, so passing this literal is
        /// how a caller asks for an unencrypted zip.
        /// </summary>
        private const string NO_ZIP_PASSWORD = "nozippass";

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private static int Main(string[] args)
        {
            // Log program has started
            _logger.Info("");
            _logger.Info("");
            _logger.Info("");
            _logger.Info(String.Format("*** MySqlExport started ({0}) ***", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version));

            // Don't continue if MySQL is not installed. This program is only for when MySQL is installed
            if (!IsMySqlInstalled())
            {
                _logger.Info("Returning success, because MySQL does not appear to be installed, which indicates forms are not being used.");
                return ExitCodeToInt(ExitCode.Success);
            }

            // Make sure enough arguments were passed in
            if (args.Length < (int)ArgumentIndex.ArgumentCount)
            {
                _logger.Error(String.Format("Not enough arguments (only {0})", args.Length));
                return ExitCodeToInt(ExitCode.NotEnoughCommandArguments);
            }

            // Step 1: Create SQL file
            string connectionString = args[(int)ArgumentIndex.ConnectionString];
            string backupFilePath = args[(int)ArgumentIndex.BackupFilePath];
            if (!BackupDatabase(connectionString, backupFilePath))
            {
                return ExitCodeToInt(ExitCode.BackupError);
            }

            // Step 2: Zip SQL file
            string password = args[(int)ArgumentIndex.ZipPassword];
            // Zipping reads the SQL file, so it must finish before the deletion step below.
            if (!ZipDatabase(backupFilePath, password))
            {
                return ExitCodeToInt(ExitCode.ZipError);
            }

            // Step 3: Clean up by deleting SQL file
            if (!DeleteFile(backupFilePath))
            {
                return ExitCodeToInt(ExitCode.DeleteSqlFileError);
            }

            // Program completed successfully
            _logger.Info("Backup completed successfully");
            return ExitCodeToInt(ExitCode.Success);
        }

        private static bool IsMySqlInstalled()
        {
            // Only the key's existence is tested; none of its values are read.
            RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\MySQL AB");
            return key != null;
        }

        private static int ExitCodeToInt(ExitCode exitCode)
        {
            _logger.Info(String.Format("Exit code: {0} = {1}", exitCode, (int)exitCode));
            return (int)exitCode;
        }

        private static bool BackupDatabase(string connectionString, string backupFilePath)
        {
            _logger.Info("Creating SQL file (path=" + backupFilePath + ")...");

            try
            {
                using (MySqlConnection conn = new MySqlConnection(connectionString))
                {
                    using (MySqlCommand cmd = new MySqlCommand())
                    {
                        using (MySqlBackup mb = new MySqlBackup(cmd))
                        {
                            // MySqlBackup works through this command, so the command needs the
                            // connection before the export runs.
                            cmd.Connection = conn;
                            conn.Open();
                            mb.ExportToFile(backupFilePath);
                            conn.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error creating SQL file!");
                return false;
            }

            _logger.Info("SQL file created");
            return true;
        }

        private static bool ZipDatabase(string sourcePath, string password)
        {
            try
            {
                // Replaces the last extension, e.g. C:\b\db.sql becomes C:\b\db.zip; a path with
                // no extension gets .zip appended.
                string newFilePath = Path.ChangeExtension(sourcePath, "zip");

                _logger.Info("Zipping sql file (path=" + newFilePath + ")...");

                ProcessStartInfo processInfo = new ProcessStartInfo
                {
                    FileName = @"C:\Program Files\7-Zip\7z.exe",
                    Arguments = "a \"" + newFilePath + "\" \"" + sourcePath + "\"",
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                // Zip command for encryption is:
                // <path to 7z.exe> a <destination file path with .zip extension> <source file path> -p<password>
                if (!string.IsNullOrEmpty(password) && password != NO_ZIP_PASSWORD)
                {
                    // The switch is written as -p immediately followed by the quoted password,
                    // e.g. -p"secret".
                    processInfo.Arguments += (" -p" + QuoteArgument(password));
                }

                Process process = Process.Start(processInfo);
                // Blocks until 7-Zip exits, so ExitCode is readable and the SQL file is not
                // deleted while it is still being read.
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    _logger.Error(String.Format("Error zipping SQL file! 7-Zip exit code: {0}", process.ExitCode));
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error zipping SQL file!");
                return false;
            }

            _logger.Info("Zipped SQL file");
            return true;
        }

        private static string QuoteArgument(string value)
        {
            // Backslashes directly before a quote are doubled and the quote is escaped, e.g. a\"b
            // becomes a\\\"b, so the quote survives Windows command-line parsing.
            string escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so they don't escape the closing quote, e.g. pw\
            // becomes "pw\\".
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }

        private static bool DeleteFile(string path)
        {
            _logger.Info("Deleting SQL file...");

            try
            {
                // File.Delete does not throw when the file is already missing, so that case still
                // counts as success.
                File.Delete(path);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error deleting SQL file!");
                return false;
            }

            _logger.Info("Deleted SQL file");
            return true;
        }
    }
}
