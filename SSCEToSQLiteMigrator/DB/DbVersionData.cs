/*
 * Holds one DBVERSION row read from the SSCE file so MigrateDbVersion can write it into SQLite.
 */
using System;

namespace SSCEToSQLiteMigrator.DB
{
    public record DbVersionData
    {
        public int Id { get; set; }
        public int DbVersion { get; set; }
        public string ContentVersion { get; set; }
        public DateTime UpdateTime { get; set; }
    }
}
