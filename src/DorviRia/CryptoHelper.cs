/*
 * Decodes a Base64 payload whose first 16 bytes are the AES initialization vector and whose
 * remaining bytes are CBC ciphertext with PKCS7 padding. It decrypts with the UTF-8 bytes of
 * Config.AES_KEY as the key and returns the plaintext decoded as UTF-8.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MelneVia.DorviRia
{
    public static class CryptoHelper
    {
        public static string DecryptData(string encryptedData)
        {
            // Any failure here is logged and returns null instead of throwing: null or non-Base64
            // input, fewer than 16 decoded bytes, a key byte length AES rejects, or bad padding.
            try
            {
                byte[] encryptedBytes = Convert.FromBase64String(encryptedData);
                byte[] iv = new byte[16];
                Array.Copy(encryptedBytes, 0, iv, 0, 16);
                byte[] cipherBytes = new byte[encryptedBytes.Length - 16];
                Array.Copy(encryptedBytes, 16, cipherBytes, 0, cipherBytes.Length);

                using (Aes aes = Aes.Create())
                {
                    aes.Key = Encoding.UTF8.GetBytes(Config.AES_KEY);
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;

                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        byte[] plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
                        return Encoding.UTF8.GetString(plainBytes);
                    }
                }
            }
            catch (Exception exception)
            {
                App.LogIgnoredException("Failed to decrypt configuration data", exception);
                return null;
            }
        }
    }
}
