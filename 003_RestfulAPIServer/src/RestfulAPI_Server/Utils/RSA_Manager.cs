using RestfulAPI_SimDatabase;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.OpenSsl;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RestfulAPI_Server.Utils
{
    public static class RSA_Manager
    {
        public static string RSADecryptWithPublicKey(string base64CipherText, string _publicKey)
        {
            // 解析公钥
            var publicKeyT = new PemReader(new StringReader(_publicKey)).ReadObject();
            var publicKey = (Org.BouncyCastle.Crypto.AsymmetricKeyParameter)publicKeyT;

            // 创建 RSA 解密引擎
            var rsaEngine = new RsaEngine();
            var pkcs1Encoding = new Pkcs1Encoding(rsaEngine);
            pkcs1Encoding.Init(false, publicKey); // false 表示解密操作

            // 解密字节
            var cipherText = Convert.FromBase64String(base64CipherText);
            var plainText = pkcs1Encoding.ProcessBlock(cipherText, 0, cipherText.Length);

            // 返回解密后的文本
            return Encoding.UTF8.GetString(plainText);
        }
    }
}
