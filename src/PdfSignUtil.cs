/*
 * Static wrappers over PdfRemoteSign that sign PDFs with a company key store, either in one call
 * through SignServer or in three steps. HashData yields the digest and the signature appearance,
 * SignData signs that digest, and WrapPdf embeds the signed bytes and the certificate using the
 * same appearance object.
 */
using System;
using SignPdfUtil;
using EInvoice.Core.Domain;
using System.Security.Cryptography.X509Certificates;
using VnptItext.text.pdf;

namespace EInvoice.Core
{
    class PdfSignUtil
    {
        public static byte[] SignServer(byte[] data, KeyStores keyStore)
        {
            //Open pkcs12 store
            var password = keyStore.Type == 4 ? keyStore.Password : null;
            var x509 = keyStore.OpenSession();

            return PdfRemoteSign.SignServer(data, x509, password);

        }

        public static byte[] HashData(byte[] data, out PdfSignatureAppearance sap)
        {
            return PdfRemoteSign.getdigest(data, out sap);
        }
        public static byte[] SignData(byte[] hash, KeyStores keyStore)
        {
            // Only key stores of Type 4 hand their password to the signer, here and in SignServer;
            // every other type passes null.
            var passtoken = keyStore.Type == 4 ? keyStore.Password : null;
            //Open pkcs12 store
            var x509 = keyStore.OpenSession();

            return PdfRemoteSign.SignDataPdf(hash, x509, passtoken);
        }
        public static byte[] WrapPdf(byte[] hash, byte[] signedByte, X509Certificate2 cert, PdfSignatureAppearance sap)
        {
            return PdfRemoteSign.WrapSign(hash, signedByte, cert, sap);
        }

    }


}
