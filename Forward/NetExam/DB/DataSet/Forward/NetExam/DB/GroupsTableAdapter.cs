/*
 * Adapter for the Groups table that only hands its name and connection string to TableAdapterBase.
 */
using System.ComponentModel;

namespace Forward.NetExam.DB.DataSet.Forward.NetExam.DB
{
    [DataObject(true)]
    public class GroupsTableAdapter : TableAdapterBase<GroupsDataTable, GroupsRow>
    {
        public GroupsTableAdapter(string connectionString)
            : base("Groups", connectionString)
        {
        }
    }
}
