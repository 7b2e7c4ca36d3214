/*
 * Signs, verifies and co-signs invoice XML with XAdES signatures. CreateInvoice stamps a SignDate,
 * signs with a local certificate, and keeps the result only if VerifyInvoice accepts it. For
 * customer signing, GetDigestForCus adds customer data, builds the signature and returns a SHA-1
 * hash to sign; WrapCustomerSign later puts the customer's signature into the second
 * SignatureValue. For remote signing, GetDigestForRemote returns canonical SignedInfo bytes, and
 * WrapCustomerPublishSign rebuilds the signature with the stored certificate and inserts the
 * remote value.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Security.Cryptography.X509Certificates;
using EInvoice.Core.Domain;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using log4net;
using EInvoice.Core.IService;
using FX.Core;

namespace EInvoice.Core.Launching
{
    /// <summary>
    /// [Function function] Generation of xml invoice
    /// </summary>
    public class XMLGenerator : IGeneratorINV
    {
        public byte[] CreateInvoice(string INVData, X509Certificate2 cert)
        {
            XmlDocument xdoc = new XmlDocument();
            xdoc.PreserveWhitespace = true;
            xdoc.LoadXml(INVData);
            // Input with no Content element fails with a NullReferenceException. The date is
            // day-first with a 24-hour time.
            XmlElement signdate = (XmlElement)xdoc.GetElementsByTagName("Content")[0].AppendChild(xdoc.CreateElement("SignDate"));
            signdate.InnerText = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");

            var signedxml = XadesSigned.GenSignature(xdoc, cert, "SigningData", false);

            // The new signature is checked again after a UTF-8 round trip. Only a result of 1
            // returns the bytes; any other code returns null instead of throwing.
            int verify = VerifyInvoice(System.Text.Encoding.UTF8.GetBytes(signedxml));
            if (verify == 1)
                return System.Text.Encoding.UTF8.GetBytes(signedxml);
            else
                return null;
        }
        public int VerifyInvoice(byte[] invdata)
        {
            // The initial 3 is always replaced by the result of XadesSigned.verify. Callers here
            // treat 1 as valid after signing and 0 as valid after wrapping a customer signature.
            int result = 3;
            UTF8Encoding enc = new UTF8Encoding();
            string strText = enc.GetString(invdata);
            XmlDocument xdoc = new XmlDocument();
            xdoc.PreserveWhitespace = true;
            xdoc.LoadXml(strText);
            result = XadesSigned.verify(xdoc);
            return result;
        }
        public byte[] WrapCustomerSign(byte[] invdata, byte[] CustomerSign)
        {
            XmlDocument xdoc = new XmlDocument();
            xdoc.PreserveWhitespace = true;
            xdoc.LoadXml(System.Text.Encoding.UTF8.GetString(invdata));
            // Index 1 targets the second ds:SignatureValue in document order, so the invoice must
            // already hold two signatures. The customer's signature bytes are stored as Base64.
            xdoc.GetElementsByTagName("ds:SignatureValue")[1].InnerText = Convert.ToBase64String(CustomerSign);
            int verrify = VerifyInvoice(System.Text.Encoding.UTF8.GetBytes(xdoc.OuterXml));
            ILog log = LogManager.GetLogger(typeof(DsigGenerator));
            log.Warn("verify :" + verrify);
            // Unlike the other methods, success here is a result of 0. Any other result raises an
            // exception carrying the code instead of returning null.
            if (verrify == 0)
                return System.Text.Encoding.UTF8.GetBytes(xdoc.OuterXml);
            else
                throw new Exception("wrap error: " + verrify);
        }
        /// <summary>
        /// ghep du lieu dataXML voi doi tuong CA trả về 
        /// </summary>
        public byte[] WrapCustomerPublishSign(byte[] INVData, byte[] RemoteSign, string serial)
        {
            XmlDocument xdoc = new XmlDocument();
            xdoc.PreserveWhitespace = true;
            xdoc.LoadXml(System.Text.Encoding.UTF8.GetString(INVData));
            // This SignDate holds only the date, with no time part.
            XmlElement signdate = (XmlElement)xdoc.GetElementsByTagName("Content")[0].AppendChild(xdoc.CreateElement("SignDate"));
            signdate.InnerText = DateTime.Now.ToString("dd/MM/yyyy");
            string remotesigned = System.Text.Encoding.UTF8.GetString(RemoteSign);
            byte[] digest = DsigSignature.getDigest(xdoc);

            ICertificateService _certificateService = IoC.Resolve<ICertificateService>();
            // The stored certificate is Base64 text, decoded here to build the signature structure
            // whose value is overwritten below.
            X509Certificate2 publicKey = new X509Certificate2(Convert.FromBase64String(_certificateService.GetCertFromSerial(serial).Cert));

            var INVDataWithCus = XadesSigned.GenSignatureForRemote(xdoc, publicKey, "SigningData", true);
            XmlDocument signedXml = new XmlDocument();
            signedXml.PreserveWhitespace = true;
            signedXml.LoadXml(INVDataWithCus);
            // The RemoteSign bytes are read as UTF-8 text and placed as-is in the first
            // SignatureValue, so they must already be Base64-encoded.
            signedXml.GetElementsByTagName("ds:SignatureValue")[0].InnerText = remotesigned;

            int verify = VerifyInvoice(System.Text.Encoding.UTF8.GetBytes(signedXml.OuterXml));
            if (verify == 1)
                return System.Text.Encoding.UTF8.GetBytes(signedXml.OuterXml);
            else
                return null;

        }
        /// <summary>
        /// Tạo xml data gửi cho cllient ký chứng thư số
        /// </summary>
        public byte[] GetDigestForCus(byte[] invdata, out byte[] invDataWithCus, X509Certificate2 CustomerCert)
        {
            // Customer data is added, then signed under the ClientSigningData id with the customer
            // certificate. The result is handed back through invDataWithCus.
            XmlDocument docWithCus = XadesSigned.AddCustomerData(invdata);
            var signedxml = XadesSigned.GenSignature(docWithCus, CustomerCert, "ClientSigningData", true);
            invDataWithCus = System.Text.Encoding.UTF8.GetBytes(signedxml);
            // The bytes to hash come from getSignInfo. Position is reset to 0 so the whole stream
            // is read from its start.
            Stream s = XadesSigned.getSignInfo();
            s.Position = 0;
            // The stream is copied in 16384-byte chunks into a MemoryStream. dataBytes is then
            // replaced by an exact-length copy, so the hash covers only the bytes actually read.
            byte[] dataBytes = new byte[16384];
            int count;
            using (MemoryStream mStream = new MemoryStream())
            {
                while ((count = s.Read(dataBytes, 0, dataBytes.Length)) > 0)
                {
                    mStream.Write(dataBytes, 0, count);
                }
                dataBytes = mStream.ToArray();
            }
            SHA1Managed SHA1 = new SHA1Managed();
            // SHA-1 produces a 20-byte digest, which is what this method returns.
            return SHA1.ComputeHash(dataBytes);
        }

        /// <summary>
        /// Tạo xml data gửi cho ca bên thứ 3 ký chứng thư số
        /// </summary>
        public byte[] GetDigestForRemote(byte[] invdata, out byte[] invDataWithCus, X509Certificate2 CustomerCert)
        {
            var docWithCus = XadesSigned.AddCustomerDataForRemote(invdata);
            var signedxml = XadesSigned.GenSignatureForRemote(docWithCus, CustomerCert, "SigningData", true);
            invDataWithCus = System.Text.Encoding.UTF8.GetBytes(signedxml);
            XmlDocument signedXml = new XmlDocument();
            signedXml.LoadXml(signedxml);
            // Only the first ds:SignedInfo element is taken and canonicalized with inclusive C14N
            // without comments.
            XmlNodeList nodeSignInfo = signedXml.GetElementsByTagName("ds:SignedInfo");
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(nodeSignInfo[0].OuterXml);
            XmlDsigC14NTransform tranform = new XmlDsigC14NTransform();
            tranform.LoadInput(xmlDoc);
            Stream s = (Stream)tranform.GetOutput(typeof(Stream));
            s.Position = 0;
            byte[] dataBytes = new byte[16384];
            using (MemoryStream mStream = new MemoryStream())
            {
                int count;
                while ((count = s.Read(dataBytes, 0, dataBytes.Length)) > 0)
                {
                    mStream.Write(dataBytes, 0, count);
                }
                dataBytes = mStream.ToArray();
            }
         
            // Unlike GetDigestForCus, this returns the canonical bytes themselves rather than a
            // hash of them.
            return dataBytes;
        }

    }
}
