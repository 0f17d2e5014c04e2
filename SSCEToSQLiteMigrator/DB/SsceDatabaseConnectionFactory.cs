/*
 * Supplies an IDbConnectionFactory that treats the given string as a SQL Server Compact connection
 * string and returns a new, unopened SqlCeConnection for it.
 */
using System.Data.Common;
using System.Data.Entity.Infrastructure;
using System.Data.SqlServerCe;

namespace SSCEToSQLiteMigrator.DB
{
    public class SsceDatabaseConnectionFactory : IDbConnectionFactory
    {
        public DbConnection CreateConnection(string nameOrConnectionString)
        {
            return new SqlCeConnection(nameOrConnectionString);
        }
    }
}
