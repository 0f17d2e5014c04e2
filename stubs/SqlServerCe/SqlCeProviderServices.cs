// Stand-in for SQL Server Compact's EF6 provider services (invariant System.Data.SqlServerCe.4.0):
// hands on to System.Data.SQLite's EF6 provider, with the commands it makes wrapped in SqlCeCommand
// so that EF can give them a SqlCeConnection.
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.SQLite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeProviderServices : DbProviderServices
    {
        /// <summary>
        /// The member EF reads when it loads the provider named in the config file.
        /// </summary>
        public static readonly SqlCeProviderServices Instance = new SqlCeProviderServices();

        private static DbProviderServices SQLite =>
            (DbProviderServices)DbConfiguration.DependencyResolver.GetService(typeof(DbProviderServices), "System.Data.SQLite.EF6");

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree) =>
            new SqlCeCommandDefinition(SQLite.CreateCommandDefinition(providerManifest, commandTree));

        protected override string GetDbProviderManifestToken(DbConnection connection) =>
            SQLite.GetProviderManifestToken(((SqlCeConnection)connection).Inner);

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken) =>
            SQLite.GetProviderManifest(manifestToken);

        private sealed class SqlCeCommandDefinition : DbCommandDefinition
        {
            private readonly DbCommandDefinition _inner;

            public SqlCeCommandDefinition(DbCommandDefinition inner)
            {
                _inner = inner;
            }

            public override DbCommand CreateCommand() => new SqlCeCommand((SQLiteCommand)_inner.CreateCommand());
        }
    }
}
