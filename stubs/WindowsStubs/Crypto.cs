/*
 * Stand-in for Pluralsight.Crypto, which is not served here. CryptContext creates a real
 * self-signed X.509 certificate with an RSA key pair through Mono.Security (which ships with Mono),
 * since Mono lacks CertificateRequest. Only the members that the installer calls exist.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Pluralsight.Crypto
{
    public class SelfSignedCertProperties
    {
        public bool IsPrivateKeyExportable { get; set; }
        public int KeyBitLength { get; set; }
        public X500DistinguishedName Name { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidTo { get; set; }
    }

    public sealed class CryptContext : IDisposable
    {
        private RSACryptoServiceProvider _key;

        public void Open() { }

        public X509Certificate2 CreateSelfSignedCertificate(SelfSignedCertProperties properties)
        {
            _key = new RSACryptoServiceProvider(properties.KeyBitLength);
            var serial = Guid.NewGuid().ToByteArray();
            serial[0] &= 0x7f;
            var builder = new Mono.Security.X509.X509CertificateBuilder(3)
            {
                SerialNumber = serial,
                IssuerName = properties.Name.Name,
                SubjectName = properties.Name.Name,
                NotBefore = properties.ValidFrom,
                NotAfter = properties.ValidTo,
                SubjectPublicKey = _key,
                Hash = "SHA256"
            };
            var certificate = new X509Certificate2(builder.Sign(_key));
            // The PKCS#12 container only carries the key into X509Certificate2; its password is
            // made for this one transfer.
            var transfer = Guid.NewGuid().ToString();
            var pkcs12 = new Mono.Security.X509.PKCS12 { Password = transfer };
            pkcs12.AddCertificate(new Mono.Security.X509.X509Certificate(certificate.RawData));
            pkcs12.AddPkcs8ShroudedKeyBag(_key);
            var flags = properties.IsPrivateKeyExportable ? X509KeyStorageFlags.Exportable : X509KeyStorageFlags.DefaultKeySet;
            return new X509Certificate2(pkcs12.GetBytes(), transfer, flags);
        }

        public void Dispose()
        {
            _key?.Dispose();
        }
    }
}
