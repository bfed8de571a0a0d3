/*
 * Checks the PKCS7 helper with xUnit against throwaway self-signed certificates. Each test first
 * calls MakeCert to write a PFX and a DER file into a temporary folder. It then loads them back
 * through Private and Public, so those helpers need a prior MakeCert call with the same name. The
 * tests cover the working round trips and the null, false or exception results expected on bad
 * input.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace DaldaTor.Tests
{
    public class PKCS7Tests
    {
        private readonly PKCS7 pkcs7 = new PKCS7();
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder and reused
        /// names like cert and other never clash.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;
        private readonly byte[] data = Encoding.UTF8.GetBytes("some data");

        // Makes a self-signed certificate, writes it as cert.pfx (password "secret") and cert.cer
        // (DER) into dir, and returns the PEM text of the certificate.
        private string MakeCert(string name = "cert")
        {
            using RSA key = RSA.Create(2048);
            CertificateRequest request = new CertificateRequest("CN=PKCS7 test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            // The PFX holds the private key under the password secret, which Private passes back;
            // the Cert export holds only the certificate.
            File.WriteAllBytes(Path.Combine(dir, name + ".pfx"), cert.Export(X509ContentType.Pfx, "secret"));
            File.WriteAllBytes(Path.Combine(dir, name + ".cer"), cert.Export(X509ContentType.Cert));
            return cert.ExportCertificatePem();
        }

        private X509Certificate2 Private(string name = "cert") => pkcs7.getPrivateCert(Path.Combine(dir, name + ".pfx"), "secret");
        private X509Certificate2 Public(string name = "cert") => pkcs7.getPublicCert(Path.Combine(dir, name + ".cer"));

        [Fact]
        public void GetPrivateCertLoadsPfxWithKey()
        {
            MakeCert();
            Assert.True(Private().HasPrivateKey);
            // A wrong password and a missing file are both expected to give null rather than
            // throw.
            Assert.Null(pkcs7.getPrivateCert(Path.Combine(dir, "cert.pfx"), "wrong"));
            Assert.Null(pkcs7.getPrivateCert(Path.Combine(dir, "missing.pfx"), "secret"));
        }

        [Fact]
        public void GetPublicCertLoadsDerAndPemWithoutKey()
        {
            string pem = MakeCert();
            File.WriteAllText(Path.Combine(dir, "pem.cer"), pem);
            Assert.False(Public().HasPrivateKey);
            // The PEM text saved as pem.cer must load to the same certificate as the DER file.
            Assert.Equal(Public().Thumbprint, Public("pem").Thumbprint);
            Assert.Null(Public("missing"));
        }

        [Fact]
        public void GetPublicCertWithBase64LoadsPemText()
        {
            string pem = MakeCert();
            Assert.Equal(Public().Thumbprint, pkcs7.getPublicCertWithBase64(pem).Thumbprint);
            Assert.Null(pkcs7.getPublicCertWithBase64("no certificate"));
        }

        [Fact]
        public void EncryptAndDecryptBytes()
        {
            MakeCert();
            MakeCert("other");
            byte[] encrypted = pkcs7.encryptMessage(data, Public());
            Assert.Equal(data, pkcs7.decryptMessage(encrypted, Private()));
            // The second MakeCert call makes a different key, so decrypting with it is expected to
            // return null.
            Assert.Null(pkcs7.decryptMessage(encrypted, Private("other")));
        }

        [Fact]
        public void EncryptAndDecryptText()
        {
            MakeCert();
            string encrypted = pkcs7.encryptMessage("señor ☃", Public());
            Assert.Equal("señor ☃", pkcs7.decryptMessage(encrypted, Private()));
            // The string overload is expected to return text naming the exception for bad Base64
            // instead of throwing.
            Assert.Contains("FormatException", pkcs7.decryptMessage("not base64!", Private()));
        }

        [Fact]
        public void SignMessageNeedsKeyAndData()
        {
            MakeCert();
            Assert.NotNull(pkcs7.signMessage(data, Private()));
            // Public has no private key, so signing with it yields null, as does null data.
            Assert.Null(pkcs7.signMessage(data, Public()));
            Assert.Null(pkcs7.signMessage(null, Private()));
        }

        [Fact]
        public void VerifyMessageNeedsValidSignatureAndTrustedCert()
        {
            MakeCert();
            MakeCert("other");
            X509Certificate2 cert = Public();
            byte[] signature = pkcs7.signMessage(data, Private());
            // The self-signed certificate is not yet in the root store, so verification fails and
            // content stays null.
            Assert.False(pkcs7.verifyMessage(signature, cert, out byte[] content));
            Assert.Null(content);
            Assert.Throws<ArgumentNullException>(() => pkcs7.verifyMessage(null, cert, out content));

            using X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
            try
            {
                Assert.True(pkcs7.verifyMessage(signature, cert, out content));
                Assert.Equal(data, content);
                Assert.False(pkcs7.verifyMessage(signature, Public("other"), out content));
                // Flipping one bit of the last byte corrupts the signed message, so verification
                // fails even with the trusted certificate.
                signature[signature.Length - 1] ^= 1;
                Assert.False(pkcs7.verifyMessage(signature, cert, out content));
                Assert.Null(content);
            }
            finally
            {
                store.Remove(cert);
            }
        }

        [Fact]
        public void ExtractEnvelopedDataGivesSignedContent()
        {
            MakeCert();
            Assert.Equal(data, pkcs7.ExtractEnvelopedData(pkcs7.signMessage(data, Private())));
            // Plain bytes are not a signed message, so extraction is expected to throw.
            Assert.Throws<CryptographicException>(() => pkcs7.ExtractEnvelopedData(data));
        }
    }
}
