// Stand-in for SQL Server Compact's SqlCeParameter: a plain parameter that SqlCeCommand hands on
// to SQLite when it runs. Only the members that the project's code calls.
using System.Data.Common;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeParameter : DbParameter
    {
        public SqlCeParameter()
        {
        }

        /// <summary>
        /// The form the table adapters use; precision and scale mean nothing to SQLite.
        /// </summary>
        public SqlCeParameter(string parameterName, DbType dbType, int size, ParameterDirection direction, bool isNullable,
            byte precision, byte scale, string sourceColumn, DataRowVersion sourceVersion, object value)
        {
            ParameterName = parameterName;
            DbType = dbType;
            Size = size;
            Direction = direction;
            IsNullable = isNullable;
            SourceColumn = sourceColumn;
            SourceVersion = sourceVersion;
            Value = value;
        }

        private DbType? _dbType;

        /// <summary>
        /// Until it is set, SQLite takes the type from the value, as ADO.NET parameters do.
        /// </summary>
        public override DbType DbType
        {
            get => _dbType ?? DbType.String;
            set => _dbType = value;
        }

        internal bool IsTyped => _dbType != null;

        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        public override bool IsNullable { get; set; }

        public override string ParameterName { get; set; }

        public override int Size { get; set; }

        public override string SourceColumn { get; set; }

        public override bool SourceColumnNullMapping { get; set; }

        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;

        public override object Value { get; set; }

        public override void ResetDbType() => _dbType = null;
    }
}
