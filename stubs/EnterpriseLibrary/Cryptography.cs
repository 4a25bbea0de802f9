// Stand-in for the Enterprise Library cryptography block's key archive, with only the members that
// this library (and its tests) call. Its archive format is its own: a 16-byte salt, then the key
// encrypted with AES under a key and IV derived from the passphrase with Rfc2898DeriveBytes.
using System.IO;
using System.Security.Cryptography;

namespace Microsoft.Practices.EnterpriseLibrary.Security.Cryptography
{
    public class ProtectedKey
    {
        internal byte[] EncryptedKey;

        internal ProtectedKey(byte[] encryptedKey)
        {
            EncryptedKey = encryptedKey;
        }
    }

    public static class KeyManager
    {
        const int SaltLength = 16;

        /// <summary>Writes a key archive protected by the passphrase; it stands for the tool that exports the key file.</summary>
        public static void ArchiveKey(Stream archive, byte[] key, string passphrase)
        {
            byte[] salt = new byte[SaltLength];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }
            byte[] encrypted;
            using (Aes aes = CreateAes(passphrase, salt))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                encrypted = encryptor.TransformFinalBlock(key, 0, key.Length);
            }
            archive.Write(salt, 0, salt.Length);
            archive.Write(encrypted, 0, encrypted.Length);
        }

        /// <summary>Reads a key archive protected by the passphrase and protects the key for the scope.</summary>
        public static ProtectedKey RestoreKey(Stream archive, string passphrase, DataProtectionScope scope)
        {
            MemoryStream content = new MemoryStream();
            archive.CopyTo(content);
            byte[] bytes = content.ToArray();
            byte[] salt = new byte[SaltLength];
            System.Array.Copy(bytes, salt, SaltLength);
            byte[] key;
            using (Aes aes = CreateAes(passphrase, salt))
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                key = decryptor.TransformFinalBlock(bytes, SaltLength, bytes.Length - SaltLength);
            }
            return new ProtectedKey(ProtectedData.Protect(key, null, scope));
        }

        /// <summary>Writes the protected key bytes.</summary>
        public static void Write(Stream output, ProtectedKey key)
        {
            output.Write(key.EncryptedKey, 0, key.EncryptedKey.Length);
        }

        static Aes CreateAes(string passphrase, byte[] salt)
        {
            Aes aes = Aes.Create();
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(passphrase, salt, 10000))
            {
                aes.Key = derive.GetBytes(32);
                aes.IV = derive.GetBytes(16);
            }
            return aes;
        }
    }
}
