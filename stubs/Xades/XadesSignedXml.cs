/*
 * Stand-in for Microsoft.Xades.XadesSignedXml, outside code that cannot be had. A SignedXml that writes its
 * signature with the ds: prefix, carries the XAdES qualifying properties in a ds:Object, references and digests
 * xades:SignedProperties, and checks signatures it loads. SignedInfo is canonicalized with exclusive C14N and signed
 * with RSA-SHA1, so the bytes from getSignInfoStream are the ones a remote signer hashes and signs.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Microsoft.Xades
{
    /// <summary>
    /// The signing state lives in two fields: ComputeSignatureXades sets signedXml, so GetXml and
    /// getSignInfoStream then give the ds:-prefixed form, and LoadXml clears it along with the
    /// XAdES object. XadesCheckSignature here only tests that exactly one SignedProperties exists
    /// and is referenced, and checks the XmlDsig signature when that mask bit is set, returning
    /// false on any failure. Microsoft.Xades, by contrast, runs further checks selected by the
    /// other mask bits.
    /// </summary>
    public class XadesSignedXml : SignedXml
    {
        private XadesObject xadesObject;
        private XmlElement signedXml;
        private XmlElement loadedXml;

        public XadesSignedXml(XmlDocument document) : base(document)
        {
        }

        public XadesSignedXml(XmlElement element) : base(element)
        {
        }

        public string SignatureValueId { get; set; }

        public KnownSignatureStandard SignatureStandard
        {
            get
            {
                bool xades = xadesObject != null || (loadedXml != null &&
                    loadedXml.GetElementsByTagName("QualifyingProperties", Xml.XadesNamespace).Count > 0);
                return xades ? KnownSignatureStandard.Xades : KnownSignatureStandard.XmlDsig;
            }
        }

        public UnsignedProperties UnsignedProperties
        {
            get { return xadesObject == null ? new UnsignedProperties() : xadesObject.QualifyingProperties.UnsignedProperties; }
            set { xadesObject.QualifyingProperties.UnsignedProperties = value; }
        }

        public void AddXadesObject(XadesObject xadesObject)
        {
            this.xadesObject = xadesObject;
            Reference reference = new Reference("#" + xadesObject.QualifyingProperties.SignedProperties.Id);
            reference.Type = Xml.SignedPropertiesType;
            reference.AddTransform(new XmlDsigExcC14NTransform());
            AddReference(reference);
        }

        public void ComputeSignatureXades(bool isClient)
        {
            if (xadesObject == null)
                throw new CryptographicException("No XAdES object to sign.");
            SignedInfo.SignatureMethod = XmlDsigRSASHA1Url;
            SignedInfo.CanonicalizationMethod = XmlDsigExcC14NTransformUrl;
            // Digests every reference (SignedProperties found through GetIdElement) with the plain SignedXml,
            // then signs again the ds: form of SignedInfo, which is the form a verifier reads.
            ComputeSignature();
            signedXml = null;
            SignatureDescription description = (SignatureDescription)CryptoConfig.CreateFromName(SignedInfo.SignatureMethod);
            HashAlgorithm hash = description.CreateDigest();
            hash.ComputeHash(CanonicalSignedInfo(BuildXml()));
            Signature.SignatureValue = description.CreateFormatter(SigningKey).CreateSignature(hash);
            signedXml = BuildXml();
        }

        public Stream getSignInfoStream()
        {
            return new MemoryStream(CanonicalSignedInfo(GetXml()));
        }

        public new XmlElement GetXml()
        {
            return signedXml != null ? BuildXml() : base.GetXml();
        }

        public new void LoadXml(XmlElement value)
        {
            base.LoadXml(value);
            loadedXml = value;
            xadesObject = null;
            signedXml = null;
        }

        public bool XadesCheckSignature(XadesCheckSignatureMasks masks)
        {
            XmlElement xml = GetXml();
            XmlNodeList signedProperties = xml.GetElementsByTagName("SignedProperties", Xml.XadesNamespace);
            if (signedProperties.Count != 1)
                return false;
            string uri = "#" + ((XmlElement)signedProperties[0]).GetAttribute("Id");
            bool referenced = false;
            foreach (Reference reference in SignedInfo.References)
                referenced |= reference.Uri == uri;
            if (!referenced)
                return false;
            if ((masks & XadesCheckSignatureMasks.CheckXmldsigSignature) != 0 && !CheckSignature())
                return false;
            return true;
        }

        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            XmlElement element = base.GetIdElement(document, idValue);
            if (element == null && xadesObject != null)
            {
                XmlDocument doc = new XmlDocument();
                doc.PreserveWhitespace = true;
                doc.AppendChild(xadesObject.GetXml(doc));
                element = base.GetIdElement(doc, idValue);
            }
            return element;
        }

        // The ds: signature: SignedInfo, SignatureValue, KeyInfo from the SignedXml, then the XAdES object.
        private XmlElement BuildXml()
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            XmlElement signature = (XmlElement)Prefixed(doc, base.GetXml());
            signature.SetAttribute("xmlns:ds", XmlDsigNamespaceUrl);
            doc.AppendChild(signature);
            XmlElement value = (XmlElement)signature.GetElementsByTagName("SignatureValue", XmlDsigNamespaceUrl)[0];
            if (!string.IsNullOrEmpty(SignatureValueId))
                value.SetAttribute("Id", SignatureValueId);
            signature.AppendChild(xadesObject.GetXml(doc));
            return signature;
        }

        private static XmlNode Prefixed(XmlDocument doc, XmlNode node)
        {
            XmlElement element = node as XmlElement;
            if (element == null)
                return doc.ImportNode(node, true);
            XmlElement copy = element.NamespaceURI == XmlDsigNamespaceUrl
                ? doc.CreateElement("ds", element.LocalName, XmlDsigNamespaceUrl)
                : doc.CreateElement(element.Prefix, element.LocalName, element.NamespaceURI);
            foreach (XmlAttribute attribute in element.Attributes)
                if (attribute.Name != "xmlns" && attribute.Prefix != "xmlns")
                    copy.SetAttributeNode((XmlAttribute)doc.ImportNode(attribute, true));
            foreach (XmlNode child in element.ChildNodes)
                copy.AppendChild(Prefixed(doc, child));
            return copy;
        }

        private static byte[] CanonicalSignedInfo(XmlElement signature)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.LoadXml(signature.GetElementsByTagName("SignedInfo", XmlDsigNamespaceUrl)[0].OuterXml);
            XmlDsigExcC14NTransform c14n = new XmlDsigExcC14NTransform();
            c14n.LoadInput(doc);
            using (MemoryStream output = new MemoryStream())
            {
                ((Stream)c14n.GetOutput(typeof(Stream))).CopyTo(output);
                return output.ToArray();
            }
        }
    }
}
