// Stand-in for SQL Server Compact's SqlCeCommand: runs its text through an SQLiteCommand, handing
// on its own parameters when it runs. Only the members that the project's code calls.
using System.Data.Common;
using System.Data.SQLite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeCommand : DbCommand
    {
        private readonly SqlCeParameterCollection _parameters = new SqlCeParameterCollection();
        private SqlCeConnection _connection;
        private SqlCeTransaction _transaction;

        public SqlCeCommand() : this(new SQLiteCommand())
        {
        }

        /// <summary>
        /// Wraps a command made by SQLite (for EF), taking over the parameters it already holds.
        /// </summary>
        internal SqlCeCommand(SQLiteCommand inner)
        {
            Inner = inner;
            foreach (DbParameter parameter in inner.Parameters)
            {
                _parameters.Add(parameter);
            }
        }

        internal SQLiteCommand Inner { get; }

        /// <summary>
        /// The text goes to SQLite unchanged, so it runs as SQLite's SQL. Statements that SQL
        /// Server Compact accepts, such as SELECT TOP (n), are not understood here.
        /// </summary>
        public override string CommandText { get => Inner.CommandText; set => Inner.CommandText = value; }

        public override int CommandTimeout { get => Inner.CommandTimeout; set => Inner.CommandTimeout = value; }

        public override CommandType CommandType { get => Inner.CommandType; set => Inner.CommandType = value; }

        public override UpdateRowSource UpdatedRowSource { get => Inner.UpdatedRowSource; set => Inner.UpdatedRowSource = value; }

        public override bool DesignTimeVisible { get => Inner.DesignTimeVisible; set => Inner.DesignTimeVisible = value; }

        protected override DbConnection DbConnection
        {
            get => _connection;
            set
            {
                _connection = (SqlCeConnection)value;
                Inner.Connection = _connection?.Inner;
            }
        }

        protected override DbTransaction DbTransaction
        {
            get => _transaction;
            set
            {
                _transaction = (SqlCeTransaction)value;
                Inner.Transaction = _transaction?.Inner;
            }
        }

        protected override DbParameterCollection DbParameterCollection => _parameters;

        public override void Cancel() => Inner.Cancel();

        public override void Prepare() => Inner.Prepare();

        protected override DbParameter CreateDbParameter() => new SqlCeParameter();

        public override int ExecuteNonQuery() => HandOnParameters().ExecuteNonQuery();

        public override object ExecuteScalar() => HandOnParameters().ExecuteScalar();

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => HandOnParameters().ExecuteReader(behavior);

        private SQLiteCommand HandOnParameters()
        {
            Inner.Parameters.Clear();
            foreach (DbParameter parameter in _parameters)
            {
                var handedOn = parameter as SQLiteParameter ?? new SQLiteParameter(parameter.ParameterName)
                {
                    Direction = parameter.Direction,
                    Value = parameter.Value ?? DBNull.Value,
                };
                if (parameter is SqlCeParameter ceParameter && ceParameter.IsTyped)
                {
                    handedOn.DbType = parameter.DbType;
                }
                Inner.Parameters.Add(handedOn);
            }
            return Inner;
        }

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
