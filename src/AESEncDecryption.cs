using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace elriDor
{
    /// <summary>
    /// AES (CBC, PKCS7) over Base64 text. The AES key is the SHA-256 of the caller's key text and
    /// the IV is fixed, so the same text and key always give the same cipher text: WALLETS.number
    /// is looked up by the encrypted IBAN. An empty key stands for DefaultKey, the appSetting
    /// accountAESKey, the key of the platform account, the wallet numbers and the SMS password, which
    /// every call site for those values passes as "". Empty text gives empty text.
    /// </summary>
    public class AESEncDecryption
    {
        private static readonly string DefaultKey = ConfigurationManager.AppSettings["accountAESKey"];

        public string AesEncryptString(string plainText, string key)
        {
            if (string.IsNullOrEmpty(plainText))
                return "";
            using (Aes aes = CreateAes(key))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] plain = Encoding.UTF8.GetBytes(plainText);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public string AesDecryptString(string cipherText, string key)
        {
            if (string.IsNullOrEmpty(cipherText))
                return "";
            using (Aes aes = CreateAes(key))
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                byte[] cipher = Convert.FromBase64String(cipherText);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        private static Aes CreateAes(string key)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using (SHA256 sha = SHA256.Create())
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(string.IsNullOrEmpty(key) ? DefaultKey : key));
            aes.IV = new byte[16];
            return aes;
        }
    }
}
