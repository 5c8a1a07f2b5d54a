/*
 * Encrypts and decrypts strings with Triple DES and passes the ciphertext around as Base64. The
 * key comes from the SHA-1 hash of the password's UTF-16 bytes, resized to the key length. The IV
 * comes from the empty string in the same way, so it is fixed. Equal text under an equal password
 * therefore always gives equal ciphertext.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IoTLoad
{
    // Triple DES over Unicode text; key and IV are hashes of the password
    public sealed class Simple3Des
    {
        private readonly TripleDESCryptoServiceProvider TripleDes = new TripleDESCryptoServiceProvider();

        public Simple3Des(string key)
        {
            // The default Triple DES key is 192 bits, so 24 bytes are needed; SHA-1 gives 20, and
            // Array.Resize pads the last 4 with zeros.
            TripleDes.Key = TruncateHash(key, TripleDes.KeySize / 8);
            // The 64-bit block needs an 8-byte IV, so only the first 8 bytes of the hash are kept.
            TripleDes.IV = TruncateHash("", TripleDes.BlockSize / 8);
        }

        private static byte[] TruncateHash(string key, int length)
        {
            byte[] hash;
            using (SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider())
                hash = sha1.ComputeHash(Encoding.Unicode.GetBytes(key));
            Array.Resize(ref hash, length);
            return hash;
        }

        public string EncryptData(string plaintext)
        {
            // Encoding.Unicode is UTF-16LE; DecryptData must use the same encoding, or the text
            // comes back garbled.
            return Convert.ToBase64String(Transform(TripleDes.CreateEncryptor(), Encoding.Unicode.GetBytes(plaintext)));
        }

        public string DecryptData(string encryptedtext)
        {
            return Encoding.Unicode.GetString(Transform(TripleDes.CreateDecryptor(), Convert.FromBase64String(encryptedtext)));
        }

        private static byte[] Transform(ICryptoTransform transform, byte[] data)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The CryptoStream must be disposed before ToArray, because disposing writes the
                // final padded block; without it the last block would be missing.
                using (CryptoStream cs = new CryptoStream(ms, transform, CryptoStreamMode.Write))
                    cs.Write(data, 0, data.Length);
                return ms.ToArray();
            }
        }
    }
}
