/*
 * Plain entity classes, one for each set the migration context exposes. CopyEntities reads each
 * set from SSCE and adds it to SQLite unchanged, except for the two fields below.
 */
namespace NetExam.DataAccess.DB.Entities
{
    // The records the migrator moves: each keeps its Id as it is, plus the columns the migration
    // changes.

    public class TicketCategory { public int Id { get; set; } }

    public class Image { public int Id { get; set; } }

    public class QuestionCategory { public int Id { get; set; } }

    public class StudentCategory { public int Id { get; set; } }

    public class Ticket { public int Id { get; set; } }

    public class Question { public int Id { get; set; } }

    public class Answer { public int Id { get; set; } }

    public class School { public int Id { get; set; } }

    public class Instructor { public int Id { get; set; } }

    public class Group { public int Id { get; set; } }

    public class Student
    {
        public int Id { get; set; }
        /// <summary>
        /// CopyEntities adds one to this before saving.
        /// </summary>
        public int CategoryType { get; set; }
    }

    public class InstructorsToGroupsLink { public int Id { get; set; } }

    public class Exam { public int Id { get; set; } }

    public class ExamStudent { public int Id { get; set; } }

    public class ExamStudentGims { public int Id { get; set; } }

    public class ExamArchiveEntry
    {
        public int Id { get; set; }
        /// <summary>
        /// CopyEntities adds one to this before saving, as it does for Student.CategoryType.
        /// </summary>
        public int VehicleCategory { get; set; }
    }
}
