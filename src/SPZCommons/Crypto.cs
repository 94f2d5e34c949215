/*
 * Encrypts settings texts with AES under a key fixed in code and stores them as Base64. Transform
 * uses the same key and IV on every call, so DecryptString reverses EncryptString.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace SPZCommons
{
    /// <summary>
    /// Symmetric encryption of the texts kept in the settings (Base64 text)
    /// </summary>
    public static class Crypto
    {
        /// <summary>
        /// SHA-256 yields 32 bytes, so AES runs with a 256-bit key.
        /// </summary>
        static readonly byte[] m_key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("SPZ.MainServer.Settings"));

        public static void EncryptString(ref string result, string text)
        {
            result = Convert.ToBase64String(Transform(true, Encoding.UTF8.GetBytes(text)));
        }

        public static void DecryptString(ref string result, string text)
        {
            result = Encoding.UTF8.GetString(Transform(false, Convert.FromBase64String(text)));
        }

        static byte[] Transform(bool encrypt, byte[] data)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = m_key;
                aes.IV = new byte[16];
                ICryptoTransform t = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
                // TransformFinalBlock adds padding when encrypting and checks it when decrypting,
                // throwing CryptographicException on input that was not produced this way.
                return t.TransformFinalBlock(data, 0, data.Length);
            }
        }
    }
}
