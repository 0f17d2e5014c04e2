namespace SSCEToSQLiteMigrator.DB
{
    /// <summary>
    /// One row of the SystemRegistry table, read from SSCE and written to SQLite.
    /// </summary>
    public record SystemRegistryData
    {
        public string KEY { get; set; }
        public string VALUE { get; set; }
    }
}
