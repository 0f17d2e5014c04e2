/*
 * Runs the generated Forward table adapters against a database file that each test creates under
 * the temp folder and deletes in Dispose. Each test first creates its table with plain SQL through
 * Query, fills a typed DataTable, and saves it with the adapter's Update. It then reads the rows
 * back over a separate SqlCeConnection. The adapter and Query get the same connection string, so
 * both reach the same file.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using Forward.NetExam.DB.DataSet;
using Forward.NetExam.DB.DataSet.Forward.NetExam.DB;
using Xunit;

namespace ExamCentre.Tests.Forward
{
    /// <summary>
    /// The table adapters saving into a database made here, through the SQL Server Compact stand-in.
    /// </summary>
    public sealed class TableAdapterTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the Guid in the name gives each test its
        /// own file and no test sees another's tables.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), "adapters-" + Guid.NewGuid().ToString("N") + ".sdf");
        private readonly string _connectionString;

        public TableAdapterTests()
        {
            // Query below opens its own connections with this same string, so the checks read the
            // file exactly as the adapters wrote it.
            _connectionString = $"Data Source={_file};Password=secret;Persist Security Info=True; Max Buffer Size=1024; Temp File Max Size=1024; Max Database Size=2048";
        }

        /// <summary>
        /// File.Delete throws nothing when the file does not exist.
        /// </summary>
        public void Dispose() => File.Delete(_file);

        [SqliteFact]
        public void Update_InsertsAddedRows_UpdatesChangedOnes_AndLeavesDeletedAlone()
        {
            Execute("CREATE TABLE Instructors (id INT PRIMARY KEY, usertype INT)");
            var table = new InstructorsDataTable();
            table.Rows.Add(1, -1);
            table.Rows.Add(2, 0);
            table.Rows.Add(3, 0);
            var adapter = new InstructorsTableAdapter(_connectionString);

            // The three rows are all in the Added state, so Update inserts each one and returns 3,
            // the number of rows it wrote.
            Assert.Equal(3, adapter.Update(table));

            table.Rows[1]["usertype"] = 5;
            table.Rows[2].Delete();
            table.Rows.Add(4, 7);
            // Three rows have changed: row 2 is modified, row 3 is deleted and row 4 is added, yet
            // only 2 rows are written. The query below still finds row 3 with usertype 0, so the
            // deletion never reaches the database and only the update and the insert count.
            Assert.Equal(2, adapter.Update(table));
            Assert.Equal(new[] { "1 -1", "2 5", "3 0", "4 7" }, Query("SELECT id || ' ' || usertype FROM Instructors ORDER BY id"));
        }

        [SqliteFact]
        public void OldLayoutAdapter_WritesNameColumnFromTheRow()
        {
            Execute("CREATE TABLE Students (id INT PRIMARY KEY, name NVARCHAR(100))");
            // With false, both the table and the adapter use the two columns id and name, which
            // match the CREATE TABLE above.
            var table = new StudentsDataTable(false);
            table.Rows.Add(1, "Ivanov Ivan");
            table.Rows.Add(2, "Petrov Petr");
            var adapter = new StudentsTableAdapter(false, _connectionString);
            // Both rows are inserted here, and the count is not checked; after this call only the
            // edit below is pending.
            adapter.Update(table);

            table.Rows[1]["name"] = "Sidorov Petr";
            // Only the edited row is pending, so Update writes one row.
            Assert.Equal(1, adapter.Update(table));
            Assert.Equal(new[] { "1 Ivanov Ivan", "2 Sidorov Petr" }, Query("SELECT id || ' ' || name FROM Students ORDER BY id"));
        }

        [SqliteFact]
        public void NewLayoutAdapter_BringsOldLayoutTableToNewLayout()
        {
            Execute("CREATE TABLE Students (id INT PRIMARY KEY, lastname NVARCHAR(100), firstname NVARCHAR(100), midname NVARCHAR(100))");
            var table = new StudentsDataTable(false);
            table.Rows.Add(1, "Ivanov");

            // The table was built with false (a single name column), but the adapter was built
            // with true and writes to the split columns. After Update the table reports
            // UsesNewDataSchema, so the adapter converted it. "Ivanov" lands in lastname and the
            // other two columns stay NULL, which ifnull prints as '-'.
            Assert.Equal(1, new StudentsTableAdapter(true, _connectionString).Update(table));
            Assert.True(table.UsesNewDataSchema);
            Assert.Equal(new[] { "1 Ivanov - -" },
                Query("SELECT id || ' ' || lastname || ' ' || ifnull(firstname, '-') || ' ' || ifnull(midname, '-') FROM Students"));
        }

        [SqliteFact]
        public void DeleteNonAdminUsers_KeepsAdmins_AndRollsBackWithItsTransaction()
        {
            Execute("CREATE TABLE Instructors (id INT PRIMARY KEY, usertype INT)");
            var table = new InstructorsDataTable();
            table.Rows.Add(1, -1);
            table.Rows.Add(2, 0);
            table.Rows.Add(3, 1);
            var adapter = new InstructorsTableAdapter(_connectionString);
            adapter.Update(table);

            // The connection is opened by hand so that BeginTransaction has an open connection,
            // and it stays open for both DeleteNonAdminUsers calls until the Close below.
            adapter.Connection.Open();
            adapter.Transaction = (SqlCeTransaction)adapter.Connection.BeginTransaction();
            adapter.DeleteNonAdminUsers();
            // Query reads over a connection of its own, so rolling back first means it sees all
            // three rows.
            adapter.Transaction.Rollback();
            Assert.Equal(new[] { "1", "2", "3" }, Query("SELECT id FROM Instructors ORDER BY id"));

            // With the transaction cleared, the second call writes directly. Rows with usertype 0
            // and 1 go, and only id 1, with usertype -1, stays.
            adapter.Transaction = null;
            adapter.DeleteNonAdminUsers();
            adapter.Connection.Close();
            Assert.Equal(new[] { "1" }, Query("SELECT id FROM Instructors ORDER BY id"));
        }

        /// <summary>
        /// Statements that return no rows give an empty list, which is dropped.
        /// </summary>
        private void Execute(string sql) => Query(sql);

        private List<string> Query(string sql)
        {
            var result = new List<string>();
            using (var connection = new SqlCeConnection(_connectionString))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Only column 0 is read, so queries that need more than one value join
                        // them with || into one column.
                        result.Add(Convert.ToString(reader.GetValue(0)));
                    }
                }
            }
            return result;
        }
    }
}
