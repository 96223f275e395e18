/*
 * Encrypts text with AES, using a key derived from the secret on every call with PBKDF2 (fixed
 * salt, 1000 iterations, SHA-1). Each encryption uses the IV that Aes.Create generates. That IV is
 * written with a 4-byte length ahead of the ciphertext, so decryption can read it back. Both sides
 * must use the same secret.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Telrerex.Engine.Components
{
    /// <summary>
    /// AES with a key derived from a shared secret; the text is base64 of the IV length, the IV and the cipher.
    /// </summary>
    public static class Crypto
    {
        private static readonly byte[] salt = Encoding.ASCII.GetBytes("Telrerex");

        public static string EncryptStringAES(string plainText, string sharedSecret)
        {
            using (Aes aes = CreateAes(sharedSecret))
            using (MemoryStream output = new MemoryStream())
            {
                // BitConverter uses the machine's byte order, and DecryptStringAES reads the
                // length back the same way. The AES IV is 16 bytes.
                output.Write(BitConverter.GetBytes(aes.IV.Length), 0, 4);
                output.Write(aes.IV, 0, aes.IV.Length);

                // Disposing the writer and the CryptoStream flushes the final padded block. Only
                // after that does ToArray hold the full ciphertext, and ToArray still works on a
                // closed MemoryStream.
                using (CryptoStream crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                using (StreamWriter writer = new StreamWriter(crypto))
                    writer.Write(plainText);

                return Convert.ToBase64String(output.ToArray());
            }
        }

        public static string DecryptStringAES(string cipherText, string sharedSecret)
        {
            using (Aes aes = CreateAes(sharedSecret))
            using (MemoryStream input = new MemoryStream(Convert.FromBase64String(cipherText)))
            {
                byte[] length = new byte[4];
                // ReadExactly throws when the input is shorter than the length prefix or the IV it
                // announces.
                input.ReadExactly(length, 0, 4);
                byte[] iv = new byte[BitConverter.ToInt32(length, 0)];
                input.ReadExactly(iv, 0, iv.Length);
                aes.IV = iv;

                using (CryptoStream crypto = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (StreamReader reader = new StreamReader(crypto))
                    return reader.ReadToEnd();
            }
        }

        private static Aes CreateAes(string sharedSecret)
        {
            Aes aes = Aes.Create();
            // Derives KeySize / 8 bytes, which is 32 for the default 256-bit key.
            aes.Key = Rfc2898DeriveBytes.Pbkdf2(sharedSecret, salt, 1000, HashAlgorithmName.SHA1, aes.KeySize / 8);
            return aes;
        }
    }
}
