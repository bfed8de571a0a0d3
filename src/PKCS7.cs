using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Text;

namespace DaldaTor
{
    public class PKCS7
    {
        /// <summary>
        /// Dado la ubicacion completa del certificado y su contraseña
        /// retorna el objeto X509Certificate2.
        /// </summary>
        /// <param name="cerFileLoc">ubicacion completa del cerificado</param>
        /// <param name="cerFilePwd">contraseña del certificado</param>
        /// <returns>
        ///     Null en caso de que falle la lectura
        ///     o el certificado en caso complementario
        /// </returns>
        public X509Certificate2 getPrivateCert(string cerFileLoc, string cerFilePwd)
        {
            X509Certificate2 myCert = null;
            try
            {
                // The password unlocks the private key in a PFX/PKCS#12 file. A missing file or a
                // wrong password makes this return null instead of throwing.
                myCert = new X509Certificate2(cerFileLoc, cerFilePwd);
            }
            catch (Exception) { }
            return myCert;
        }
        public X509Certificate2 getPublicCert(string cerFileLoc)
        {
            X509Certificate2 myCert = null;
            try
            {
                // Loads the certificate without a password, so any failure to read or parse the
                // file gives null.
                myCert = new X509Certificate2(cerFileLoc);
            }
            catch (Exception) { }
            return myCert;
        }

        public X509Certificate2 getPublicCertWithBase64(string base64String)
        {
            X509Certificate2 myCert = null;
            try
            {
                // The string is turned into UTF-8 bytes and handed to the certificate constructor,
                // which accepts both DER and PEM-style text. Any parse failure gives null.
                myCert = new X509Certificate2(Encoding.UTF8.GetBytes(base64String));
            }
            catch (Exception) { }
            return myCert;
        }

        /// <summary>
        /// Encrypts a message with a PKCS#7 envelope
        /// </summary>
        /// <param name="msg">array to encrypt</param>
        /// <param name="publicCert">Public certificate</param>
        /// <returns>encrypted message or null</returns>
        public byte[] encryptMessage(byte[] msg, X509Certificate2 publicCert)
        {
            try
            {
                // A null msg or a null certificate ends in the catch below, so the method returns
                // null.
                ContentInfo contentEncryptMessage = new ContentInfo(msg);
                EnvelopedCms cmsMessage = new EnvelopedCms(contentEncryptMessage);
                // IssuerAndSerialNumber makes the recipient's issuer and serial number the key the
                // decrypting side must match.
                CmsRecipient recipient = new CmsRecipient(SubjectIdentifierType.IssuerAndSerialNumber, publicCert);
                cmsMessage.Encrypt(recipient);
                //generamos el encoded que es lo que podemos obtener desde el c# y le mostramos al cliente
                return cmsMessage.Encode();
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Encrypt message with a string passed as parameter, returns the string encrypted
        /// </summary>
        public string encryptMessage(string messageToBeEncrypted, X509Certificate2 publicCert)
        {
            try
            {

                // The text is encoded as UTF-8, and the string overload of decryptMessage decodes
                // it the same way.
                byte[] messageBytes = Encoding.UTF8.GetBytes(messageToBeEncrypted);
                ContentInfo contentEncryptMessage = new ContentInfo(messageBytes);
                EnvelopedCms cmsMessage = new EnvelopedCms(contentEncryptMessage);
                CmsRecipient recipient = new CmsRecipient(SubjectIdentifierType.IssuerAndSerialNumber, publicCert);
                cmsMessage.Encrypt(recipient);
                //generamos el encoded que es lo que podemos obtener desde el c# y le mostramos al cliente
                return Convert.ToBase64String(cmsMessage.Encode());
            }
            catch (Exception exc) { return exc.ToString(); }
        }

        /// <summary>
        /// decrypt a enveloped content, byte[] based.
        /// </summary>
        public byte[] decryptMessage(byte[] encodedEnvelopedCms, X509Certificate2 privateCert)
        {
            try
            {
                EnvelopedCms cmsMessageDecrypt = new EnvelopedCms();
                //decodificamos el mensaje usando el encoded
                cmsMessageDecrypt.Decode(encodedEnvelopedCms);
                //abrimos el envelope con el certificado privado

                cmsMessageDecrypt.Decrypt(cmsMessageDecrypt.RecipientInfos[0], new X509Certificate2Collection(privateCert));
                //guardamos el mensaje
                return cmsMessageDecrypt.ContentInfo.Content;

            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Decrypt a message passed as parameter as string, returns the message as string
        /// </summary>
        public string decryptMessage(string messageEncrypted, X509Certificate2 privateCert)
        {
            try
            {
                EnvelopedCms cmsMessageDecrypt = new EnvelopedCms();
                //get encoded bytes from messageEncrypted
                byte[] encodedBytes = Convert.FromBase64String(messageEncrypted);
                //decodificamos el mensaje usando el encoded
                cmsMessageDecrypt.Decode(encodedBytes);
                //abrimos el envelope con el certificado privado

                cmsMessageDecrypt.Decrypt(cmsMessageDecrypt.RecipientInfos[0], new X509Certificate2Collection(privateCert));
                //guardamos el mensaje
                return Encoding.UTF8.GetString(cmsMessageDecrypt.ContentInfo.Content);

            }
            catch (Exception exc) { return exc.ToString(); }
        }

        /// <summary>
        /// Signs the data with the private certificate, returns the encoded signature or null
        /// </summary>
        public byte[] signMessage(byte[] data, X509Certificate2 privateCert)
        {
            try
            {
                // These throws are caught below, so a null argument also ends in a null return.
                if (data == null)
                    throw new ArgumentNullException("data");

                if (privateCert == null)
                    throw new ArgumentNullException("privateCertificate");

                ContentInfo contentInfo = new ContentInfo(data);
                SignedCms signedCms = new SignedCms(contentInfo);
                // The signer must carry an accessible private key, or ComputeSignature fails and
                // null is returned.
                CmsSigner cmsSigner = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, privateCert);

                signedCms.ComputeSignature(cmsSigner);

                return signedCms.Encode();
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Returns true only when the signature checks out against publicCert, and only then is
        /// decodedMessage filled. Any CryptographicException, whether from a malformed signature or
        /// a failed check, yields false with decodedMessage left null. A null argument still
        /// throws, because those checks run before the try.
        /// </summary>
        public bool verifyMessage(byte[] signature, X509Certificate2 publicCert, out byte[] decodedMessage)
        {
            decodedMessage = null;

            if (signature == null)
                throw new ArgumentNullException("signature");

            if (publicCert == null)
                throw new ArgumentNullException("publicCertificate");

            SignedCms signedCms = new SignedCms();
            try
            {
                signedCms.Decode(signature);
                // Passing false means the certificate chain is also validated, not just the
                // signature bytes.
                signedCms.CheckSignature(new X509Certificate2Collection(publicCert), false);
                // CheckSignature uses the certificate embedded in the signature, so each signer
                // must also be publicCert itself.
                foreach (SignerInfo signer in signedCms.SignerInfos)
                    if (signer.Certificate != null && !signer.Certificate.RawData.AsSpan().SequenceEqual(publicCert.RawData))
                        return false;
                decodedMessage = signedCms.ContentInfo.Content;
                return true;
            }
            catch (CryptographicException) { }

            return false;
        }

        public byte[] ExtractEnvelopedData(byte[] signature)
        {
            if (signature == null)
                throw new ArgumentNullException("signature");

            SignedCms signedCms = new SignedCms();
            // Unlike the other methods, a malformed signature throws here instead of returning
            // null.
            signedCms.Decode(signature);
            // A detached signature carries no content, so there would be nothing to return here.
            if (signedCms.Detached)
                throw new InvalidOperationException("Cannot extract enveloped content from a detached signature.");
            return signedCms.ContentInfo.Content;
        }
    }
}
