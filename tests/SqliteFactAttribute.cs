using System.Runtime.InteropServices;
using Xunit;

namespace ExamCentre.Tests
{
    /// <summary>
    /// A fact that needs System.Data.SQLite's native library, which ships for Linux x64 only: elsewhere it is skipped.
    /// </summary>
    public sealed class SqliteFactAttribute : FactAttribute
    {
        public SqliteFactAttribute()
        {
            if (RuntimeInformation.OSArchitecture != Architecture.X64)
            {
                Skip = "System.Data.SQLite ships no native library for " + RuntimeInformation.OSArchitecture + " on Linux";
            }
        }
    }
}
