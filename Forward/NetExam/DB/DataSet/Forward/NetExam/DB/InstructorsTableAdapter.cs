/*
 * Instructors adapter that adds a single bulk delete to the TableAdapterBase behaviour.
 */
using System.ComponentModel;
using System.Data.SqlServerCe;

namespace Forward.NetExam.DB.DataSet.Forward.NetExam.DB
{
    [DataObject(true)]
    public class InstructorsTableAdapter : TableAdapterBase<InstructorsDataTable, InstructorsRow>
    {
        public InstructorsTableAdapter(string connectionString)
                : base("Instructors", connectionString)
        {
        }

        internal void DeleteNonAdminUsers()
        {
            using (SqlCeCommand cmd = this.Connection.CreateCommand())
            {
                cmd.Transaction = Transaction;
                // Deletes rows whose usertype differs from -1; rows with usertype -1 or NULL stay,
                // because NULL <> -1 is not true in SQL.
                cmd.CommandText = "DELETE FROM " + TableName + " WHERE usertype <> -1";
                cmd.ExecuteNonQuery();
            }
        }
    }
}
