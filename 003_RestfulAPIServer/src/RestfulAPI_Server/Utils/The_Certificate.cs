using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.OpenSsl;
using RestfulAPI_SimDatabase;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RestfulAPI_Server.Utils
{
    public class The_Certificate
    {
        public string Pem_CA = "";
        public string Pem_PrivateKey = "";
        public string Pem_PublicKey = "";
    }
}
