/*
 * Adapter for the Exam table: only supplies that name and the connection string to
 * TableAdapterBase.
 */
using System.ComponentModel;

namespace Forward.NetExam.DB.DataSet.Forward.NetExam.DB
{
    [DataObject(true)]
    public class ExamTableAdapter : TableAdapterBase<ExamDataTable, ExamRow>
    {
        public ExamTableAdapter(string connectionString)
            : base("Exam", connectionString)
        {
        }
    }
}
