/*
 * Makes an SQLite backup from an SSCE database. It creates a temporary SQLite file with the
 * password and copies DBVERSION and SystemRegistry with raw SQL. Next it writes the given version
 * into DbVersion and copies every entity set through two Entity Framework contexts. It then
 * protects the finished file with BackupCipher, as the SSCE serializer does. The temporary file is
 * deleted whether or not these steps succeed. Deserialize always throws, so this class only writes
 * backups.
 */
using System;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Forward.NetExam.Service;
using NetExam.DataAccess.DB;
using NetExam.DataAccess.DB.Entities;

namespace SSCEToSQLiteMigrator.DB.Backup
{
    /// <summary>
    /// Backup of an SSCE database in the SQLite format: a new SQLite database holding what a full
    /// migration gives, with DBVERSION at the given version, protected like any other backup.
    /// </summary>
    public class SqliteMigrationSerializer : IDatabaseSerializer
    {
        private readonly string _ssceConnectionString;
        private readonly byte[] _password;
        private readonly int _databaseVersion;
        /// <summary>
        /// Opens the SSCE connections, both the one used for the raw table copy and the one behind
        /// the source context.
        /// </summary>
        private readonly IDbConnectionFactory _connectionFactory;

        public SqliteMigrationSerializer(string ssceConnectionString, byte[] password, int databaseVersion, IDbConnectionFactory connectionFactory)
        {
            _ssceConnectionString = ssceConnectionString;
            _password = password;
            _databaseVersion = databaseVersion;
            _connectionFactory = connectionFactory;
        }

        public Stream Serialize()
        {
            // GetTempFileName leaves an empty file, which SQLite opens as a new, empty database.
            var path = Path.GetTempFileName();
            try
            {
                using (var target = new SQLiteConnection($"Data Source={path}"))
                {
                    // The password is set before Open, so the connection opens with it.
                    target.SetPassword(_password);
                    target.Open();
                    using (var source = _connectionFactory.CreateConnection(_ssceConnectionString))
                    {
                        source.Open();
                        // The same tables as the full migration makes for them.
                        CopyTable(source, target, "DBVERSION", "Id, DbVersion, ContentVersion, UpdateTime",
                            "CREATE TABLE DBVERSION (Id INT IDENTITY(1,1) PRIMARY KEY, DbVersion INT NOT NULL, ContentVersion NVARCHAR(10) NOT NULL,  UpdateTime DATETIME)");
                        CopyTable(source, target, "SystemRegistry", "KEY, VALUE",
                            "CREATE TABLE SystemRegistry (KEY NVARCHAR(512) NOT NULL PRIMARY KEY, VALUE NVARCHAR(512))");
                    }
                    using (var command = target.CreateCommand())
                    {
                        // There is no WHERE clause, so every copied DBVERSION row takes the given
                        // version, whatever the source held.
                        command.CommandText = "UPDATE DBVERSION SET DbVersion = @version";
                        command.Parameters.AddWithValue("@version", _databaseVersion);
                        command.ExecuteNonQuery();
                    }
                    // Runs while target is still open, since the target context borrows that
                    // connection.
                    CopyEntities(target);
                }
                // The file is read only after the using block has disposed the connection, so
                // every write is finished.
                return BackupCipher.Protect(File.ReadAllBytes(path), _password);
            }
            finally
            {
                // Runs even when copying or protecting throws, so no unprotected copy stays on
                // disk.
                File.Delete(path);
            }
        }

        public void Deserialize(Stream stream) => throw new NotSupportedException("An SQLite backup is restored by the application, not by the migrator");

        /// <summary>
        /// Copies every set of the context, with the category shift of the full migration.
        /// </summary>
        private void CopyEntities(SQLiteConnection target)
        {
            // The source context owns and disposes its own new connection. The target context does
            // not own target, which the outer using closes.
            using (var sourceContext = new NetExamDbContext(_connectionFactory.CreateConnection(_ssceConnectionString), true))
            using (var targetContext = new NetExamDbContext(target, false))
            {
                // Stops Add from scanning every tracked entity each time, which matters when whole
                // tables are added.
                targetContext.Configuration.AutoDetectChangesEnabled = false;
                // Matches only properties declared as IDbSet<T>. A property declared as DbSet<T>
                // has a different generic definition and is skipped.
                var sets = typeof(NetExamDbContext).GetProperties()
                    .Where(it => it.PropertyType.IsGenericType && it.PropertyType.GetGenericTypeDefinition() == typeof(IDbSet<>));
                foreach (var type in sets.Select(it => it.PropertyType.GetGenericArguments()[0]))
                {
                    var targetSet = targetContext.Set(type);
                    // With AsNoTracking the entities stay detached from the source context, so the
                    // target context can take them.
                    foreach (var entity in sourceContext.Set(type).AsNoTracking())
                    {
                        switch (entity)
                        {
                            case Student student:
                                // Shifts the category by one, for example 2 becomes 3.
                                student.CategoryType++;
                                break;
                            case ExamArchiveEntry entry:
                                entry.VehicleCategory++;
                                break;
                        }
                        targetSet.Add(entity);
                    }
                }
                // A single SaveChanges writes every set at once.
                targetContext.SaveChanges();
            }
        }

        private static void CopyTable(DbConnection source, SQLiteConnection target, string table, string columns, string createTable)
        {
            using (var command = target.CreateCommand())
            {
                command.CommandText = createTable;
                command.ExecuteNonQuery();
            }

            using (var read = source.CreateCommand())
            {
                // The same column list feeds the SELECT and the INSERT, so reader ordinal i
                // matches @pi. For example, "KEY, VALUE" gives @p0 and @p1.
                read.CommandText = $"SELECT {columns} FROM {table}";
                using (var reader = read.ExecuteReader())
                {
                    var indexes = Enumerable.Range(0, reader.FieldCount).ToArray();
                    while (reader.Read())
                    {
                        using (var write = target.CreateCommand())
                        {
                            write.CommandText = $"INSERT INTO {table} ({columns}) VALUES ({string.Join(", ", indexes.Select(i => "@p" + i))})";
                            foreach (var i in indexes)
                            {
                                write.Parameters.AddWithValue("@p" + i, reader.GetValue(i));
                            }
                            write.ExecuteNonQuery();
                        }
                    }
                }
            }
        }
    }
}
