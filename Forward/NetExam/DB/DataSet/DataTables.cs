/*
 * Typed ADO.NET tables and rows for the exam database. Each table adds its columns in its
 * constructor. Each table overrides GetRowType and NewRowFromBuilder, so NewRow and loaded rows
 * come back as its own row class rather than a bare DataRow. Tables that hold only an id derive
 * from IdDataTable. TableAdapterBase builds its INSERT and UPDATE statements from the columns of a
 * table made with the parameterless constructor, so the column order here sets the @p numbering of
 * those statements.
 */
using System;
using System.Data;

namespace Forward.NetExam.DB.DataSet
{
    // The typed tables and rows the table adapters save, each with the columns the code names.

    public class StudentsDataTable : DataTable
    {
        public StudentsDataTable() : this(true)
        {
        }

        /// <summary>
        /// The new layout has split lastname, firstname and midname columns; the older one a single
        /// name column.
        /// </summary>
        public StudentsDataTable(bool useNewDataSchema) : base("Students")
        {
            // Both layouts add id first, so id is always @p0 in the adapter's statements.
            Columns.Add("id", typeof(int));
            if (useNewDataSchema)
            {
                Columns.Add("lastname", typeof(string));
                Columns.Add("firstname", typeof(string));
                Columns.Add("midname", typeof(string));
            }
            else
            {
                Columns.Add("name", typeof(string));
            }
        }

        /// <summary>
        /// Only the new layout has lastname, so this turns true once UpdateDataSchema has run.
        /// </summary>
        public bool UsesNewDataSchema => Columns.Contains("lastname");

        /// <summary>
        /// Brings an older-layout table to the new one: name becomes lastname, and the empty
        /// firstname and midname columns follow it. Row states are kept.
        /// </summary>
        public void UpdateDataSchema()
        {
            // The table must be in the older layout; on a new-layout table Columns["name"] is null
            // and this line throws. Renaming keeps the column's values and its position, so id,
            // name becomes id, lastname, firstname, midname.
            Columns["name"].ColumnName = "lastname";
            // Rows that already exist get DBNull in the added columns.
            Columns.Add("firstname", typeof(string));
            Columns.Add("midname", typeof(string));
        }

        protected override Type GetRowType() => typeof(StudentsRow);

        /// <summary>
        /// DataTable calls this for each new row, with GetRowType naming the same class.
        /// </summary>
        protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new StudentsRow(builder);
    }

    public class StudentsRow : DataRow
    {
        /// <summary>
        /// The constructor is internal, so code outside this assembly gets rows only through the
        /// table.
        /// </summary>
        internal StudentsRow(DataRowBuilder builder) : base(builder)
        {
        }
    }

    public class InstructorsDataTable : DataTable
    {
        /// <summary>
        /// Kept apart from IdDataTable because it also has a usertype column.
        /// </summary>
        public InstructorsDataTable() : base("Instructors")
        {
            Columns.Add("id", typeof(int));
            // -1 marks an administrator.
            Columns.Add("usertype", typeof(int));
        }

        protected override Type GetRowType() => typeof(InstructorsRow);

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new InstructorsRow(builder);
    }

    public class InstructorsRow : DataRow
    {
        internal InstructorsRow(DataRowBuilder builder) : base(builder)
        {
        }
    }

    /// <summary>
    /// A table of the given name with only its id column.
    /// </summary>
    public abstract class IdDataTable<TRow> : DataTable
        where TRow : DataRow
    {
        protected IdDataTable(string tableName) : base(tableName)
        {
            // The only column, so an adapter over such a table writes just [id].
            Columns.Add("id", typeof(int));
        }

        protected override Type GetRowType() => typeof(TRow);
    }

    public class ExamDataTable : IdDataTable<ExamRow>
    {
        public ExamDataTable() : base("Exam")
        {
        }

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new ExamRow(builder);
    }

    public class ExamRow : DataRow
    {
        internal ExamRow(DataRowBuilder builder) : base(builder)
        {
        }
    }

    public class ExamStudentsDataTable : IdDataTable<ExamStudentsRow>
    {
        public ExamStudentsDataTable() : base("ExamStudents")
        {
        }

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new ExamStudentsRow(builder);
    }

    public class ExamStudentsRow : DataRow
    {
        internal ExamStudentsRow(DataRowBuilder builder) : base(builder)
        {
        }
    }

    /// <summary>
    /// Its row class lives in Tables.Rows, unlike the other rows in this file.
    /// </summary>
    public class ExamStudentGimsDataTable : IdDataTable<Tables.Rows.ExamStudentGimsRow>
    {
        public ExamStudentGimsDataTable() : base("ExamStudentGims")
        {
        }

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new Tables.Rows.ExamStudentGimsRow(builder);
    }

    public class GroupsDataTable : IdDataTable<GroupsRow>
    {
        public GroupsDataTable() : base("Groups")
        {
        }

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new GroupsRow(builder);
    }

    public class GroupsRow : DataRow
    {
        internal GroupsRow(DataRowBuilder builder) : base(builder)
        {
        }
    }

    public class InstructorsToGroupsLinksDataTable : IdDataTable<InstructorsToGroupsLinksRow>
    {
        public InstructorsToGroupsLinksDataTable() : base("InstructorsToGroupsLinks")
        {
        }

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new InstructorsToGroupsLinksRow(builder);
    }

    public class InstructorsToGroupsLinksRow : DataRow
    {
        internal InstructorsToGroupsLinksRow(DataRowBuilder builder) : base(builder)
        {
        }
    }

    public class SchoolDataTable : IdDataTable<SchoolRow>
    {
        public SchoolDataTable() : base("School")
        {
        }

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new SchoolRow(builder);
    }

    public class SchoolRow : DataRow
    {
        internal SchoolRow(DataRowBuilder builder) : base(builder)
        {
        }
    }
}
