/*
 * Runs the table adapters against SQL Server Compact files in a chosen folder and prints what ends
 * up stored. Make prepares each file with its tables and returns the connection string that the
 * adapters and Print then share. Students are saved twice into the new layout, the second time
 * after one edit, and once into the older layout. Instructors are saved and then trimmed by
 * DeleteNonAdminUsers, and three queries print the remaining rows.
 */
using System;
using System.Data.SqlServerCe;
using System.IO;
using Forward.NetExam.DB.DataSet;
using Forward.NetExam.DB.DataSet.Forward.NetExam.DB;

namespace AdapterExample
{
    /// <summary>
    /// Saves students into made .sdf files in the new and the older layout, then deletes the
    /// non-admin instructors. Usage: AdapterExample.exe [folder]
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // With no argument, the files go to an adapters folder under the user's temp folder;
            // CreateDirectory does nothing when the folder already exists.
            string folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "adapters");
            Directory.CreateDirectory(folder);

            // The new layout: lastname, firstname, midname.
            string newDb = Make(Path.Combine(folder, "new.sdf"),
                "CREATE TABLE Students (id INT PRIMARY KEY, lastname NVARCHAR(100), firstname NVARCHAR(100), midname NVARCHAR(100))",
                "CREATE TABLE Instructors (id INT PRIMARY KEY, usertype INT)");
            var students = new StudentsDataTable();
            students.Rows.Add(1, "Ivanov", "Ivan", "Ivanovich");
            students.Rows.Add(2, "Petrova", "Anna", "Ivanovna");
            Console.WriteLine("new layout: saved " + new StudentsTableAdapter(true, newDb).Update(students));
            // Row index 1 is the second added row, id 2; its lastname is changed between the two
            // saves.
            students.Rows[1]["lastname"] = "Orlova";
            Console.WriteLine("new layout: changed " + new StudentsTableAdapter(true, newDb).Update(students));

            // The older layout: one name column, filled from the row's name.
            string oldDb = Make(Path.Combine(folder, "old.sdf"), "CREATE TABLE Students (id INT PRIMARY KEY, name NVARCHAR(100))");
            var oldStudents = new StudentsDataTable(false);
            oldStudents.Rows.Add(1, "Ivanov Ivan");
            Console.WriteLine("old layout: saved " + new StudentsTableAdapter(false, oldDb).Update(oldStudents));

            var instructors = new InstructorsDataTable();
            // The three instructors have usertype -1, 0 and 1, so the printout after
            // DeleteNonAdminUsers shows which of these values it keeps.
            instructors.Rows.Add(1, -1);
            instructors.Rows.Add(2, 0);
            instructors.Rows.Add(3, 1);
            var adapter = new InstructorsTableAdapter(newDb);
            adapter.Update(instructors);
            // The caller opens the adapter's Connection by hand for DeleteNonAdminUsers and closes
            // it right after.
            adapter.Connection.Open();
            adapter.DeleteNonAdminUsers();
            adapter.Connection.Close();

            Print(newDb, "SELECT id || ' ' || lastname || ' ' || firstname || ' ' || midname FROM Students");
            Print(oldDb, "SELECT id || ' ' || name FROM Students");
            Print(newDb, "SELECT id || ' usertype ' || usertype FROM Instructors");
        }

        // Makes a database file with the given tables; returns its connection string.
        static string Make(string file, params string[] tables)
        {
            // Any file left from an earlier run is removed first, so the CREATE TABLE statements
            // below do not meet existing tables.
            File.Delete(file);
            string connectionString = $"Data Source={file};Password=example;Persist Security Info=True; Max Buffer Size=1024; Temp File Max Size=1024; Max Database Size=2048";
            using (var connection = new SqlCeConnection(connectionString))
            {
                connection.Open();
                // Each string in tables runs as its own command on the one open connection, in the
                // order given.
                foreach (string table in tables)
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = table;
                        command.ExecuteNonQuery();
                    }
                }
            }
            return connectionString;
        }

        static void Print(string connectionString, string query)
        {
            using (var connection = new SqlCeConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = query;
                var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // Only the first column is read, which is why each query concatenates its
                    // fields into one value.
                    Console.WriteLine("  " + reader.GetValue(0));
                }
            }
        }
    }
}
