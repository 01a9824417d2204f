using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace GardaVia
{
    /// <summary>
    /// Encrypts configuration values with AES. An encrypted value is the Base64 text of an
    /// EncryptionData envelope whose value holds the IV followed by the cipher text.
    /// </summary>
    public static class StringCipher
    {
        /// <summary>
        /// Encrypts plainText. With machineScope the key is derived from the machine name alone,
        /// otherwise from the machine and the current user, so only that user can decrypt it.
        /// </summary>
        public static string Encrypt(string plainText, bool machineScope)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = GetKey(machineScope);
                aes.GenerateIV();
                using (var ms = new MemoryStream())
                {
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        var bytes = Encoding.UTF8.GetBytes(plainText);
                        cs.Write(bytes, 0, bytes.Length);
                    }

                    var data = new EncryptionData { Length = plainText.Length, Value = Convert.ToBase64String(ms.ToArray()) };
                    return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data)));
                }
            }
        }

        /// <summary>
        /// Gives the plain text of an encrypted value, or the input unchanged when it is not one.
        /// </summary>
        public static string TryToDecrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                return cipherText;
            }

            try
            {
                var data = JsonConvert.DeserializeObject<EncryptionData>(Encoding.UTF8.GetString(Convert.FromBase64String(cipherText)));
                var bytes = Convert.FromBase64String(data.Value);
                foreach (var machineScope in new[] { true, false })
                {
                    var plain = Decrypt(bytes, machineScope);
                    if (plain != null && plain.Length == data.Length)
                    {
                        return plain;
                    }
                }
            }
            catch (Exception)
            {
                // Not Base64, not an envelope: a plain value.
            }

            return cipherText;
        }

        private static string Decrypt(byte[] bytes, bool machineScope)
        {
            try
            {
                using (var aes = Aes.Create())
                {
                    aes.Key = GetKey(machineScope);
                    var iv = new byte[aes.BlockSize / 8];
                    Array.Copy(bytes, iv, iv.Length);
                    aes.IV = iv;
                    using (var decryptor = aes.CreateDecryptor())
                    {
                        var plain = decryptor.TransformFinalBlock(bytes, iv.Length, bytes.Length - iv.Length);
                        return Encoding.UTF8.GetString(plain);
                    }
                }
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        private static byte[] GetKey(bool machineScope)
        {
            var secret = machineScope ? Environment.MachineName : Environment.MachineName + "\\" + Environment.UserName;
            return Rfc2898DeriveBytes.Pbkdf2(secret, Encoding.UTF8.GetBytes("GardaVia.StringCipher"), 10000, HashAlgorithmName.SHA256, 32);
        }
    }
}
