/*
 * Stand-in for the Microsoft.Xades library, outside code that cannot be had: the XAdES qualifying properties
 * (ETSI TS 101 903 v1.2.2) that XadesSigned fills in, and their XML form inside a ds:Object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Microsoft.Xades
{
    /// <summary>
    /// Each property class writes its own element through an internal AppendTo, and
    /// XadesObject.GetXml chains them: ds:Object, xades:QualifyingProperties with its Target,
    /// SignedProperties with SigningTime in UTC, the signing certificates and the policy, then
    /// UnsignedProperties only when a signature timestamp was added. Unlike the library's classes,
    /// these only build XML and have no LoadXml to read it back.
    /// </summary>
    public enum KnownSignatureStandard
    {
        XmlDsig,
        Xades
    }

    [Flags]
    public enum XadesCheckSignatureMasks
    {
        /// <summary>
        /// Only the XML-DSig check is defined in this stub, while the library's mask enum also has
        /// flags for schema validation, certificate and timestamp checks and an all-checks value.
        /// </summary>
        CheckXmldsigSignature = 0x01
    }

    internal static class Xml
    {
        public const string XadesNamespace = "http://uri.etsi.org/01903/v1.2.2#";
        public const string SignedPropertiesType = "http://uri.etsi.org/01903#SignedProperties";

        public static XmlElement Xades(XmlDocument doc, XmlElement parent, string name, string text = null)
        {
            return Add(doc, parent, doc.CreateElement("xades", name, XadesNamespace), text);
        }

        public static XmlElement Ds(XmlDocument doc, XmlElement parent, string name, string text = null)
        {
            return Add(doc, parent, doc.CreateElement("ds", name, SignedXml.XmlDsigNamespaceUrl), text);
        }

        private static XmlElement Add(XmlDocument doc, XmlElement parent, XmlElement e, string text)
        {
            if (text != null)
                e.AppendChild(doc.CreateTextNode(text));
            if (parent != null)
                parent.AppendChild(e);
            return e;
        }
    }

    public class DigestMethod
    {
        public string Algorithm { get; set; }
    }

    public class CertDigest
    {
        public DigestMethod DigestMethod { get; } = new DigestMethod();
        public byte[] DigestValue { get; set; }
    }

    public class IssuerSerial
    {
        public string X509IssuerName { get; set; }
        public string X509SerialNumber { get; set; }
    }

    public class Cert
    {
        public CertDigest CertDigest { get; } = new CertDigest();
        public IssuerSerial IssuerSerial { get; } = new IssuerSerial();

        internal void AppendTo(XmlDocument doc, XmlElement parent)
        {
            XmlElement cert = Xml.Xades(doc, parent, "Cert");
            XmlElement digest = Xml.Xades(doc, cert, "CertDigest");
            Xml.Ds(doc, digest, "DigestMethod").SetAttribute("Algorithm", CertDigest.DigestMethod.Algorithm);
            Xml.Ds(doc, digest, "DigestValue", Convert.ToBase64String(CertDigest.DigestValue));
            XmlElement serial = Xml.Xades(doc, cert, "IssuerSerial");
            Xml.Ds(doc, serial, "X509IssuerName", IssuerSerial.X509IssuerName);
            Xml.Ds(doc, serial, "X509SerialNumber", IssuerSerial.X509SerialNumber);
        }
    }

    public class SigningCertificate
    {
        public List<Cert> CertCollection { get; } = new List<Cert>();
    }

    public class SignaturePolicyIdentifier
    {
        public bool SignaturePolicyImplied { get; set; }
    }

    public class SignedSignatureProperties
    {
        public DateTime SigningTime { get; set; }
        public SigningCertificate SigningCertificate { get; } = new SigningCertificate();
        public SignaturePolicyIdentifier SignaturePolicyIdentifier { get; } = new SignaturePolicyIdentifier();

        internal void AppendTo(XmlDocument doc, XmlElement parent)
        {
            XmlElement ssp = Xml.Xades(doc, parent, "SignedSignatureProperties");
            Xml.Xades(doc, ssp, "SigningTime", SigningTime.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
            XmlElement sc = Xml.Xades(doc, ssp, "SigningCertificate");
            foreach (Cert cert in SigningCertificate.CertCollection)
                cert.AppendTo(doc, sc);
            // This stub can write only an implied policy and writes no SignaturePolicyIdentifier
            // when the flag is false, whereas the library's SignaturePolicyIdentifier can also
            // carry an explicit SignaturePolicyId.
            if (SignaturePolicyIdentifier.SignaturePolicyImplied)
                Xml.Xades(doc, Xml.Xades(doc, ssp, "SignaturePolicyIdentifier"), "SignaturePolicyImplied");
        }
    }

    // No data object property is set by the callers, so nothing is written for it.
    public class SignedDataObjectProperties
    {
    }

    public class SignedProperties
    {
        public string Id { get; set; }
        public SignedSignatureProperties SignedSignatureProperties { get; } = new SignedSignatureProperties();
        public SignedDataObjectProperties SignedDataObjectProperties { get; } = new SignedDataObjectProperties();

        internal void AppendTo(XmlDocument doc, XmlElement parent)
        {
            XmlElement sp = Xml.Xades(doc, parent, "SignedProperties");
            sp.SetAttribute("Id", Id);
            SignedSignatureProperties.AppendTo(doc, sp);
        }
    }

    public class HashDataInfo
    {
        public string UriAttribute { get; set; }
    }

    public class EncapsulatedPKIData
    {
        public string Id { get; set; }
        public byte[] PkiData { get; set; }
    }

    public class TimeStamp
    {
        private readonly string tagName;

        public TimeStamp(string tagName)
        {
            this.tagName = tagName;
        }

        public List<HashDataInfo> HashDataInfoCollection { get; } = new List<HashDataInfo>();
        public EncapsulatedPKIData EncapsulatedTimeStamp { get; } = new EncapsulatedPKIData();

        internal void AppendTo(XmlDocument doc, XmlElement parent)
        {
            XmlElement ts = Xml.Xades(doc, parent, tagName);
            foreach (HashDataInfo info in HashDataInfoCollection)
                Xml.Xades(doc, ts, "HashDataInfo").SetAttribute("uri", info.UriAttribute);
            XmlElement ets = Xml.Xades(doc, ts, "EncapsulatedTimeStamp", Convert.ToBase64String(EncapsulatedTimeStamp.PkiData));
            if (!string.IsNullOrEmpty(EncapsulatedTimeStamp.Id))
                ets.SetAttribute("Id", EncapsulatedTimeStamp.Id);
        }
    }

    public class UnsignedSignatureProperties
    {
        public List<TimeStamp> SignatureTimeStampCollection { get; } = new List<TimeStamp>();
    }

    public class UnsignedProperties
    {
        public UnsignedSignatureProperties UnsignedSignatureProperties { get; set; } = new UnsignedSignatureProperties();

        internal void AppendTo(XmlDocument doc, XmlElement parent)
        {
            if (UnsignedSignatureProperties.SignatureTimeStampCollection.Count == 0)
                return;
            XmlElement usp = Xml.Xades(doc, Xml.Xades(doc, parent, "UnsignedProperties"), "UnsignedSignatureProperties");
            foreach (TimeStamp ts in UnsignedSignatureProperties.SignatureTimeStampCollection)
                ts.AppendTo(doc, usp);
        }
    }

    public class QualifyingProperties
    {
        public string Target { get; set; }
        public SignedProperties SignedProperties { get; } = new SignedProperties();
        public UnsignedProperties UnsignedProperties { get; set; } = new UnsignedProperties();
    }

    public class XadesObject
    {
        public string Id { get; set; }
        public QualifyingProperties QualifyingProperties { get; } = new QualifyingProperties();

        // <ds:Object Id><xades:QualifyingProperties Target><xades:SignedProperties/>[<xades:UnsignedProperties/>]...
        internal XmlElement GetXml(XmlDocument doc)
        {
            XmlElement obj = Xml.Ds(doc, null, "Object");
            if (!string.IsNullOrEmpty(Id))
                obj.SetAttribute("Id", Id);
            XmlElement qp = Xml.Xades(doc, obj, "QualifyingProperties");
            qp.SetAttribute("xmlns:xades", Xml.XadesNamespace);
            qp.SetAttribute("Target", QualifyingProperties.Target);
            QualifyingProperties.SignedProperties.AppendTo(doc, qp);
            QualifyingProperties.UnsignedProperties.AppendTo(doc, qp);
            return obj;
        }
    }
}
