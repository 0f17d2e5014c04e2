// Stand-in for SQL Server Compact's provider factory (invariant System.Data.SqlServerCe.4.0):
// makes the stand-in's ADO.NET classes, for EF and DbProviderFactories.
using System.Data.Common;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeProviderFactory : DbProviderFactory
    {
        public static readonly SqlCeProviderFactory Instance = new SqlCeProviderFactory();

        public override DbConnection CreateConnection() => new SqlCeConnection();

        public override DbCommand CreateCommand() => new SqlCeCommand();

        public override DbParameter CreateParameter() => new SqlCeParameter();

        public override DbDataAdapter CreateDataAdapter() => new SqlCeDataAdapter();
    }
}
