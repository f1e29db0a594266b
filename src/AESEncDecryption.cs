using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace torreRio
{
    /// <summary>
    /// Decrypts the AES values of the config and of the database: Base64 of OpenSSL's salted format
    /// ("Salted__", an 8-byte salt, then AES-256-CBC with PKCS#7 padding), key and IV derived from the
    /// key text with PBKDF2-HMAC-SHA256, 10000 iterations (openssl enc -aes-256-cbc -pbkdf2 -md sha256).
    /// A value that is not a cipher text of that key comes back as it is, so plain values pass through.
    /// </summary>
    public class AESEncDecryption
    {
        private static readonly byte[] SaltedMagic = Encoding.ASCII.GetBytes("Salted__");

        public string AesDecryptString(string cipherText, string key)
        {
            try
            {
                byte[] data = Convert.FromBase64String(cipherText);
                if (data.Length < 32 || (data.Length - 16) % 16 != 0 || !data.Take(8).SequenceEqual(SaltedMagic))
                    return cipherText;

                byte[] salt = data.Skip(8).Take(8).ToArray();
                using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(key), salt, 10000, HashAlgorithmName.SHA256))
                using (Aes aes = Aes.Create())
                {
                    aes.Key = kdf.GetBytes(32);
                    aes.IV = kdf.GetBytes(16);
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        byte[] plain = decryptor.TransformFinalBlock(data, 16, data.Length - 16);
                        return new UTF8Encoding(false, true).GetString(plain);
                    }
                }
            }
            catch (Exception)
            {
                return cipherText;
            }
        }
    }
}
