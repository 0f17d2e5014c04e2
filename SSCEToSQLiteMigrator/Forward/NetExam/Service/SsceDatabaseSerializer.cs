using System.Data.Common;
using System.IO;

namespace Forward.NetExam.Service
{
    /// <summary>
    /// Backups of the SQL Server Compact database file named by the connection string.
    /// </summary>
    public class SsceDatabaseSerializer : IDatabaseSerializer
    {
        private readonly string _databasePath;
        private readonly byte[] _password;

        public SsceDatabaseSerializer(string connectionString, byte[] password)
        {
            _databasePath = (string)new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"];
            _password = password;
        }

        public Stream Serialize() => BackupCipher.Protect(File.ReadAllBytes(_databasePath), _password);

        /// <summary>
        /// Puts the backup in place of the database file.
        /// </summary>
        public void Deserialize(Stream stream) => File.WriteAllBytes(_databasePath, BackupCipher.Unprotect(stream, _password));
    }
}
