/*
 * Encrypts and decrypts strings with AES, deriving both the key and the IV from a password and
 * salt through Rfc2898DeriveBytes, and carries ciphertext as Base64 text. Decrypt recovers the
 * data only with the same password and salt that Encrypt used.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SomeKit.Security
{
    public static class AES
    {
        public static string Encrypt(string dataToEncrypt, string password, string salt)
        {
            AesManaged aes = null;
            MemoryStream memoryStream = null;
            CryptoStream cryptoStream = null;

            try
            {
                // The salt string is UTF-8 encoded, and Rfc2898DeriveBytes rejects a salt shorter
                // than 8 bytes with an ArgumentException.
                var key = new Rfc2898DeriveBytes(password, Encoding.UTF8.GetBytes(salt));
                aes = new AesManaged();
                // Successive GetBytes calls continue one derived stream: with AesManaged's default
                // 256-bit key and 128-bit block, the key takes the first 32 bytes and the IV the
                // next 16, so Decrypt must request them in the same order and sizes.
                aes.Key = key.GetBytes(aes.KeySize / 8);
                aes.IV = key.GetBytes(aes.BlockSize / 8);
                memoryStream = new MemoryStream();
                cryptoStream = new CryptoStream(memoryStream, aes.CreateEncryptor(), CryptoStreamMode.Write);
                byte[] clearBytes = Encoding.UTF8.GetBytes(dataToEncrypt);
                cryptoStream.Write(clearBytes, 0, clearBytes.Length);
                // FlushFinalBlock writes the final padded block; without it, the tail of the data
                // would be missing from the output.
                cryptoStream.FlushFinalBlock();
                byte[] encryptedBytes = memoryStream.ToArray();
                return Convert.ToBase64String(encryptedBytes);
            }
            finally
            {
                if (cryptoStream != null)
                    cryptoStream.Close();
                if (memoryStream != null)
                    memoryStream.Close();
                if (aes != null)
                    aes.Clear();
            }
        }

        public static string Decrypt(string dataToDecrypt, string password, string salt)
        {
            AesManaged aes = null;
            MemoryStream memoryStream = null;
            CryptoStream cryptoStream = null;

            try
            {
                var key = new Rfc2898DeriveBytes(password, Encoding.UTF8.GetBytes(salt));
                aes = new AesManaged();
                aes.Key = key.GetBytes(aes.KeySize / 8);
                aes.IV = key.GetBytes(aes.BlockSize / 8);
                memoryStream = new MemoryStream();
                cryptoStream = new CryptoStream(memoryStream, aes.CreateDecryptor(), CryptoStreamMode.Write);
                byte[] encryptedBytes = Convert.FromBase64String(dataToDecrypt);
                cryptoStream.Write(encryptedBytes, 0, encryptedBytes.Length);
                // Padding is checked and removed here, so ciphertext made with a different
                // password or salt usually throws a CryptographicException.
                cryptoStream.FlushFinalBlock();
                byte[] decryptedBytes = memoryStream.ToArray();
                return Encoding.UTF8.GetString(decryptedBytes, 0, decryptedBytes.Length);
            }
            finally
            {
                // There is no catch, so the streams and key are released here and any exception
                // still reaches the caller.
                if (cryptoStream != null)
                    cryptoStream.Close();
                if (memoryStream != null)
                    memoryStream.Close();
                if (aes != null)
                    aes.Clear();
            }
        }
    }
}
