/*
 * Adapter for the Students table with two column layouts, picked by the constructor flag. With the
 * flag set, TableAdapterBase builds the insert and update commands; otherwise they are built here,
 * writing lastname into a name column and leaving firstname and midname out. Update matches that
 * flag against the data table's UsesNewDataSchema before the base update runs.
 */
using System.ComponentModel;
using System.Data;
using System.Data.SqlServerCe;
using System.Text;

namespace Forward.NetExam.DB.DataSet.Forward.NetExam.DB
{
    [DataObject(true)]
    public class StudentsTableAdapter : TableAdapterBase<StudentsDataTable, StudentsRow>
    {
        /// <summary>
        /// Fixed at construction; also checked against the table's flag in Update.
        /// </summary>
        private readonly bool _useNewDataSchema;

        public StudentsTableAdapter(bool useNewDataSchema, string connectionString)
            : base("Students", connectionString)
        {
            _useNewDataSchema = useNewDataSchema;
        }

        protected override void InitInsertCommand(SqlCeDataAdapter adapter)
        {
            if (_useNewDataSchema)
            {
                base.InitInsertCommand(adapter);
                return;
            }

            adapter.InsertCommand = new SqlCeCommand
            {
                Connection = this.Connection,
                CommandType = CommandType.Text,
            };

            // Assuming Columns yields id, lastname, firstname, midname, age, the text becomes
            // INSERT INTO [Students] ([id], [name], [age])  VALUES (@p0, @p1, @p2).
            StringBuilder commandText = new StringBuilder("INSERT INTO [").Append(TableName).Append("] (");
            StringBuilder paramsText = new StringBuilder(" VALUES (");

            // Counts only kept columns, so @p numbers have no gaps and 0 marks the first entry,
            // which takes no comma.
            int index = 0;

            foreach (var item in Columns)
            {
                string columnName = item.Key;

                if(columnName == "midname" || columnName == "firstname")
                {
                    continue;
                }

                // The parameter's SourceColumn is also name, so the value is read from a name
                // column of the DataTable, not from lastname.
                if (columnName == "lastname")
                {
                    columnName = "name";
                }

                if(index > 0)
                {
                    paramsText.Append(", ");
                    commandText.Append(", ");
                }

                commandText.Append("[").Append(columnName).Append("]");
                paramsText.Append("@p").Append(index);
              
                // Nullable input parameter, size, precision and scale 0, bound to the Current
                // value of that source column.
                adapter.InsertCommand.Parameters.Add(new SqlCeParameter("@p" + index.ToString(), GetDbTypeByClrType(item.Value), 0, ParameterDirection.Input, true, 0, 0, columnName, DataRowVersion.Current, null));

                index++;
            }

            paramsText.Append(")");
            commandText.Append(") ").Append(paramsText.ToString());

            adapter.InsertCommand.CommandText = commandText.ToString();
        }

        protected override void InitUpdateCommand(SqlCeDataAdapter adapter)
        {
            if (_useNewDataSchema)
            {
                base.InitUpdateCommand(adapter);
                return;
            }

            adapter.UpdateCommand = new SqlCeCommand
            {
                Connection = this.Connection,
                CommandType = CommandType.Text,
            };

            StringBuilder commandText = new StringBuilder("UPDATE [").Append(TableName).Append("] SET ");

            int index = 0;

            foreach (var item in Columns)
            {
                string columnName = item.Key;

                if (columnName == "midname" || columnName == "firstname")
                {
                    continue;
                }

                if (columnName == "lastname")
                {
                    columnName = "name";
                }

                if (index > 0)
                {
                    commandText.Append(", ");
                }

                commandText.Append("[").Append(columnName)
                          .Append("] = @p").Append(index);

                adapter.UpdateCommand.Parameters.Add(new SqlCeParameter("@p" + index.ToString(), GetDbTypeByClrType(item.Value), 0, ParameterDirection.Input, true, 0, 0, columnName, DataRowVersion.Current, null));

                index++;
            }

            // With the same columns the text becomes UPDATE [Students] SET [id] = @p0, [name] =
            // @p1, [age] = @p2 WHERE ([id] = @p3).
            commandText.Append(" WHERE ([id] = @p").Append(index).Append(")");

            var colType = Columns["id"];

            // The key uses the Current id, so a row whose id was edited is matched by its new
            // value.
            adapter.UpdateCommand.Parameters.Add(new SqlCeParameter("@p" + index.ToString(), GetDbTypeByClrType(colType), 0, ParameterDirection.Input, true, 0, 0, "id", DataRowVersion.Current, null));
            adapter.UpdateCommand.CommandText = commandText.ToString();
        }

        public override int Update(StudentsDataTable dataTable)
        {
            // When only one side uses the new schema, UpdateDataSchema is called on the side that
            // does not, so both agree before saving.
            if (dataTable.UsesNewDataSchema && !_useNewDataSchema)
            {
                UpdateDataSchema();
            }
            else if(!dataTable.UsesNewDataSchema && _useNewDataSchema)
            {
                dataTable.UpdateDataSchema();
            }

            return base.Update(dataTable);
        }

        private void UpdateDataSchema()
        {
        }
    }
}
