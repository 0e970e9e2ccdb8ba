using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace RestfulAPI_Server.Utils
{
    /// <summary>
    /// Makes the self-signed certificates of the REST server, the MQTT broker and the docks, and
    /// turns PEM text back into certificates.
    /// </summary>
    public static class Certificate_Manager
    {
        /// <summary>
        /// A new self-signed RSA-2048 certificate (CA) with its private key as PKCS#1 and PKCS#8
        /// PEM, its public key and its SHA-1 hash, as the broker matches client certificates.
        /// </summary>
        public static (string CAPem, string GatewayKeyPem, string PrivKeyString, string GatewayPublicPem, string CertHashString) GeneratePemCertificates()
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=SmartDock " + Guid.NewGuid().ToString("N"), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
            // The app's own MQTT client rejects a broker whose address the certificate does not
            // name, so it names this machine's addresses.
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            foreach (var address in NetworkInterface.GetAllNetworkInterfaces().SelectMany(nic => nic.GetIPProperties().UnicastAddresses))
            {
                names.AddIpAddress(address.Address);
            }
            request.CertificateExtensions.Add(names.Build());
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));

            return (certificate.ExportCertificatePem(),
                rsa.ExportRSAPrivateKeyPem(),
                rsa.ExportPkcs8PrivateKeyPem(),
                rsa.ExportSubjectPublicKeyInfoPem(),
                certificate.GetCertHashString(HashAlgorithmName.SHA1));
        }

        /// <summary>
        /// Returns [client certificate with private key, CA certificate]. The key must be an RSA PEM.
        /// </summary>
        public static X509Certificate2[] ConvertPemToCertificates(
            string pemCert,
            string pemKey,
            string pemCa)
        {
            using var rsa = System.Security.Cryptography.RSA.Create();
            rsa.ImportFromPem(pemKey.ToCharArray());

            // Exporting to PFX and loading it again gives a certificate that keeps its own copy of the
            // key. The rsa instance is disposed when this method returns.
            var certificate = new X509Certificate2(
                new X509Certificate2(
                        Encoding.UTF8.GetBytes(pemCert)).
                    CopyWithPrivateKey(rsa).
                    Export(X509ContentType.Pfx));

            X509Certificate2[] certificates =
            [
                certificate,
                new X509Certificate2(Encoding.UTF8.GetBytes(pemCa)),
            ];

            return certificates;
        }
    }
}
