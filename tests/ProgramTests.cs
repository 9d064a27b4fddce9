/*
 * Runs the exporter end to end as a child process and checks its exit code, its files and its log.
 * The static constructor rebuilds a test database holding two tables before any test runs. Each
 * test then gets a fresh temporary directory from the instance fields and calls Export, which
 * fakes the registry and launches the executable through Run. The tests cover exit code 0 for
 * success or a skipped run, 1 for too few arguments, 2 for a failed dump and 3 for a failed zip.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MySqlExport.Tests
{
    /// <summary>
    /// Runs the built MySqlExport.exe under mono with three arguments, as the scheduler does, against
    /// the MariaDB server and the backup user that stubs/host.sh sets up.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The connection string ends at "Password=", so each test appends the password: "backup"
        /// connects and "wrong" makes the dump fail.
        /// </summary>
        private const string Database = "Server=127.0.0.1;Port=3306;Database=mysqlexport_test;User ID=backup;Password=";
        private static readonly string ExeDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48"));
        /// <summary>
        /// xUnit builds a new instance for each test, so every test writes into its own directory,
        /// and Dispose removes it.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("mysqlexport").FullName;
        private string SqlPath => Path.Combine(_dir, "backup.sql");
        private string ZipPath => Path.Combine(_dir, "backup.zip");

        static ProgramTests()
        {
            Assert.Equal(0, Run("mariadb", "-h127.0.0.1", "-ubackup", "-pbackup", "-e",
                "DROP DATABASE IF EXISTS mysqlexport_test; CREATE DATABASE mysqlexport_test; USE mysqlexport_test;" +
                "CREATE TABLE customers (id INT PRIMARY KEY, name VARCHAR(50)); INSERT INTO customers VALUES (1, 'Alice'), (2, 'Bob');" +
                "CREATE TABLE orders (id INT PRIMARY KEY, item VARCHAR(50)); INSERT INTO orders VALUES (10, 'Widget'), (11, 'Gadget');"));
        }

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Only when mySqlInstalled is true is the "mysql ab" key created under the fake registry,
        /// which the skip test relies on. The variable is set for the whole process, so the child
        /// launched next inherits it.
        /// </summary>
        private int Export(bool mySqlInstalled, params string[] args)
        {
            string registry = Path.Combine(_dir, "registry");
            if (mySqlInstalled)
            {
                Directory.CreateDirectory(Path.Combine(registry, "LocalMachine", "software", "mysql ab"));
            }
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
            return Run("mono", [Path.Combine(ExeDir, "MySqlExport.exe"), .. args]);
        }

        private static int Run(string file, params string[] args)
        {
            // Standard input is closed at once so the child can never wait on it. Standard output
            // is read to the end before WaitForExit, so a full pipe buffer cannot stall both
            // processes.
            var info = new ProcessStartInfo(file, args) { RedirectStandardInput = true, RedirectStandardOutput = true };
            using Process process = Process.Start(info)!;
            process.StandardInput.Close();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }

        [Theory]
        [InlineData("nozippass")]
        [InlineData("")]
        public void BacksUpEveryTableIntoAnOpenZipAndDeletesTheSql(string password)
        {
            // The log sits beside the executable and grows across runs, so its current length is
            // kept and only the text written after it is checked.
            string log = Path.Combine(ExeDir, "MySqlExport.log");
            long logStart = File.Exists(log) ? new FileInfo(log).Length : 0;

            Assert.Equal(0, Export(true, Database + "backup", SqlPath, password));

            Assert.False(File.Exists(SqlPath));
            Assert.Equal(0, Run("7z", "e", "-o" + Path.Combine(_dir, "out"), ZipPath));
            string dump = File.ReadAllText(Path.Combine(_dir, "out", "backup.sql"));
            foreach (string text in new[] { "CREATE TABLE IF NOT EXISTS `customers`", "'Alice'", "'Bob'", "CREATE TABLE IF NOT EXISTS `orders`", "'Widget'", "'Gadget'" })
            {
                Assert.Contains(text, dump);
            }
            string logged = File.ReadAllText(log).Substring((int)logStart);
            foreach (string text in new[] { "*** MySqlExport started (1.0.0.0) ***", "SQL file created", "Zipped SQL file", "Deleted SQL file", "Exit code: Success = 0" })
            {
                Assert.Contains(text, logged);
            }
        }

        [Fact]
        public void EncryptsTheZipWithThePassword()
        {
            // Quotes, a space and backslashes check that the argument reaches the exporter
            // unchanged.
            string password = "pa\"ss \\\"word\\";

            Assert.Equal(0, Export(true, Database + "backup", SqlPath, password));

            Assert.Equal(0, Run("7z", "t", "-p" + password, ZipPath));
            Assert.NotEqual(0, Run("7z", "t", "-pwrong", ZipPath));
        }

        [Fact]
        public void SkipsWhereMySqlIsNotInstalled()
        {
            Assert.Equal(0, Export(false, Database + "backup", SqlPath, "nozippass"));

            Assert.False(File.Exists(SqlPath) || File.Exists(ZipPath));
        }

        [Fact]
        public void RefusesTooFewArguments()
        {
            Assert.Equal(1, Export(true, Database + "backup", SqlPath));
        }

        [Fact]
        public void ReportsAFailedDump()
        {
            Assert.Equal(2, Export(true, Database + "wrong", SqlPath, "nozippass"));

            Assert.False(File.Exists(ZipPath));
        }

        [Fact]
        public void ReportsAFailedZipAndKeepsTheSql()
        {
            // A directory at the zip path stops the zip from being written, while the dump still
            // succeeds.
            Directory.CreateDirectory(ZipPath);

            Assert.Equal(3, Export(true, Database + "backup", SqlPath, "nozippass"));

            Assert.True(File.Exists(SqlPath));
        }
    }
}
