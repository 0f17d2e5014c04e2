// Stand-in for SQL Server Compact's SqlCeConnection: hands on to System.Data.SQLite, so a .sdf
// file here is an SQLite database. Only the members that the project's code calls.
using System.Data.Common;
using System.Data.SQLite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : DbConnection
    {
        private string _connectionString;

        public SqlCeConnection()
        {
            Inner = new SQLiteConnection();
            // EF watches the state of the connection it was given, not of the one behind it.
            Inner.StateChange += (sender, e) => OnStateChange(e);
        }

        public SqlCeConnection(string connectionString) : this()
        {
            ConnectionString = connectionString;
        }

        internal SQLiteConnection Inner { get; }

        /// <summary>
        /// Keeps the SQL Server Compact string; SQLite gets its Data Source and Password only, the
        /// other keys (buffer, temp file and database sizes, Persist Security Info) mean nothing there.
        /// </summary>
        public override string ConnectionString
        {
            get => _connectionString;
            set
            {
                _connectionString = value;
                var source = new DbConnectionStringBuilder { ConnectionString = value };
                var target = new SQLiteConnectionStringBuilder();
                if (source.TryGetValue("Data Source", out object file))
                {
                    target.DataSource = (string)file;
                }
                if (source.TryGetValue("Password", out object password) && !string.IsNullOrEmpty((string)password))
                {
                    target.Password = (string)password;
                }
                Inner.ConnectionString = target.ConnectionString;
            }
        }

        public override string Database => Inner.Database;

        public override string DataSource => Inner.DataSource;

        public override string ServerVersion => Inner.ServerVersion;

        public override ConnectionState State => Inner.State;

        protected override DbProviderFactory DbProviderFactory => SqlCeProviderFactory.Instance;

        public override void Open() => Inner.Open();

        public override void Close() => Inner.Close();

        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);

        public new SqlCeCommand CreateCommand() => new SqlCeCommand { Connection = this };

        protected override DbCommand CreateDbCommand() => CreateCommand();

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) =>
            new SqlCeTransaction(this, Inner.BeginTransaction(isolationLevel));

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
