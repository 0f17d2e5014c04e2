using System.IO;

namespace Forward.NetExam.Service
{
    /// <summary>
    /// Turns a database into a backup and back; a backup is the database file protected with the
    /// password bytes the serializer was given.
    /// </summary>
    public interface IDatabaseSerializer
    {
        Stream Serialize();

        void Deserialize(Stream stream);
    }
}
