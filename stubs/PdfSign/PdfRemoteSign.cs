/*
 * Stand-in for SignPdfUtil.PdfRemoteSign, outside code that cannot be had. Signs PDFs with a
 * detached PKCS#7 (adbe.pkcs7.detached, SHA-256, RSA) through iTextSharp.LGPLv2.Core (the PKCS#7 built with its BouncyCastle), in one
 * call (SignServer) or in three steps: getdigest keeps a space for the signature and returns
 * the SHA-256 digest of the signed byte range, SignDataPdf signs that digest (as the signed
 * attributes that hold it) with the certificate's private key, and WrapSign builds the PKCS#7
 * from the digest, that signature and the certificate and writes it into the PDF. The signed
 * attributes are the content type and the digest only, so both steps build the same bytes
 * however long apart they run; the signing time is the /M entry of the signature dictionary.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using Appearance = VnptItext.text.pdf.PdfSignatureAppearance;

namespace SignPdfUtil
{
    public static class PdfRemoteSign
    {
        // Bytes kept in /Contents for the PKCS#7 (one certificate, RSA up to 8192 bits).
        private const int ContentsSize = 16384;

        public static byte[] SignServer(byte[] data, X509Certificate2 cert, string password)
        {
            Appearance sap;
            var hash = getdigest(data, out sap);
            var signed = SignDataPdf(hash, cert, password);
            return WrapSign(hash, signed, cert, sap);
        }

        public static byte[] getdigest(byte[] data, out Appearance sap)
        {
            if (data == null || data.Length == 0) throw new ArgumentException("No PDF data to sign.", nameof(data));
            var result = new Appearance { Output = new MemoryStream(), ContentsSize = ContentsSize };
            result.Reader = new PdfReader(data);
            // Append mode keeps the original bytes, so earlier signatures stay valid.
            result.Stamper = PdfStamper.CreateSignature(result.Reader, result.Output, '\0', null, true);
            var app = result.Stamper.SignatureAppearance;
            app.SignDate = DateTime.Now;
            var dic = new PdfSignature(PdfName.AdobePpklite, PdfName.AdbePkcs7Detached);
            dic.Date = new PdfDate(app.SignDate);
            app.CryptoDictionary = dic;
            var exclusion = new System.util.NullValueDictionary<PdfName, int>();
            exclusion[PdfName.Contents] = ContentsSize * 2 + 2;
            app.PreClose(exclusion);
            result.Appearance = app;

            using (var sha = SHA256.Create())
            using (var range = app.RangeStream)
                result.Digest = sha.ComputeHash(range);
            sap = result;
            return (byte[])result.Digest.Clone();
        }

        public static byte[] SignDataPdf(byte[] hash, X509Certificate2 cert, string password)
        {
            if (hash == null || hash.Length != 32) throw new ArgumentException("A SHA-256 digest is expected.", nameof(hash));
            if (cert == null) throw new ArgumentNullException(nameof(cert));
            var attributes = SignedAttributes(hash).GetEncoded(Asn1Encodable.Der);
            var rsa = PrivateKey(cert, password);
            return rsa.SignData(attributes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        public static byte[] WrapSign(byte[] hash, byte[] signedByte, X509Certificate2 cert, Appearance sap)
        {
            if (sap == null || sap.Appearance == null) throw new ArgumentNullException(nameof(sap));
            if (sap.Closed) throw new InvalidOperationException("This PDF was already wrapped.");
            if (hash == null || !Same(hash, sap.Digest)) throw new ArgumentException("The hash is not the digest of this PDF.", nameof(hash));
            if (signedByte == null || signedByte.Length == 0) throw new ArgumentException("No signature.", nameof(signedByte));
            if (cert == null) throw new ArgumentNullException(nameof(cert));

            var bc = new X509CertificateParser().ReadCertificate(cert.RawData);
            var sha256 = new AlgorithmIdentifier(NistObjectIdentifiers.IdSha256, DerNull.Instance);
            var signer = new SignerInfo(new SignerIdentifier(new IssuerAndSerialNumber(bc.IssuerDN, bc.SerialNumber)), sha256,
                SignedAttributes(hash), new AlgorithmIdentifier(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance), new DerOctetString(signedByte), null);
            var signedData = new SignedData(new DerSet(sha256), new ContentInfo(CmsObjectIdentifiers.Data, null),
                new DerSet(bc.CertificateStructure), null, new DerSet(signer));
            var encoded = new ContentInfo(CmsObjectIdentifiers.SignedData, signedData).GetEncoded(Asn1Encodable.Der);
            if (encoded.Length > sap.ContentsSize) throw new InvalidOperationException("The signature does not fit in the space kept for it.");
            var contents = new byte[sap.ContentsSize];
            Array.Copy(encoded, contents, encoded.Length);

            var update = new PdfDictionary();
            update.Put(PdfName.Contents, new PdfString(contents).SetHexWriting(true));
            sap.Appearance.Close(update);
            sap.Closed = true;
            sap.Reader.Close();
            return sap.Output.ToArray();
        }

        private static Asn1Set SignedAttributes(byte[] hash)
        {
            return new DerSet(
                new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.ContentType, new DerSet(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.Data)),
                new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(hash))));
        }

        // The key as the certificate holds it; a key container that wants its password (key
        // stores of Type 4) is opened again with that password.
        private static RSA PrivateKey(X509Certificate2 cert, string password)
        {
            if (!cert.HasPrivateKey) throw new CryptographicException("The certificate has no private key.");
            RSA rsa = null;
            try { rsa = cert.GetRSAPrivateKey(); }
            catch (CryptographicException) when (password != null) { }
            if (rsa != null) return rsa;
            if (password == null) throw new CryptographicException("The certificate has no RSA private key.");

            var info = ((RSACryptoServiceProvider)cert.PrivateKey).CspKeyContainerInfo;
            var csp = new CspParameters(info.ProviderType, info.ProviderName, info.KeyContainerName)
            {
                KeyNumber = (int)info.KeyNumber,
                Flags = CspProviderFlags.UseExistingKey | CspProviderFlags.NoPrompt,
                KeyPassword = new SecureString()
            };
            foreach (var c in password) csp.KeyPassword.AppendChar(c);
            return new RSACryptoServiceProvider(csp);
        }

        private static bool Same(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }
}
