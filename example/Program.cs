/*
 * Runs one text through the PKCS7 helper from the command line: it encrypts the text to the public
 * certificate and decrypts it with the PFX key, then signs the UTF-8 bytes, verifies them and
 * extracts the signed content.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DaldaTor;

// Usage: dotnet run --project example -- cert.pfx PASSWORD cert.cer "some text"
PKCS7 pkcs7 = new PKCS7();
X509Certificate2 privateCert = pkcs7.getPrivateCert(args[0], args[1]);
X509Certificate2 publicCert = pkcs7.getPublicCert(args[2]);
// Exits with code 1, naming the private file if it failed and otherwise the public one.
if (privateCert == null || publicCert == null)
{
    Console.WriteLine("Could not read " + (privateCert == null ? args[0] : args[2]));
    return 1;
}

string encrypted = pkcs7.encryptMessage(args[3], publicCert);
Console.WriteLine("Encrypted: " + encrypted);
Console.WriteLine("Decrypted: " + pkcs7.decryptMessage(encrypted, privateCert));

byte[] signature = pkcs7.signMessage(Encoding.UTF8.GetBytes(args[3]), privateCert);
bool verified = pkcs7.verifyMessage(signature, publicCert, out byte[] content);
Console.WriteLine("Verified: " + verified + ", content: " + (content == null ? "(none)" : Encoding.UTF8.GetString(content)));
Console.WriteLine("Extracted: " + Encoding.UTF8.GetString(pkcs7.ExtractEnvelopedData(signature)));
return 0;
