using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Linq;
using System.Text;

namespace Forward.NetExam.DB.DataSet
{
    /// <summary>
    /// Base of the typed table adapters: saves the added and changed rows of one typed table into
    /// the table of the same name in an SQL Server Compact database, one parameter per column.
    /// </summary>
    public abstract class TableAdapterBase<TDataTable, TRow>
        where TDataTable : DataTable, new()
        where TRow : DataRow
    {
        protected TableAdapterBase(string tableName, string connectionString)
        {
            TableName = tableName;
            Connection = new SqlCeConnection(connectionString);
            Columns = new TDataTable().Columns.Cast<DataColumn>().ToDictionary(it => it.ColumnName, it => it.DataType);
        }

        public SqlCeConnection Connection { get; }

        /// <summary>
        /// When set, the commands run inside it, and the caller commits or rolls back.
        /// </summary>
        public SqlCeTransaction Transaction { get; set; }

        protected string TableName { get; }

        /// <summary>
        /// Column name and CLR type of each column of the typed table, in its column order.
        /// </summary>
        protected Dictionary<string, Type> Columns { get; }

        protected DbType GetDbTypeByClrType(Type type) => Type.GetTypeCode(type) switch
        {
            TypeCode.Boolean => DbType.Boolean,
            TypeCode.Byte => DbType.Byte,
            TypeCode.Int16 => DbType.Int16,
            TypeCode.Int32 => DbType.Int32,
            TypeCode.Int64 => DbType.Int64,
            TypeCode.Double => DbType.Double,
            TypeCode.Decimal => DbType.Decimal,
            TypeCode.DateTime => DbType.DateTime,
            TypeCode.String => DbType.String,
            _ => type == typeof(Guid) ? DbType.Guid : DbType.Binary,
        };

        /// <summary>
        /// INSERT INTO [table] ([c0], [c1], ...) VALUES (@p0, @p1, ...) over every column.
        /// </summary>
        protected virtual void InitInsertCommand(SqlCeDataAdapter adapter)
        {
            adapter.InsertCommand = NewCommand();

            var columns = Columns.Keys.ToList();
            adapter.InsertCommand.CommandText = new StringBuilder("INSERT INTO [").Append(TableName).Append("] (")
                .Append(string.Join(", ", columns.Select(it => "[" + it + "]")))
                .Append(") VALUES (")
                .Append(string.Join(", ", columns.Select((it, i) => "@p" + i)))
                .Append(")").ToString();

            for (int i = 0; i < columns.Count; i++)
            {
                adapter.InsertCommand.Parameters.Add(NewParameter(i, columns[i], DataRowVersion.Current));
            }
        }

        /// <summary>
        /// UPDATE [table] SET [c0] = @p0, ... WHERE ([id] = @pN) over every column; the row is found
        /// by the id it was read or last saved with.
        /// </summary>
        protected virtual void InitUpdateCommand(SqlCeDataAdapter adapter)
        {
            adapter.UpdateCommand = NewCommand();

            var columns = Columns.Keys.ToList();
            adapter.UpdateCommand.CommandText = new StringBuilder("UPDATE [").Append(TableName).Append("] SET ")
                .Append(string.Join(", ", columns.Select((it, i) => "[" + it + "] = @p" + i)))
                .Append(" WHERE ([id] = @p").Append(columns.Count).Append(")").ToString();

            for (int i = 0; i < columns.Count; i++)
            {
                adapter.UpdateCommand.Parameters.Add(NewParameter(i, columns[i], DataRowVersion.Current));
            }

            adapter.UpdateCommand.Parameters.Add(NewParameter(columns.Count, "id", DataRowVersion.Original));
        }

        /// <summary>
        /// Saves the added and changed rows of the table (deleted ones are left alone) and returns
        /// how many were saved.
        /// </summary>
        public virtual int Update(TDataTable dataTable)
        {
            using (var adapter = new SqlCeDataAdapter())
            {
                InitInsertCommand(adapter);
                InitUpdateCommand(adapter);
                adapter.InsertCommand.Transaction = Transaction;
                adapter.UpdateCommand.Transaction = Transaction;

                return adapter.Update(dataTable.Select(null, null, DataViewRowState.Added | DataViewRowState.ModifiedCurrent));
            }
        }

        private SqlCeCommand NewCommand() => new SqlCeCommand
        {
            Connection = this.Connection,
            CommandType = CommandType.Text,
        };

        private SqlCeParameter NewParameter(int index, string columnName, DataRowVersion version) =>
            new SqlCeParameter("@p" + index, GetDbTypeByClrType(Columns[columnName]), 0, ParameterDirection.Input, true, 0, 0, columnName, version, null);
    }
}
