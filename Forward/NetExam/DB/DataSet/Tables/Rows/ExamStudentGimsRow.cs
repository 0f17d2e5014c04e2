using System.Data;

namespace Forward.NetExam.DB.DataSet.Tables.Rows
{
    /// <summary>
    /// A row of ExamStudentGimsDataTable, in the namespace its adapter names.
    /// </summary>
    public class ExamStudentGimsRow : DataRow
    {
        internal ExamStudentGimsRow(DataRowBuilder builder) : base(builder)
        {
        }
    }
}
