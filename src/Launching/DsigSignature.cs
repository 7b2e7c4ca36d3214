/*
 * Customer-data and hash helpers for DsigGenerator's two-step signatures (plain XML-DSig, unprefixed Signature
 * elements). The signature to be made elsewhere is built with every digest in place and an empty SignatureValue;
 * the returned hash is the SHA-1 of its SignedInfo (exclusive C14N, RSA-SHA1), which the customer or remote signer
 * signs and DsigGenerator.WrapCustomerSign / WrapCustomerPublishSign put into the SignatureValue.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace EInvoice.Core.Launching
{
    public static class DsigSignature
    {
        // <Invoice><ClientData Id="ClientSigningData"><Content/><Date/></ClientData><Signature (the seller's)/></Invoice>
        public static XmlDocument AddCustomerData(byte[] invdata)
        {
            XmlDocument doc = Load(invdata);
            XmlElement signature = (XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
            XmlElement content = (XmlElement)doc.GetElementsByTagName("Content")[0];
            doc.DocumentElement.RemoveAll();

            XmlElement clientData = doc.CreateElement("ClientData");
            clientData.SetAttribute("Id", "ClientSigningData");
            doc.DocumentElement.AppendChild(clientData);
            clientData.AppendChild(content);
            clientData.AppendChild(doc.CreateElement("Date")).InnerText = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            doc.DocumentElement.AppendChild(signature);
            return doc;
        }

        public static XmlDocument AddCustomerDataForRemote(byte[] invdata)
        {
            XmlDocument doc = Load(invdata);
            doc.GetElementsByTagName("Content")[0].AppendChild(doc.CreateElement("SignDate")).InnerText = DateTime.Now.ToString("dd/MM/yyyy");
            return doc;
        }

        // Adds the customer's signature (second Signature) over ClientSigningData.
        public static byte[] Hash(XmlDocument doc, X509Certificate2 cert)
        {
            return AddUnsignedSignature(doc, cert, "cltSig", "ClientSigningData");
        }

        // Adds the only signature, made by a remote signer, over SigningData.
        public static byte[] HashForRemote(XmlDocument doc, X509Certificate2 cert)
        {
            return AddUnsignedSignature(doc, cert, "serSig", "SigningData");
        }

        // SHA-1 of the canonical (C14N) document.
        public static byte[] getDigest(XmlDocument doc)
        {
            XmlDsigC14NTransform c14n = new XmlDsigC14NTransform();
            c14n.LoadInput(doc);
            using (SHA1 sha1 = SHA1.Create())
                return c14n.GetDigestedOutput(sha1);
        }

        private static XmlDocument Load(byte[] invdata)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.PreserveWhitespace = true;
            doc.LoadXml(Encoding.UTF8.GetString(invdata));
            return doc;
        }

        private static byte[] AddUnsignedSignature(XmlDocument doc, X509Certificate2 cert, string signatureId, string dataId)
        {
            SignedXml signedXml = new SignedXml(doc);
            signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            Reference reference = new Reference("#" + dataId);
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            signedXml.KeyInfo = new KeyInfo();
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(cert));
            signedXml.Signature.Id = signatureId;

            // ComputeSignature needs a key to fill in the digests; its value is dropped, the real one comes later.
            using (RSA placeholder = RSA.Create())
            {
                signedXml.SigningKey = placeholder;
                signedXml.ComputeSignature();
            }
            signedXml.Signature.SignatureValue = new byte[0];
            XmlElement signature = (XmlElement)doc.DocumentElement.AppendChild(doc.ImportNode(signedXml.GetXml(), true));

            XmlDocument signedInfo = new XmlDocument();
            signedInfo.PreserveWhitespace = true;
            signedInfo.LoadXml(signature.GetElementsByTagName("SignedInfo", SignedXml.XmlDsigNamespaceUrl)[0].OuterXml);
            XmlDsigExcC14NTransform c14n = new XmlDsigExcC14NTransform();
            c14n.LoadInput(signedInfo);
            using (SHA1 sha1 = SHA1.Create())
                return c14n.GetDigestedOutput(sha1);
        }
    }
}
