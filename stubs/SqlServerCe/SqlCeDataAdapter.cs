// Stand-in for SQL Server Compact's SqlCeDataAdapter: the framework's DbDataAdapter saving rows
// through the SqlCeCommands it is given.
using System.Data.Common;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeDataAdapter : DbDataAdapter
    {
    }
}
