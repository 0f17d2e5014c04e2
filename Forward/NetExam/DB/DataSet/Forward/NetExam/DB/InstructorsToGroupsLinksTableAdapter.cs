/*
 * Adapter for the InstructorsToGroupsLinks table; it passes that name and the connection string to
 * TableAdapterBase and adds nothing else.
 */
using System.ComponentModel;

namespace Forward.NetExam.DB.DataSet.Forward.NetExam.DB
{
    [DataObject(true)]
    public class InstructorsToGroupsLinksTableAdapter : TableAdapterBase<InstructorsToGroupsLinksDataTable, InstructorsToGroupsLinksRow>
    {
        public InstructorsToGroupsLinksTableAdapter(string connectionString)
            : base("InstructorsToGroupsLinks", connectionString)
        {
        }
    }
}
