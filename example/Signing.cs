using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using FX.Core;
using iTextSharp.text.pdf;
using Org.BouncyCastle.X509;

namespace EInvoice.Example
{
    /// <summary>
    /// The sign-pdf job as the web app runs it through RecordsInvService: a PDF signed with the
    /// company's key store in one call (SignServer), and in the three steps of remote signing
    /// (Hash, SignPdf, WrapPDF) with the certificate stored for the key store.
    /// </summary>
    public static class Signing
    {
        /// <summary>The PDF signed in one call.</summary>
        public static byte[] SignServer(Company com, byte[] pdf)
        {
            return IoC.Resolve<IRecordsInvService>().SignServer(pdf, com.id);
        }

        /// <summary>The PDF signed in three steps: its digest, that digest signed, both wrapped into the PDF.</summary>
        public static byte[] SignRemote(Company com, byte[] pdf)
        {
            var svc = IoC.Resolve<IRecordsInvService>();
            VnptItext.text.pdf.PdfSignatureAppearance sap;
            var hash = svc.Hash(pdf, out sap);
            var signed = svc.SignPdf(hash, com.id);
            return svc.WrapPDF(hash, signed, StoredCertificate(com), sap);
        }

        /// <summary>The certificate of the company's key store, as its Certificate row keeps it (no private key).</summary>
        public static X509Certificate2 StoredCertificate(Company com)
        {
            var ks = KeyStoresManagement.GetKeyStore(com.id);
            return new X509Certificate2(Convert.FromBase64String(IoC.Resolve<ICertificateService>().GetCertFromSerial(ks.SerialCert).Cert));
        }

        /// <summary>Whether the PDF opens and its last signature covers the whole file, is intact and was made with cert.</summary>
        public static bool Check(byte[] pdf, X509Certificate2 cert)
        {
            var reader = new PdfReader(pdf);
            try
            {
                var fields = reader.AcroFields;
                var name = fields.GetSignatureNames().LastOrDefault();
                if (name == null || !fields.SignatureCoversWholeDocument(name)) return false;
                var pkcs7 = fields.VerifySignature(name);
                return pkcs7.Verify() && pkcs7.SigningCertificate.Equals(new X509CertificateParser().ReadCertificate(cert.RawData));
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>`sign-pdf FILE`: writes FILE.signed.pdf (one call) and FILE.remote.pdf (three steps) and checks both.</summary>
        public static int SignPdf(Company com, string file)
        {
            var pdf = File.ReadAllBytes(file);
            var cert = StoredCertificate(com);
            int rc = 0;
            foreach (var result in new[] { Tuple.Create(".signed.pdf", SignServer(com, pdf)), Tuple.Create(".remote.pdf", SignRemote(com, pdf)) })
            {
                var path = Path.ChangeExtension(file, null) + result.Item1;
                File.WriteAllBytes(path, result.Item2);
                bool ok = Check(result.Item2, cert);
                Console.WriteLine(path + ": signature " + (ok ? "valid" : "INVALID") + ", " + cert.Subject);
                if (!ok) rc = 1;
            }
            return rc;
        }
    }
}
