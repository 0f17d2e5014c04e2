/*
 * Runs the migrator's Program.Main in each mode, with argument arrays, on files in a temporary
 * folder that each instance creates and deletes. CreateSsce builds the source database over
 * SqlCeConnection. Read opens the results with a plain SQLiteConnection and prints them as text,
 * and AssertMigrated checks everything CreateSsce wrote. Main's return value is the outcome: 0 on
 * success and 1 on failure. One test runs the assembly in a child mono process to see what
 * --silent does to the console.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Data.SqlServerCe;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Forward.NetExam.Service;
using Forward.Toolkit.Extensions;
using SSCEToSQLiteMigrator;
using Xunit;

namespace ExamCentre.Tests.Migrator
{
    /// <summary>
    /// The migrator's modes through Program.Main, on SSCE databases made through the stand-in. One
    /// class, so that no two runs share Program's static paths at once.
    /// </summary>
    public class MigratorTests : IDisposable
    {
        /// <summary>
        /// The same password is used for the SSCE sources in ConnectionString, for every SQLite
        /// read in Read, and, through GetBytes, as the serializer's key in the backup test.
        /// </summary>
        private const string Password = "<database-password>";

        /// <summary>
        /// Tables of one row each, Id 40 + the name's length.
        /// </summary>
        private static readonly string[] OneRowTables =
        {
            "TicketCategories", "Images", "QuestionCategories", "StudentCategories", "Tickets", "Questions", "Answers",
            "School", "Instructors", "Groups", "InstructorsToGroupsLinks", "Exam", "ExamStudents", "ExamStudentGims",
        };

        /// <summary>
        /// A new folder per test instance keeps the databases of different tests apart.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "migrator-" + Guid.NewGuid().ToString("N"));

        public MigratorTests() => Directory.CreateDirectory(_folder);

        /// <summary>
        /// The recursive delete also removes every file the migrator created in the folder.
        /// </summary>
        public void Dispose() => Directory.Delete(_folder, true);

        [SqliteFact]
        public void AllModeCopiesContentUserDataAndVersionsKeepingIds()
        {
            // With 1001 students, AssertMigrated checks more than a thousand rows for count,
            // distinct ids and shifted categories.
            CreateSsce(In("source.sdf"), 1001);

            Assert.Equal(0, Program.Main(new[] {"--mode", "all", "--sdf", In("source.sdf"), "--sqlite", In("target.sqlite3")}));

            // All mode keeps DBVERSION at the source's version 8. Without --delete-source the
            // source file remains.
            AssertMigrated(In("target.sqlite3"), 8, 1001);
            Assert.True(File.Exists(In("source.sdf")));
        }

        [SqliteFact]
        public void UserDataModeAddsUserRecordsToExistingTarget()
        {
            CreateSsce(In("source.sdf"), 3);
            using (var target = new SQLiteConnection($"Data Source={In("target.sqlite3")}"))
            {
                target.Open();
                Execute(target, "CREATE TABLE DBVERSION (Id int PRIMARY KEY, DbVersion int NOT NULL, ContentVersion nvarchar(10) NOT NULL, UpdateTime datetime)");
                // The target already holds a DBVERSION row 1|9 and a TicketCategories row with Id
                // 1; user-data mode has to leave both as they are.
                Execute(target, "INSERT INTO DBVERSION VALUES (@p0, @p1, @p2, @p3)", 1, 9, "2.0", new DateTime(2021, 5, 1));
                Execute(target, "CREATE TABLE TicketCategories (Id int PRIMARY KEY)");
                Execute(target, "INSERT INTO TicketCategories VALUES (@p0)", 1);
            }

            Assert.Equal(0, Program.Main(new[] {"--mode", "user-data", "--sdf", In("source.sdf"), "--sqlite", In("target.sqlite3"), "--delete-source"}));

            // DBVERSION keeps the target's own row and does not take the source's 4|8.
            Assert.Equal("1|9", Read(In("target.sqlite3"), "SELECT Id, DbVersion FROM DBVERSION"));
            // The source's TicketCategories row, Id 40 + 16 = 56, is not copied, so only content
            // already in the target stays.
            Assert.Equal("1", Read(In("target.sqlite3"), "SELECT Id FROM TicketCategories"));
            // Students 1 to 3 get Ids 10, 20 and 30, and their categories 1, 2 and 3 (i % 4) each
            // go up by one to 2, 3 and 4.
            Assert.Equal("10|2\n20|3\n30|4", Read(In("target.sqlite3"), "SELECT Id, CategoryType FROM Students ORDER BY Id"));
            // "--delete-source" removes the database given by "--sdf".
            Assert.False(File.Exists(In("source.sdf")));
        }

        [SqliteFact]
        public void PatchModeMigratesTheFolderOnlyOnce()
        {
            // In patch mode the last argument is the folder and not a file. Here it holds only
            // content.sdf, with no students.
            CreateSsce(In("content.sdf"), 0);
            int Patch(string option) => Program.Main(new[] {"--mode", "patch", option, _folder});
            // Without --delete-source the run leaves content.sdf in place.
            Assert.Equal(0, Patch("--show-log"));
            Assert.True(File.Exists(In("content.sdf")));
            // With --delete-source content.sdf is removed, yet no database.sqlite3 is written from
            // it.
            Assert.Equal(0, Patch("--delete-source"));
            Assert.False(File.Exists(In("content.sdf")));
            Assert.False(File.Exists(In("database.sqlite3")));

            CreateSsce(In("database.sdf"), 2);
            Assert.Equal(0, Patch("--delete-source"));
            Assert.False(File.Exists(In("database.sdf")));
            // The two students of database.sdf reach database.sqlite3, and DBVERSION stays at 8,
            // as in all mode.
            AssertMigrated(In("database.sqlite3"), 8, 2);

            // A second update finds the SQLite file and leaves both databases alone.
            CreateSsce(In("database.sdf"), 5);
            // The new database.sdf with 5 students is left untouched, and the target still counts
            // the 2 students from the first run.
            Assert.Equal(0, Patch("--show-log"));
            Assert.True(File.Exists(In("database.sdf")));
            Assert.Equal("2", Read(In("database.sqlite3"), "SELECT COUNT(*) FROM Students"));
        }

        [SqliteFact]
        public void BackupModeReplacesAnSsceBackupWithAnSqliteOne()
        {
            CreateSsce(In("saved.sdf"), 3);
            var backup = In("backup.bak");
            using (var file = File.Create(backup))
            {
                // The backup is the serializer's stream of saved.sdf, copied into backup.bak.
                new SsceDatabaseSerializer(ConnectionString(In("saved.sdf")), Password.GetBytes()).Serialize().CopyTo(file);
            }

            // After backup mode, live.sdf matches saved.sdf byte for byte and no live.sqlite3 is
            // created, so the SQLite result goes into the backup file alone.
            Assert.Equal(0, Program.Main(new[] {"--mode", "backup", "--sdf", In("live.sdf"), "--sqlite", In("live.sqlite3"), backup}));

            Assert.Equal(File.ReadAllBytes(In("saved.sdf")), File.ReadAllBytes(In("live.sdf")));
            Assert.False(File.Exists(In("live.sqlite3")));
            // The SQLite backup is read back the way any backup is restored.
            using (var stream = File.OpenRead(backup))
            {
                new SsceDatabaseSerializer(ConnectionString(In("restored.sqlite3")), Password.GetBytes()).Deserialize(stream);
            }
            // Unlike all and patch modes, the backup route comes out with DBVERSION 9 instead of
            // the source's 8.
            AssertMigrated(In("restored.sqlite3"), 9, 3);
        }

        [SqliteFact]
        public void UsageLineAndFailures()
        {
            // Console.Out is saved so that the finally block restores it even when an assertion
            // fails, and later tests don't write into this StringWriter.
            var (output, console) = (new StringWriter(), Console.Out);
            Console.SetOut(output);
            try
            {
                // An unknown mode prints the usage line and still returns 0.
                Assert.Equal(0, Program.Main(new[] {"--mode", "everything"}));
                // A missing source file makes Main return 1; the text it prints is expected to
                // mention DBVERSION.
                Assert.Equal(1, Program.Main(new[] {"--mode", "all", "--sdf", In("missing.sdf"), "--sqlite", In("target.sqlite3")}));
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.StartsWith("Укажите режим используя '--mode all|user-data|backup|patch'", output.ToString());
            Assert.Contains("DBVERSION", output.ToString());
        }

        [SqliteFact]
        public void SilentRunDetachesFromTheConsole()
        {
            CreateSsce(In("source.sdf"), 1);
            // The child process needs mono on the PATH. Although --show-log is passed, --silent
            // must leave standard output empty.
            var start = new ProcessStartInfo("mono", $"\"{typeof(Program).Assembly.Location}\" --mode all --sdf \"{In("source.sdf")}\" --sqlite \"{In("target.sqlite3")}\" --show-log --silent")
            {
                UseShellExecute = false, RedirectStandardOutput = true,
            };

            using (var process = Process.Start(start))
            {
                // The output is read to the end before WaitForExit, because a child blocked on a
                // full output pipe would never exit.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                Assert.Equal(string.Empty, output);
            }
            // The child's migration of the one student still has to take place.
            Assert.Equal("1", Read(In("target.sqlite3"), "SELECT COUNT(*) FROM Students"));
        }

        private string In(string file) => Path.Combine(_folder, file);

        /// <summary>
        /// The same form serves SqlCeConnection and the serializer's connection string.
        /// </summary>
        private static string ConnectionString(string path) => $"Data Source={path};Password={Password}";

        /// <summary>
        /// A full migration of CreateSsce's database, DBVERSION at the given version.
        /// </summary>
        private static void AssertMigrated(string sqlite, int version, int students)
        {
            // CreateSsce's row 4|8|1.5 with its time comes back with only DbVersion set to the
            // given version; Read prints the time as yyyy-MM-dd HH:mm:ss.
            Assert.Equal($"4|{version}|1.5|2020-01-31 14:05:00", Read(sqlite, "SELECT * FROM DBVERSION"));
            Assert.Equal("ContentVersion|1.5", Read(sqlite, "SELECT * FROM SystemRegistry"));
            foreach (var table in OneRowTables)
            {
                // For example, "Tickets" has 7 letters, so its row must keep Id 47.
                Assert.Equal((40 + table.Length).ToString(), Read(sqlite, $"SELECT Id FROM {table}"));
            }
            // Each student once, under its own id, with its category moved up by one.
            Assert.Equal($"{students}|{students}", Read(sqlite, "SELECT COUNT(*), COUNT(DISTINCT Id) FROM Students"));
            // Student n has Id 10n and source category n % 4, so Id / 10 % 4 + 1 is the expected
            // category. For n = 4: 40 / 10 = 4, 4 % 4 = 0, plus 1 gives 1.
            Assert.Equal("0", Read(sqlite, "SELECT COUNT(*) FROM Students WHERE CategoryType <> Id / 10 % 4 + 1"));
            // The archive row written as 9|2 must come out with VehicleCategory raised to 3.
            Assert.Equal("9|3", Read(sqlite, "SELECT Id, VehicleCategory FROM ExamArchiveEntries"));
        }

        /// <summary>
        /// An SSCE database at version 8, typed as SQL Server Compact types it; student n has Id
        /// 10 * n, category n % 4.
        /// </summary>
        private static void CreateSsce(string path, int students)
        {
            using (var connection = new SqlCeConnection(ConnectionString(path)))
            {
                connection.Open();
                Execute(connection, "CREATE TABLE DBVERSION (Id int PRIMARY KEY, DbVersion int NOT NULL, ContentVersion nvarchar(10) NOT NULL, UpdateTime datetime)");
                Execute(connection, "INSERT INTO DBVERSION VALUES (@p0, @p1, @p2, @p3)", 4, 8, "1.5", new DateTime(2020, 1, 31, 14, 5, 0));
                // KEY is written in square brackets because it is a keyword; SQLite also reads
                // brackets as identifier quotes.
                Execute(connection, "CREATE TABLE SystemRegistry ([KEY] nvarchar(512) NOT NULL PRIMARY KEY, VALUE nvarchar(512))");
                Execute(connection, "INSERT INTO SystemRegistry VALUES (@p0, @p1)", "ContentVersion", "1.5");
                foreach (var table in OneRowTables)
                {
                    Execute(connection, $"CREATE TABLE {table} (id int PRIMARY KEY, name nvarchar(100))");
                    // Each table's single row has Id 40 plus the length of the table's name, and
                    // the name itself in the name column.
                    Execute(connection, $"INSERT INTO {table} VALUES (@p0, @p1)", 40 + table.Length, table);
                }
                Execute(connection, "CREATE TABLE ExamArchiveEntries (Id int PRIMARY KEY, VehicleCategory int NOT NULL)");
                Execute(connection, "INSERT INTO ExamArchiveEntries VALUES (@p0, @p1)", 9, 2);
                Execute(connection, "CREATE TABLE Students (id int PRIMARY KEY, lastname nvarchar(50), CategoryType int NOT NULL)");
                // All student inserts are committed together after the loop. If an insert throws,
                // the using disposes the transaction before Commit is reached.
                using (var transaction = connection.BeginTransaction())
                {
                    for (var i = 1; i <= students; i++)
                    {
                        Execute(connection, "INSERT INTO Students VALUES (@p0, @p1, @p2)", 10 * i, "Student " + i, i % 4);
                    }
                    transaction.Commit();
                }
            }
        }

        private static void Execute(DbConnection connection, string sql, params object[] values)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                for (var i = 0; i < values.Length; i++)
                {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = "@p" + i;
                    parameter.Value = values[i];
                    command.Parameters.Add(parameter);
                }
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Rows as sqlite3 prints them.
        /// </summary>
        private static string Read(string sqlite, string sql)
        {
            // Every target is opened with the shared Password.
            using (var connection = new SQLiteConnection($"Data Source={sqlite};Password={Password}"))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                using (var reader = command.ExecuteReader())
                {
                    var rows = new List<string>();
                    while (reader.Read())
                    {
                        // Columns are joined with "|" and DateTime values are printed in a fixed
                        // format, so row 4, 8, "1.5" and its time becomes "4|8|1.5|2020-01-31
                        // 14:05:00". No rows give an empty string, and several rows are joined
                        // with "\n".
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader[i] is DateTime date ? date.ToString("yyyy-MM-dd HH:mm:ss") : reader[i].ToString())));
                    }
                    return string.Join("\n", rows);
                }
            }
        }
    }
}
