/*
 * Encrypts short secrets with AES to Base64 text and decrypts them back. One 48-byte block is
 * derived once, on the type's first use, from fixed inputs with PBKDF2. Create splits that block
 * into the 32-byte key and the 16-byte IV, so Decrypt undoes Encrypt in any process.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RenmeDor.Security.StdInterface
{
    /// <summary>
    /// Encrypts the secrets the repository and the callers keep (passwords, tokens) as Base64 text
    /// that Decrypt turns back.
    /// </summary>
    public static class CryptoService
    {
        private static readonly byte[] _key = new Rfc2898DeriveBytes("RenmeDor repository secrets", Encoding.UTF8.GetBytes("RenmeDor.Security"), 1000).GetBytes(48);

        public static string Encrypt(string text)
        {
            using (Aes aes = Create())
            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    // Null is encrypted as the empty string, so it decrypts to "" rather than
                    // null.
                    byte[] data = Encoding.UTF8.GetBytes(text ?? string.Empty);
                    cs.Write(data, 0, data.Length);
                }
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        public static string Decrypt(string text)
        {
            using (Aes aes = Create())
            {
                // Text that is not Base64, or was not produced by Encrypt, throws here or in
                // TransformFinalBlock; nothing is caught.
                byte[] data = Convert.FromBase64String(text);
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
            }
        }

        private static Aes Create()
        {
            Aes aes = Aes.Create();
            aes.Key = _key.Take(32).ToArray();
            aes.IV = _key.Skip(32).ToArray();
            return aes;
        }
    }
}
