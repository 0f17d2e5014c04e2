/*
 * Passes the table name ExamStudents and the connection string to TableAdapterBase, adding nothing
 * of its own.
 */
using System.ComponentModel;

namespace Forward.NetExam.DB.DataSet.Forward.NetExam.DB
{
    [DataObject(true)]
    public class ExamStudentsTableAdapter : TableAdapterBase<ExamStudentsDataTable, ExamStudentsRow>
    {
        public ExamStudentsTableAdapter(string connectionString)
            : base("ExamStudents", connectionString)
        {
        }
    }
}
