/*
 * Passes the table name ExamStudentGims and a connection string to the shared TableAdapterBase,
 * adding nothing of its own.
 */
using System.ComponentModel;

namespace Forward.NetExam.DB.DataSet.Forward.NetExam.DB
{
    [DataObject(true)]
    public class ExamStudentGimsTableAdapter : TableAdapterBase<ExamStudentGimsDataTable, global::Forward.NetExam.DB.DataSet.Tables.Rows.ExamStudentGimsRow>
    {
        public ExamStudentGimsTableAdapter(string connectionString)
            : base("ExamStudentGims", connectionString)
        {
        }
    }
}
