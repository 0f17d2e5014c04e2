/*
 * Protects backups with AES. Protect writes the random IV first and the ciphertext after it.
 * Unprotect reads an IV of the same length back from the front, then decrypts the rest. Both
 * derive the key the same way through Create, so a backup opens only with the same password bytes.
 */
using System.IO;
using System.Security.Cryptography;

namespace Forward.NetExam.Service
{
    /// <summary>
    /// Protection of backup files: AES with the SHA-256 of the password bytes as key and a random
    /// IV written before the encrypted file.
    /// </summary>
    internal static class BackupCipher
    {
        public static Stream Protect(byte[] file, byte[] password)
        {
            using (var aes = Create(password))
            using (var encryptor = aes.CreateEncryptor())
            {
                var result = new MemoryStream();
                // Aes.Create gives a fresh random IV. Storing it first lets Unprotect recover it.
                result.Write(aes.IV, 0, aes.IV.Length);
                var encrypted = encryptor.TransformFinalBlock(file, 0, file.Length);
                result.Write(encrypted, 0, encrypted.Length);
                result.Position = 0;
                return result;
            }
        }

        public static byte[] Unprotect(Stream backup, byte[] password)
        {
            using (var aes = Create(password))
            using (var data = new MemoryStream())
            {
                backup.CopyTo(data);
                var bytes = data.ToArray();
                // The length comes from a fresh instance, 16 bytes for AES, which matches what
                // Protect wrote.
                var iv = new byte[aes.IV.Length];
                System.Array.Copy(bytes, iv, iv.Length);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(bytes, iv.Length, bytes.Length - iv.Length);
                }
            }
        }

        private static Aes Create(byte[] password)
        {
            var aes = Aes.Create();
            using (var sha = SHA256.Create())
            {
                // A SHA-256 hash is 32 bytes, so the key is always 256 bits, whatever the password
                // length.
                aes.Key = sha.ComputeHash(password);
            }
            return aes;
        }
    }
}
