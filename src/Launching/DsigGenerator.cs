/*
 * Signs invoice XML with XML-DSig and checks it. CreateInvoice stamps a signing date and appends a
 * signature over the SigningData element. VerifyInvoice classifies a document holding one or two
 * Signature elements by a numeric code. The Wrap methods paste an externally produced signature
 * value into an existing SignatureValue element and accept the result only when VerifyInvoice
 * returns the expected code. The GetDigest methods pass the XML through DsigSignature helpers and
 * return a digest together with the updated XML.
 */
using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using log4net;

namespace EInvoice.Core.Launching
{
    public class DsigGenerator : IGeneratorINV
    {
        public DsigGenerator()
        {

        }

        public byte[] CreateInvoice(string INVData, X509Certificate2 cert)
        {
            XmlDocument doc = new XmlDocument();
            // Every loader in this class sets a null resolver so no external resources are fetched
            // while parsing. It also preserves whitespace, because any whitespace change after
            // signing would alter the digest.
            doc.XmlResolver = null;
            doc.PreserveWhitespace = true;
            doc.LoadXml(INVData);

            //Add signdate
            XmlElement elmSignDate = (XmlElement)doc.GetElementsByTagName("Content")[0].AppendChild(doc.CreateElement("SignDate"));
            // The date is set before ComputeSignature, so it is signed whenever the first Content
            // element lies inside the referenced element.
            elmSignDate.InnerText = System.DateTime.Now.ToString("dd/MM/yyyy");

            //Sign xml
            System.Security.Cryptography.Xml.SignedXml signedXml = new System.Security.Cryptography.Xml.SignedXml(doc);
            signedXml.SigningKey = cert.PrivateKey;

            System.Security.Cryptography.Xml.Reference reference = new System.Security.Cryptography.Xml.Reference();
            // The reference targets the element whose Id is SigningData. The enveloped transform
            // excludes the Signature element from the digest, so appending it afterwards keeps the
            // hash valid.
            reference.Uri = "#SigningData";
            System.Security.Cryptography.Xml.XmlDsigEnvelopedSignatureTransform transform = new System.Security.Cryptography.Xml.XmlDsigEnvelopedSignatureTransform();
            reference.AddTransform(transform);

            signedXml.AddReference(reference);
            signedXml.KeyInfo = new System.Security.Cryptography.Xml.KeyInfo();
            // Embedding the certificate lets CheckSignature verify using only the document.
            signedXml.KeyInfo.AddClause(new System.Security.Cryptography.Xml.KeyInfoX509Data(cert));
            signedXml.Signature.Id = "serSig";

            signedXml.ComputeSignature();

            XmlElement xmlDigitalSignature = signedXml.GetXml();
            doc.DocumentElement.AppendChild(doc.ImportNode(xmlDigitalSignature, true));

            return System.Text.Encoding.UTF8.GetBytes(doc.OuterXml);
        }

        /// <summary>
        /// With one signature the result is 1 if it is valid, else 3. With two signatures the
        /// result is 0 if both are valid, 2 if only the first in document order is valid, and 3
        /// otherwise.
        /// </summary>
        public int VerifyInvoice(byte[] invdata)
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.XmlResolver = null;
            doc.PreserveWhitespace = true;
            doc.LoadXml(System.Text.Encoding.UTF8.GetString(invdata));

            System.Security.Cryptography.Xml.SignedXml signedXml = new System.Security.Cryptography.Xml.SignedXml(doc);
            XmlNodeList xnList = doc.GetElementsByTagName("Signature");
            if (xnList.Count == 0)
            {
                throw new System.Security.Cryptography.CryptographicException("Xác thực lỗi: Không có chữ kí số trong dữ liệu.");
            }
            if (xnList.Count > 2)
            {
                throw new System.Security.Cryptography.CryptographicException("Xác thực lỗi: Có nhiều hơn 2 chữ kí số trong dữ liệu.");
            }

            if (xnList.Count == 1)
            {
                signedXml.LoadXml((XmlElement)xnList[0]);
                if (signedXml.CheckSignature())
                    return 1;
                else return 3;
            }
            else
            {
                // The second Signature element is checked first. A fresh SignedXml is then built
                // for the first element rather than reusing the loaded instance.
                signedXml.LoadXml((XmlElement)xnList[1]);
                bool custCheck = signedXml.CheckSignature();
                signedXml = new System.Security.Cryptography.Xml.SignedXml(doc);
                signedXml.LoadXml((XmlElement)xnList[0]);
                bool provCheck = signedXml.CheckSignature();

                if (custCheck && provCheck)
                    return 0;
                else if (!custCheck && provCheck)
                    return 2;
                else return 3;
            }
        }

        public byte[] WrapCustomerSign(byte[] invdata, byte[] CustomerSign)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.PreserveWhitespace = true;
            doc.LoadXml(System.Text.Encoding.UTF8.GetString(invdata));
            // The second SignatureValue is overwritten with the Base64 signature. The bytes are
            // returned only if both signatures then verify (code 0); otherwise the exception
            // carries the code.
            doc.GetElementsByTagName("SignatureValue")[1].InnerText = System.Convert.ToBase64String(CustomerSign);
            int validateFlag = VerifyInvoice(System.Text.Encoding.UTF8.GetBytes(doc.OuterXml));
            ILog log = log4net.LogManager.GetLogger(typeof(DsigGenerator));
            log.Warn("verify :" + validateFlag);
            if (validateFlag == 0)
                return System.Text.Encoding.UTF8.GetBytes(doc.OuterXml);
            throw new Exception("wrap error: " + validateFlag);
        }
        public byte[] WrapCustomerPublishSign(byte[] byteInv, byte[] RemoteSign, String serial)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.PreserveWhitespace = true;
            doc.LoadXml(System.Text.Encoding.UTF8.GetString(byteInv));
            // Success requires exactly one Signature element that verifies (code 1), so a document
            // that already holds two signatures is rejected.
            doc.GetElementsByTagName("SignatureValue")[0].InnerText = System.Convert.ToBase64String(RemoteSign);
            byte[] returnByte = System.Text.Encoding.UTF8.GetBytes(doc.OuterXml);
            int validateFlag = VerifyInvoice(returnByte);
            ILog log = log4net.LogManager.GetLogger(typeof(DsigGenerator));
            log.Warn("verify :" + validateFlag);
            if (validateFlag == 1)
            {
                return System.Text.Encoding.UTF8.GetBytes(doc.OuterXml);
            }
            throw new Exception("wrap error: " + validateFlag);
        }

        public byte[] GetDigestForRemote(byte[] invdata, out byte[] invDataWithCus, X509Certificate2 CustomerCert)
        {
            // The XML is serialized after hashing the same doc instance, so the out bytes reflect
            // the document as it was when the digest was taken.
            var doc = DsigSignature.AddCustomerDataForRemote(invdata);
            var digest = DsigSignature.HashForRemote(doc, CustomerCert);
            invDataWithCus = System.Text.Encoding.UTF8.GetBytes(doc.OuterXml);
            return digest;
        }
        public byte[] GetDigestForCus(byte[] invdata, out byte[] invDataWithCus, X509Certificate2 CustomerCert)
        {
            // This follows the GetDigestForRemote flow, but through the non-remote DsigSignature
            // helpers.
            var doc = DsigSignature.AddCustomerData(invdata);
            var digest = DsigSignature.Hash(doc, CustomerCert);
            invDataWithCus = System.Text.Encoding.UTF8.GetBytes(doc.OuterXml);
            return digest;
        }
    }
}
