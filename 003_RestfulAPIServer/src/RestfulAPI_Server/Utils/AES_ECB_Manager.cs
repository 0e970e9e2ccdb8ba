using RestfulAPI_SimDatabase;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RestfulAPI_Server.Utils
{
    public static class AES_ECB_Manager
    {
        public static string TheKey = "YOUR_KEY_HERE";

        // 加密字符串 (AES / ECB / PKCS7)
        public static byte[] Encrypt(string plainText, string _publicKey)
        {
            _publicKey = _publicKey.Replace("-----BEGIN PUBLIC KEY-----", "").Replace("-----END PUBLIC KEY-----", "").Replace(" ", "").Replace("\r", "").Replace("\n", "");

            string key;
            if (_publicKey.Length > 96) {
                key = _publicKey.Substring(64, 32);  // 使用 公钥第65-96个字符 作为 Key
            } else if (_publicKey.Length > 32) { 
                key = _publicKey.Substring(0, 32);   // 使用 公钥第1-32个字符 作为 Key
            } else {
                key = _publicKey; 
            }

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Mode = CipherMode.ECB;
                aesAlg.Key = Encoding.UTF8.GetBytes(key.PadRight(32, ' '));

                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, null);
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                    {
                        swEncrypt.Write(plainText);
                    }
                    return msEncrypt.ToArray();
                }   
            }
        }

        // 解密字符串 (AES / ECB / PKCS7)
        public static string Decrypt(byte[] cipherText, string _publicKey)
        {
            _publicKey = _publicKey.Replace("-----BEGIN PUBLIC KEY-----", "").Replace("-----END PUBLIC KEY-----", "").Replace(" ", "").Replace("\r", "").Replace("\n", "");

            string key;
            if (_publicKey.Length > 96) {
                key = _publicKey.Substring(64, 32);  // 使用 公钥第65-96个字符 作为 Key
            } else if (_publicKey.Length > 32) { 
                key = _publicKey.Substring(0, 32);   // 使用 公钥第1-32个字符 作为 Key
            } else {
                key = _publicKey; 
            }

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Mode = CipherMode.ECB;
                aesAlg.Key = Encoding.UTF8.GetBytes(key.PadRight(32, ' '));

                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, null);
                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                    return srDecrypt.ReadToEnd();
            }
        }
    }
}
