/*
 * Command-line tool that copies a NetExam database from a SQL Server Compact file into a SQLite
 * file, or converts an SSCE backup file into a SQLite backup. Main maps any exception to exit code
 * 1. Run parses the arguments, sets the two file paths in static fields and picks a mode. Tables
 * are copied by one Migrate call per entity set, with Copy building a fresh entity from each
 * source row. In "all" mode MigrateDbVersion first creates and fills DBVERSION and SystemRegistry
 * with raw SQL. The connection strings are rebuilt from the path fields on every access, so Run
 * must set those fields before any database work.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SQLite;
using System.Data.SqlServerCe;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Forward.NetExam.Service;
using Forward.Toolkit.Extensions;
using NetExam.DataAccess.DB;
using NetExam.DataAccess.DB.Entities;
using SSCEToSQLiteMigrator.DB;
using SSCEToSQLiteMigrator.DB.Backup;
using Group = NetExam.DataAccess.DB.Entities.Group;

namespace SSCEToSQLiteMigrator
{
    class Program
    {
        /// <summary>
        /// Batch size in Migrate: on every 500th record the pending rows are saved and a fresh
        /// destination context is started.
        /// </summary>
        const int RecordsToCommit = 500;
        const string SsceDatabaseFile = "database.sdf";
        const string SqLiteDatabaseFile = "database.sqlite3";
        const string SsceContentFile = "content.sdf";

        /// <summary>
        /// Default folder for both database files; patch mode replaces it with the last
        /// command-line argument.
        /// </summary>
        static string _databaseFolder = @"C:\ProgramData\Northwind Studio\NetExam_GIMS\Сервер";
        const int SsceDatabaseVersion = 8;
        /// <summary>
        /// Version number passed to SqliteMigrationSerializer when backup mode builds the SQLite
        /// backup.
        /// </summary>
        const int SqliteDatabaseVersion = 9;
        /// <summary>
        /// Full paths of the source and target files, set in Run from the folder or from --sdf and
        /// --sqlite before any connection string is read.
        /// </summary>
        static string _sscePath;
        static string _sqlitePath;

        /// <summary>
        /// --sdf and --sqlite take the next argument as a path, --silent detaches the console, and
        /// --show-log turns on Log output.
        /// </summary>
        const string DeleteSourceKey = "--delete-source";
        const string ModeKey = "--mode";
        const string ShowLogKey = "--show-log";
        const string SdfKey = "--sdf";
        const string SqliteKey = "--sqlite";
        const string SilentKey = "--silent";
        /// <summary>
        /// Values accepted after --mode: all copies content and user tables, user-data copies only
        /// user tables, backup converts a backup file, and patch picks from the files present
        /// whether to run as all.
        /// </summary>
        private const string AllMode = "all";
        private const string UserDataMode = "user-data";
        private const string BackupMode = "backup";
        private const string PatchMode = "patch";

        private static bool _showLog;


        /// <summary>
        /// Detaches the process from its console, so nothing is shown when --silent is given.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool FreeConsole();

        /// <summary>
        /// Built on each access, so it always uses the current _sscePath and the password from
        /// GetPassword.
        /// </summary>
        private static string SsceConnectionString =>
            $"Data Source={_sscePath};Password={GetPassword()};Persist Security Info=True; Max Buffer Size=1024; Temp File Max Size=1024; Max Database Size=2048";

        private static string SqLiteConnectionString =>
            $"Data Source={_sqlitePath};Password={GetPassword()}";

        /// <summary>
        /// Returns 0 when Run finishes, even when Run only prints the usage text, and 1 after
        /// printing any exception in red.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                if (args.Contains(SilentKey))
                {
                    FreeConsole();
                }
                Run(args);
            }
            catch (Exception e)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(e);
                return 1;
            }
            return 0;
        }

        private static void Run(string[] args)
        {
            var modes = new[] {AllMode, UserDataMode, BackupMode, PatchMode};

            // Argument order is fixed: args[0] must be --mode and args[1] one of the four modes,
            // while the other switches may appear anywhere after them.
            if (args.Length < 2 || args[0] != ModeKey || !modes.Contains(args[1]))
            {
                Console.WriteLine($"Укажите режим используя '--mode {string.Join("|", modes)}'");
                return;
            }

            var mode = args[1];
            _showLog = args.Contains(ShowLogKey);

            if (mode == PatchMode)
            {
                Log("Производим миграцию базы при обновлении приложения");
                // In patch mode the final argument is taken as the database folder, so it must
                // come after every switch.
                _databaseFolder = args.Last();
                // With content.sdf present and database.sdf missing there is no user data to move,
                // so the tool stops here and only deletes content.sdf when --delete-source is set.
                if (File.Exists($@"{_databaseFolder}\{SsceContentFile}") && !File.Exists($@"{_databaseFolder}\{SsceDatabaseFile}"))
                {
                    Log("Целевая база не содержит пользовательских данных");
                    if (args.Contains(DeleteSourceKey))
                    {
                        Log("Удаляем старую базу");
                        File.Delete($@"{_databaseFolder}\{SsceContentFile}");
                    }
                    return;
                }
                // An existing database.sqlite3 stops patch mode, so an existing target is never
                // written again.
                if (File.Exists($@"{_databaseFolder}\{SqLiteDatabaseFile}"))
                {
                    Log("Обновленная база уже существует");
                    return;
                }

                // Otherwise patch mode continues as a full copy into the folder it was given.
                mode = AllMode;
            }

            _sscePath = $@"{_databaseFolder}\{SsceDatabaseFile}";
            _sqlitePath = $@"{_databaseFolder}\{SqLiteDatabaseFile}";

            // A path switch counts only when a value follows it: for --mode all --sdf x.sdf the
            // index is 2 and the length is 4, and since 4 >= 2 + 2, x.sdf is used.
            var sdfKeyIndex = Array.IndexOf(args, SdfKey);
            if (sdfKeyIndex != -1 && args.Length >= sdfKeyIndex + 2)
            {
                _sscePath = args[sdfKeyIndex + 1];
            }
            
            var sqliteKeyIndex = Array.IndexOf(args, SqliteKey);
            if (sqliteKeyIndex != -1 && args.Length >= sqliteKeyIndex + 2)
            {
                _sqlitePath = args[sqliteKeyIndex + 1];
            }

            if (mode == BackupMode)
            {
                // The last argument names the backup file, which is read and then overwritten with
                // the converted SQLite backup.
                MigrateSsceBackupToSqlite(args.Last());
                return;
            }

            CopyContentFromSsceToSqlite(mode, args.Contains(DeleteSourceKey));
        }

        /// <summary>
        /// Hands the backup file to SsceDatabaseSerializer.Deserialize with the SSCE connection
        /// string. It then serializes through SqliteMigrationSerializer with SqliteDatabaseVersion
        /// and writes that result over the same file.
        /// </summary>
        private static void MigrateSsceBackupToSqlite(string ssceBackupPath)
        {
            Log("Восстанавливаем резервную копию SSCE базы...");
            IDatabaseSerializer restoreSerializer = new SsceDatabaseSerializer(SsceConnectionString, GetPassword().GetBytes());
            // With OpenOrCreate, a missing path gives an empty new file instead of an exception
            // from File.Open.
            var stream = File.Open(ssceBackupPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            restoreSerializer.Deserialize(stream);
            Log("Резервная копия SSCE восстановлена");
            Log("Делаем резервную копию SQLite базы...");
            IDatabaseSerializer backupSerializer = new SqliteMigrationSerializer(SsceConnectionString, GetPassword().GetBytes(), SqliteDatabaseVersion, new SsceDatabaseConnectionFactory());
            using (var sqliteBackup = backupSerializer.Serialize())
            {
                // Rewinds first because ReadFully copies only from the current position to the
                // end.
                sqliteBackup.Seek(0, SeekOrigin.Begin);
                // The handle on the backup file is released before File.WriteAllBytes reopens the
                // same path for writing.
                stream.Dispose();
                File.WriteAllBytes(ssceBackupPath, ReadFully(sqliteBackup));
                Log($"Резервная копия сохранена по пути {ssceBackupPath}");
            }
        }
        
        /// <summary>
        /// Copies the rest of the stream, from its current position, into a byte array.
        /// </summary>
        private static byte[] ReadFully(Stream input)
        {
            using (var ms = new MemoryStream())
            {
                input.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Copies tables one Migrate call at a time in the listed order. Only all mode adds the
        /// version and content tables first; both all and user-data then copy the school, group,
        /// student and exam tables.
        /// </summary>
        private static void CopyContentFromSsceToSqlite(string mode, bool deleteSource = false)
        {
            var sw = new Stopwatch();

            Log($@"Начинаем копировать данные из {_databaseFolder}\{SsceDatabaseFile} в {_databaseFolder}\{SqLiteDatabaseFile}");

            sw.Start();

            if (mode == AllMode)
            {
                // Runs before any entity copy and throws if DBVERSION or SystemRegistry already
                // exists in the target, because its CREATE TABLE statements have no IF NOT EXISTS.
                MigrateDbVersion();
                Migrate<TicketCategory>(context => context.TicketCategories, Copy, "Копируем категории билетов");
                Migrate<Image>(context => context.Images, Copy, "Копируем изображения");
                Migrate<QuestionCategory>(context => context.QuestionCategories, Copy, "Копируем категории вопросов");
                Migrate<StudentCategory>(context => context.StudentCategories, Copy, "Копируем категории кандидатов");
                Migrate<Ticket>(context => context.Tickets, Copy, "Копируем билеты");
                Migrate<Question>(context => context.Questions, Copy, "Копируем данные вопросов");
                Migrate<Answer>(context => context.Answers, Copy, "Копируем данные ответов");
            }

            Migrate<School>(context => context.Schools, Copy, "Копируем данные организации");
            Migrate<Instructor>(context => context.Instructors, Copy, "Копируем данные преподавателей");
            Migrate<Group>(context => context.Groups, Copy, "Копируем данные групп");
            Migrate<Student>(context => context.Students, source =>
            {
                var copy = Copy(source);
                // Students are written with CategoryType one higher than the source, so a stored 2
                // becomes 3.
                copy.CategoryType = copy.CategoryType + 1;
                return copy;
            }, "Копируем данные кандидатов");
            Migrate<InstructorsToGroupsLink>(context => context.InstructorsToGroupsLinks, Copy, "Копируем связи групп и преподавателей");
            Migrate<Exam>(context => context.Exams, Copy, "Копируем данные экзаменов");
            Migrate<ExamStudent>(context => context.ExamStudents, Copy, "Копируем связи кандидатов и экзаменов");
            Migrate<ExamStudentGims>(context => context.ExamStudentGims, Copy, "Копируем связи кандидатов и экзаменов");
            Migrate<ExamArchiveEntry>(context => context.ExamArchive, source =>
            {
                var copy = Copy(source);
                // Archive entries get VehicleCategory raised by one in the same way.
                copy.VehicleCategory = copy.VehicleCategory + 1;
                return copy;
            }, "Копируем архив экзаменов");

            Log($"Копирование завершено. Затрачено: {sw.Elapsed}");

            sw.Stop();

            if (!deleteSource)
            {
                return;
            }

            Log("Удаляем исходную базу...");
            // Deletes the database that was read, the one given by "--sdf" when it is set.
            File.Delete(_sscePath);
            Log("Удаление завершено");
        }

        /// <summary>
        /// Copies every row of one entity set from SSCE to SQLite. dbSetSelector picks the same set
        /// on either context, entityConverter builds the row to insert, and stageName prefixes each
        /// progress line.
        /// </summary>
        private static void Migrate<TEntity>(
            Func<NetExamDbContext, IDbSet<TEntity>> dbSetSelector,
            Func<TEntity, TEntity> entityConverter,
            string stageName = null)
            where TEntity : class
        {
            // Each call opens its own contexts, so every table is read and written over fresh
            // connections.
            var sourceContext = new NetExamDbContext(new SqlCeConnection(SsceConnectionString), true);
            var sqLiteConnection = new SQLiteConnection(SqLiteConnectionString);
            sqLiteConnection.Open();
            var destContext = new NetExamDbContext(sqLiteConnection, true);
            // Change detection is off so each Add does not rescan tracked entities; the source set
            // is also read with AsNoTracking.
            sourceContext.Configuration.AutoDetectChangesEnabled = false;
            destContext.Configuration.AutoDetectChangesEnabled = false;

            var sourceDbSet = dbSetSelector(sourceContext).AsNoTracking();
            // The count is used only for the progress text and the empty-table exit.
            var recordsCount = sourceDbSet.Count();

            var current = 0;

            // An empty table closes both databases and returns; no records are copied.
            if (recordsCount == 0)
            {
                sourceContext.Dispose();
                destContext.Dispose();
                return;
            }

            foreach (var entity in sourceDbSet)
            {
                ++current;

                // On the 500th record, the 499 records already added are saved, the context is
                // replaced, and record 500 goes into the new one; this repeats at 1000, 1500 and
                // so on.
                if (current % RecordsToCommit == 0)
                {
                    destContext.SaveChanges();
                    destContext.Dispose();
                    // Forcing a collection after disposing the old context lets the memory it held
                    // be reclaimed before the next batch.
                    GC.Collect();
                    var nextSqLiteConnection = new SQLiteConnection(SqLiteConnectionString);
                    nextSqLiteConnection.Open();
                    destContext = new NetExamDbContext(nextSqLiteConnection, true);
                }

                // Without a stageName an empty line is logged; otherwise the stage name comes
                // before the record counter.
                Log(string.IsNullOrEmpty(stageName) ? string.Empty : stageName + ". " + $"Обрабатываем запись {current} из {recordsCount}");

                // Every converter used here starts from Copy, so a new object is added and the
                // source entity never enters the destination context.
                var destEntity = entityConverter(entity);

                dbSetSelector(destContext).Add(destEntity);
            }

            // Saves the last partial batch, for example records 1000 to 1234 when the table has
            // 1234 rows.
            destContext.SaveChanges();
            sourceContext.Dispose();
            destContext.Dispose();

            Log(string.Empty);
            
            GC.Collect();
        }

        /// <summary>
        /// Makes a shallow copy through reflection. Each public property with a setter and a
        /// non-virtual getter is copied, reference values are shared rather than cloned, and
        /// virtual properties keep their defaults.
        /// </summary>
        private static TEntity Copy<TEntity> (TEntity entity)
            where TEntity : class, new()
        {
            var result = new TEntity();

            var properties = typeof(TEntity)
                .GetProperties()
                .Where(it => !it.GetMethod.IsVirtual && it.CanWrite)
                .ToArray();

            foreach (var prop in properties)
            {
                prop.SetValue(result, prop.GetValue(entity));
            }

            return result;
        }

        /// <summary>
        /// Writes only when --show-log was given; otherwise every message is dropped.
        /// </summary>
        private static void Log(string message)
        {
            if (!_showLog)
            {
                return;
            }

            Console.WriteLine(message);
        }

        /// <summary>
        /// Moves DBVERSION and SystemRegistry with plain ADO.NET. It reads all rows from SSCE into
        /// lists, creates each table in SQLite, and inserts the rows with one parameterized
        /// statement.
        /// </summary>
        private static void MigrateDbVersion()
        {
            using (var conn = new SqlCeConnection(SsceConnectionString))
            {
                using (var liteConnection = new SQLiteConnection(SqLiteConnectionString))
                {
                    List<DbVersionData> versionsData = new List<DbVersionData>();
                    Log("Копируем информацию о версиях БД...");
                    // The SSCE connection stays open for both reads, and the SQLite connection is
                    // opened only after DBVERSION has been read.
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = "Select * from DBVERSION";
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // These casts need non-null values of exactly these types; a NULL
                                // column makes the cast throw and stops the migration.
                                var versionData = new DbVersionData
                                {
                                    Id = (int) reader["Id"], DbVersion = (int) reader["DbVersion"],
                                    ContentVersion = (string) reader["ContentVersion"],
                                    UpdateTime = (DateTime) reader["UpdateTime"]
                                };
                                versionsData.Add(versionData);
                                // A record's ToString lists its property values, so the log shows
                                // every field of the row.
                                Log($"Найдена запись о версии: {versionData}");
                            }
                        }
                    }

                    liteConnection.Open();
                    using (var command = liteConnection.CreateCommand())
                    {
                        Log($"Создаем таблицу версий в целевой базе...");
                        command.CommandText = "CREATE TABLE DBVERSION (Id INT IDENTITY(1,1) PRIMARY KEY, DbVersion INT NOT NULL, ContentVersion NVARCHAR(10) NOT NULL,  UpdateTime DATETIME)";
                        command.ExecuteNonQuery();
                    }

                    using (var command = liteConnection.CreateCommand())
                    {
                        Log($"Переносим данные в целевую базу...");
                        // One multi-row INSERT with numbered parameters, such as (@id0, ...),
                        // (@id1, ...); an empty source table inserts nothing.
                        var values = string.Join(", ", versionsData.Select((it, i) => $"(@id{i}, @dbVersion{i}, @contentVersion{i}, @updateTime{i})"));
                        command.CommandText = $"INSERT INTO DBVERSION (Id, DbVersion, ContentVersion, UpdateTime) VALUES {values};";
                        for (var i = 0; i < versionsData.Count; i++)
                        {
                            var it = versionsData[i];
                            command.Parameters.AddWithValue($"@id{i}", it.Id);
                            command.Parameters.AddWithValue($"@dbVersion{i}", it.DbVersion);
                            command.Parameters.AddWithValue($"@contentVersion{i}", it.ContentVersion);
                            // UpdateTime is stored as text in yyyy-MM-dd HH:mm:ss form, so
                            // fractions of a second are dropped.
                            command.Parameters.AddWithValue($"@updateTime{i}", it.UpdateTime.ToString("yyyy-MM-dd HH:mm:ss"));
                        }
                        // With no rows the statement would end in "VALUES ;", so it is not run and
                        // the table stays empty.
                        if (versionsData.Any())
                        {
                            command.ExecuteNonQuery();
                        }
                    }

                    List<SystemRegistryData> systemRegistryDatas = new List<SystemRegistryData>();
                    Log("Ищем информацию о версиях в SystemRegistry...");
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = "Select * from SystemRegistry";
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Both columns are cast to string, so a NULL VALUE in the source
                                // throws here even though the target column allows NULL.
                                var versionData = new SystemRegistryData {KEY = (string) reader["KEY"], VALUE = (string) reader["VALUE"]};
                                systemRegistryDatas.Add(versionData);
                                Log($"Найдена запись о версии: {versionData}");
                            }
                        }
                    }
                    using (var command = liteConnection.CreateCommand())
                    {
                        Log($"Создаем таблицу SystemRegistry в целевой базе...");
                        // KEY is the primary key, so two source rows with the same KEY make the
                        // later insert fail.
                        command.CommandText = "CREATE TABLE SystemRegistry (KEY NVARCHAR(512) NOT NULL PRIMARY KEY, VALUE NVARCHAR(512))";
                        command.ExecuteNonQuery();
                    }

                    using (var command = liteConnection.CreateCommand())
                    {
                        Log($"Переносим данные в целевую базу...");
                        var values = string.Join(", ", systemRegistryDatas.Select((it, i) => $"(@key{i}, @value{i})"));
                        command.CommandText = $"INSERT INTO SystemRegistry (KEY, VALUE) VALUES {values};";
                        for (var i = 0; i < systemRegistryDatas.Count; i++)
                        {
                            var it = systemRegistryDatas[i];
                            command.Parameters.AddWithValue($"@key{i}", it.KEY);
                            command.Parameters.AddWithValue($"@value{i}", it.VALUE);
                        }
                        if (systemRegistryDatas.Any())
                        {
                            command.ExecuteNonQuery();
                        }
                    }
                    Log("Копирование информации о версиях завершено");
                }
            }
        }

        /// <summary>
        /// Supplies the password for both connection strings and, as bytes, for the two serializers
        /// in backup mode.
        /// </summary>
        private static string GetPassword()
        {
            return "<database-password>";
        }
    }
}
