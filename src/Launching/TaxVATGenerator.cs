/*
 * Signs invoice XML with an X.509 certificate and checks the signatures an invoice carries.
 * CreateInvoice adds an enveloped XML-DSig signature with id "seller" over the inv:invoiceData
 * element, which it finds by its id attribute. VerifyInvoice finds one or two signature elements
 * and reports their validity as a code. Both use the nested IdSignedXml so that a reference to a
 * numeric id still resolves.
 */
using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Security.Cryptography.Pkcs;

using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
namespace EInvoice.Core.Launching
{
    public class TaxVATGenerator : IGeneratorINV
    {
        /// <summary>
        /// Expects the root element to be inv:invoice with an inv:invoiceData child that carries an
        /// id attribute; a missing id raises XmlException, and a different root fails with a null
        /// reference.
        /// </summary>
        public byte[] CreateInvoice(string INVData, X509Certificate2 cert)
        {
            XmlDocument doc = new XmlDocument{PreserveWhitespace=true};
            doc.LoadXml(INVData);
            XmlDeclaration newXmlDeclaration = doc.CreateXmlDeclaration("1.0", null, null); newXmlDeclaration.Encoding = "UTF-8"; newXmlDeclaration.Standalone = "yes";
            SignedXml signedXml = new IdSignedXml(doc);// Đối tượng chữ ký
            KeyInfo keyInfo = new KeyInfo();// Bổ sung thông tin chữ ký
            keyInfo.AddClause(new KeyInfoX509Data(cert));
            signedXml.KeyInfo = keyInfo;
            // The certificate must carry an accessible private key for ComputeSignature to
            // succeed.
            signedXml.SigningKey = cert.PrivateKey;
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
            XmlElement invoice = doc["inv:invoice"];
            if (invoice["inv:invoiceData"].Attributes["id"] == null)
                throw new XmlException("Vùng dữ liệu cần ký không có id");
            // The reference URI is "#" followed by the id, so id "42" gives "#42"; the enveloped
            // transform leaves the signature itself out of the digest, and C14N canonicalises what
            // remains.
            Reference refer = new Reference(string.Format("#{0}", invoice["inv:invoiceData"].Attributes["id"].Value ?? invoice["inv:invoiceData"].Attributes["id"].InnerText));
            refer.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            refer.AddTransform(new XmlDsigC14NTransform());
            signedXml.AddReference(refer);
            signedXml.Signature.Id = "seller";
            signedXml.ComputeSignature();
            XmlElement xml = signedXml.GetXml();//Xuất ra RootElement
            // The signature is appended as the last child of the root, so it sits beside
            // inv:invoiceData rather than inside it.
            doc.DocumentElement.AppendChild(xml);

            return Encoding.UTF8.GetBytes(doc.OuterXml);
        }
        
        /// <summary>
        /// Return codes are 0 when both signatures verify, 1 when the only one verifies, 2 when the
        /// first passes and the second fails, and 3 for any other outcome; no signature, or more
        /// than two, throws CryptographicException.
        /// </summary>
        public int VerifyInvoice(byte[] invdata)
        {
            var xmldoc = new XmlDocument { PreserveWhitespace = true };

            xmldoc.LoadXml(Encoding.UTF8.GetString(invdata));
            SignedXml objSignedXml = new IdSignedXml(xmldoc);
            // Prefixed ds:Signature elements are searched first; unprefixed Signature elements are
            // tried only if there are none, with the same counting rules.
            XmlNodeList Signnode = xmldoc.GetElementsByTagName("ds:Signature");
            if (Signnode.Count == 0)
            {
                Signnode = xmldoc.GetElementsByTagName("Signature");
                if (Signnode.Count == 0) throw new CryptographicException("Dữ liệu không có chữ ký xác thực!");
                if (Signnode.Count > 2) throw new CryptographicException("Có nhiều hơn hai chữ ký bao dữ liệu được xác thực!");
                if (Signnode.Count == 1)
                {
                    objSignedXml.LoadXml((XmlElement)Signnode[0]);
                    if (objSignedXml.CheckSignature()) return 1;
                    else return 3;
                }
                else
                {
                    objSignedXml.LoadXml((XmlElement)Signnode[1]);
                    bool dc = objSignedXml.CheckSignature();
                    // A fresh instance is used for the first signature so that nothing from
                    // checking the second one carries over.
                    objSignedXml = new IdSignedXml(xmldoc);

                    objSignedXml.LoadXml((XmlElement)Signnode[0]);
                    bool nb = objSignedXml.CheckSignature();
                    if ((dc) && (nb)) return 0;
                    else if ((!dc) && (nb)) return 2;
                    else return 3;

                }
            }
            if (Signnode.Count == 0) throw new CryptographicException("Dữ liệu không có chữ ký xác thực!");
            if (Signnode.Count > 2) throw new CryptographicException("Có nhiều hơn hai chữ ký bao dữ liệu được xác thực!");
            if (Signnode.Count == 1)
            {
                objSignedXml.LoadXml((XmlElement)Signnode[0]);
                if (objSignedXml.CheckSignature()) return 1;
                else return 3;
            }
            else
            {
                objSignedXml.LoadXml((XmlElement)Signnode[1]);
                bool dc = objSignedXml.CheckSignature();
                objSignedXml = new IdSignedXml(xmldoc);

                objSignedXml.LoadXml((XmlElement)Signnode[0]);
                bool nb = objSignedXml.CheckSignature();
                if ((dc) && (nb)) return 0;
                else if ((!dc) && (nb)) return 2;
                else return 3;
            }
        }

        public byte[] WrapCustomerSign(byte[] invdata, byte[] CustomerSign)
        {
            throw new Exception("Not implement");
        }
        public byte[] WrapCustomerPublishSign(byte[] byteInv, byte[] RemoteSign,string serial)
        {
            throw new Exception("Not implement");
        }
        public byte[] GetDigestForRemote(byte[] invdata, out byte[] invDataWithCus, X509Certificate2 CustomerCert)
        {
            throw new Exception("Not implement");
        }
        public byte[] GetDigestForCus(byte[] invdata, out byte[] invDataWithCus, X509Certificate2 CustomerCert)
        {
            throw new Exception("Not implement");
        }


        // SignedXml that finds the signed element by its id attribute although the value (the invoice id) is a
        // number: the framework's own lookup takes only XML names.
        class IdSignedXml : SignedXml
        {
            public IdSignedXml(XmlDocument document) : base(document) { }

            /// <summary>
            /// The base lookup is tried first; the XPath search over id, Id and ID attributes runs
            /// only when it returns null, and it yields the first match in document order.
            /// </summary>
            public override XmlElement GetIdElement(XmlDocument document, string idValue)
            {
                return base.GetIdElement(document, idValue) ?? document.SelectSingleNode("//*[@id='" + idValue + "' or @Id='" + idValue + "' or @ID='" + idValue + "']") as XmlElement;
            }
        }
    }
}
