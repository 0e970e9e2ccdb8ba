using RestfulAPI_SimDatabase;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RestfulAPI_Server.Utils
{
    public class AESCBCDecryptor
    {
        private static byte[] KeyArray = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        public static string Encrypt2(string inputString)
        {
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = KeyArray;
                aesAlg.Mode = CipherMode.CBC;
                aesAlg.Padding = PaddingMode.PKCS7;

                aesAlg.GenerateIV(); // 生成随机IV  

                byte[] iv = aesAlg.IV; // 获取生成的IV  
                using (ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, iv))
                {
                    byte[] inputBytes = Encoding.UTF8.GetBytes(inputString);
                    byte[] encryptedBytes = encryptor.TransformFinalBlock(inputBytes, 0, inputBytes.Length);

                    byte[] resultBytes = new byte[iv.Length + encryptedBytes.Length];
                    Buffer.BlockCopy(iv, 0, resultBytes, 0, iv.Length); // 将IV加入结果中  
                    Buffer.BlockCopy(encryptedBytes, 0, resultBytes, iv.Length, encryptedBytes.Length); // 将加密后的字符串加入结果中  

                    return Convert.ToBase64String(resultBytes); // 返回Base64格式结果  
                }
            }
        }

        public static string Decrypt2(string cipherWithIv2)
        {
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = KeyArray;
                aesAlg.Mode = CipherMode.CBC;
                aesAlg.Padding = PaddingMode.PKCS7;

                byte[] cipherWithIv = Convert.FromBase64String(cipherWithIv2); // 转换Base64格式输入  

                byte[] iv = new byte[aesAlg.BlockSize / 8];
                byte[] cipherText = new byte[cipherWithIv.Length - iv.Length];

                Buffer.BlockCopy(cipherWithIv, 0, iv, 0, iv.Length);
                Buffer.BlockCopy(cipherWithIv, iv.Length, cipherText, 0, cipherText.Length);

                using (ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, iv))
                {
                    byte[] decryptedBytes = decryptor.TransformFinalBlock(cipherText, 0, cipherText.Length);
                    return Encoding.UTF8.GetString(decryptedBytes);
                }
            }
        }
        public static byte[] ConvertHexStringToByteArray2(string hexString)
        {
            int numberChars = hexString.Length;
            byte[] bytes = new byte[numberChars / 2];
            for (int i = 0; i < numberChars; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
            }
            return bytes;
        }
    }
}
