/*
 * Creates and verifies invoice data as byte arrays using X509Certificate2 certificates, and splits
 * external signing into digest and wrap steps.
 */
using EInvoice.Core.Domain;
using log4net;
using System;
using System.Security.Cryptography.X509Certificates;

namespace EInvoice.Core.Launching
{
    public interface IGeneratorINV
    {
        byte[] CreateInvoice(string INVData, X509Certificate2 cert);
        int VerifyInvoice(byte[] invdata);
        byte[] WrapCustomerSign(byte[] invDataWithCus,byte[] CustomerSign);
        byte[] WrapCustomerPublishSign(byte[] invDataWithCus, byte[] RemoteSign, String certSerial );
        /// <summary>
        /// The out invDataWithCus array has the same role as the first argument of WrapCustomerSign
        /// and WrapCustomerPublishSign, and the returned digest is the part to be signed elsewhere.
        /// </summary>
        byte[] GetDigestForCus(byte[] invdata, out byte[] invDataWithCus, X509Certificate2 CustomerCert);
        byte[] GetDigestForRemote(byte[] invdata, out byte[] invDataWithCus, X509Certificate2 CustomerCert);
    }
}
