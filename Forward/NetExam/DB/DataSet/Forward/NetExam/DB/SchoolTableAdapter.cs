/*
 * Adapter for the School table that only passes its name and connection string to
 * TableAdapterBase.
 */
using System.ComponentModel;

namespace Forward.NetExam.DB.DataSet.Forward.NetExam.DB
{
    [DataObject(true)]
    public class SchoolTableAdapter : TableAdapterBase<SchoolDataTable, SchoolRow>
    {
        public SchoolTableAdapter(string connectionString)
            : base("School", connectionString)
        {
        }
    }
}
