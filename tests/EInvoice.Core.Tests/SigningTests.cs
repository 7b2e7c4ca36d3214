/*
 * Tests for signing invoices of three patterns: sharing the key store's certificate, signing and
 * verifying, the customer's co-signature, remote signing and the XAdES time stamp. The helpers
 * turn a sample file into an invoice of the chosen pattern and open a company's certificate. The
 * tests sign with the pattern's generator and check the result codes of VerifyInvoice, after
 * tampering with the signed text in some cases. The "db" collection keeps xUnit from running these
 * tests in parallel with other tests of that collection.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using EInvoice.Core.Launching;
using EInvoice.Core.tsa;
using EInvoice.Example;
using Microsoft.Xades;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using Xunit;

namespace EInvoice.Core.Tests
{
    [Collection("db")]
    public class SigningTests
    {
        /// <summary>The invoice of a sample file as the pattern's invoice type writes it for signing.</summary>
        private static string InvoiceXml(Company com, string pattern, string sample, int no)
        {
            // Setup.Pattern maps to Serial and XadesPattern to XadesSerial; any other pattern
            // falls through to DsigSerial.
            var serial = pattern == Setup.Pattern ? Setup.Serial : pattern == Setup.XadesPattern ? Setup.XadesSerial : Setup.DsigSerial;
            var xml = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples", sample));
            var inv = InvServiceFactory.NewInstance(pattern, com.id);
            // The samples carry Setup.Pattern and Setup.Serial, so both are replaced before
            // deserializing; for Setup.Pattern the replacements change nothing.
            inv.DeserializeFromXML(xml.Replace(Setup.Pattern, pattern).Replace(Setup.Serial, serial));
            inv.ComID = com.id;
            // Callers pass distinct numbers so that two invoices made in one test differ.
            inv.No = no;
            return inv.GetXMLData();
        }

        /// <summary>The company's key store, opened as the callers open it.</summary>
        private static X509Certificate2 OpenKeyStore(Company com)
        {
            return KeyStoresManagement.GetKeyStore(com.id).OpenSession();
        }

        /// <summary>
        /// Replaces only the first ordinal match of from and fails the test if there is none;
        /// "1000000" to "1000001" swaps one ASCII character, so exactly one UTF-8 byte changes.
        /// </summary>
        private static byte[] ChangeOneByte(byte[] signed, string from, string to)
        {
            var text = Encoding.UTF8.GetString(signed);
            int i = text.IndexOf(from, StringComparison.Ordinal);
            Assert.True(i >= 0);
            return Encoding.UTF8.GetBytes(text.Substring(0, i) + to + text.Substring(i + from.Length));
        }

        [Fact]
        public void KeyStoreGivesOneCertificateUntilTheLastCloseAndRefusesAWrongPassword()
        {
            // Trace of the session count: open, open (same instance), close, open (same), close,
            // close, then open gives a new instance, so the certificate is kept until closes match
            // opens.
            var ks = KeyStoresManagement.GetKeyStore(Setup.CreateCompany().id);
            var first = ks.OpenSession();
            Assert.True(first.HasPrivateKey);
            Assert.Same(first, ks.OpenSession());
            ks.CloseSession();
            Assert.Same(first, ks.OpenSession());
            ks.CloseSession();
            ks.CloseSession();
            Assert.NotSame(first, ks.OpenSession());
            // A second store on the same path with another password must throw a
            // CryptographicException or a subtype of it.
            Assert.ThrowsAny<CryptographicException>(() => new KeyStores { Path = ks.Path, Password = "wrong" }.OpenSession());
        }

        [Theory]
        [InlineData(Setup.XadesPattern)] // XMLGenerator
        [InlineData(Setup.Pattern)] // TaxVATGenerator
        [InlineData(Setup.DsigPattern)] // DsigGenerator
        public void CreateInvoiceSignsTwoInvoicesThatVerifyUntilAByteChanges(string pattern)
        {
            var com = Setup.CreateCompany();
            var gen = InvServiceFactory.GetGenerator(pattern, com.id);
            var cert = OpenKeyStore(com);
            // An invoice that was never signed makes VerifyInvoice throw, rather than return a
            // code.
            Assert.Throws<CryptographicException>(() => gen.VerifyInvoice(Encoding.UTF8.GetBytes(InvoiceXml(com, pattern, "invoice1.xml", 9))));
            int no = 1;
            foreach (var sample in new[] { "invoice1.xml", "invoice2.xml" })
            {
                var signed = gen.CreateInvoice(InvoiceXml(com, pattern, sample, no++), cert);
                Assert.Equal(1, gen.VerifyInvoice(signed));
                // A valid invoice gives 1 and a one-byte change gives 3; this relies on each
                // sample containing "1000000".
                Assert.Equal(3, gen.VerifyInvoice(ChangeOneByte(signed, "1000000", "1000001")));
            }
        }

        [Theory]
        [InlineData(Setup.XadesPattern)]
        [InlineData(Setup.DsigPattern)]
        public void WrapCustomerSignKeepsOnlyTheCustomersOwnSignatureOfTheDigest(string pattern)
        {
            var seller = Setup.CreateCompany();
            var gen = InvServiceFactory.GetGenerator(pattern, seller.id);
            var signed = gen.CreateInvoice(InvoiceXml(seller, pattern, "invoice1.xml", 1).Replace("<CusBankNo />", "<CusBankNo> </CusBankNo>"), OpenKeyStore(seller));
            var customerCert = OpenKeyStore(Setup.CreateCompany());

            byte[] withCus;
            // Returns the digest the customer must sign and, through withCus, the invoice prepared
            // for that customer's certificate; the digest is signed as a ready SHA-1 hash with
            // PKCS#1 padding.
            var digest = gen.GetDigestForCus(signed, out withCus, customerCert);
            var wrapped = gen.WrapCustomerSign(withCus, customerCert.GetRSAPrivateKey().SignHash(digest, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
            // With the customer's signature wrapped in, VerifyInvoice gives 0 here, not the 1 of a
            // seller-only invoice.
            Assert.Equal(0, gen.VerifyInvoice(wrapped));

            // A fresh 2048-bit key signs the same digest, so the signature does not match the
            // customer certificate; Assert.Throws needs the exact type Exception with the message
            // "wrap error: 2".
            var notTheCustomers = new RSACryptoServiceProvider(2048).SignHash(digest, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            Assert.Equal("wrap error: 2", Assert.Throws<Exception>(() => gen.WrapCustomerSign(withCus, notTheCustomers)).Message);
        }

        [Fact]
        public void XmlRemoteSignatureOfTheDigestIsWrappedIntoAValidInvoice()
        {
            var com = Setup.CreateCompany();
            var ks = KeyStoresManagement.GetKeyStore(com.id);
            var cert = ks.OpenSession();
            var gen = InvServiceFactory.GetGenerator(Setup.XadesPattern, com.id);
            var xml = Encoding.UTF8.GetBytes(InvoiceXml(com, Setup.XadesPattern, "invoice1.xml", 1).Replace("<CusBankNo />", "<CusBankNo> </CusBankNo>"));
            // The digest is built from the company's stored certificate, while the remote
            // signature below is made with the key store's private key.
            var stored = Signing.StoredCertificate(com);
            gen.CreateInvoice(Encoding.UTF8.GetString(xml), cert); // warms the signing code up
            // WrapCustomerPublishSign builds the signature again from the invoice with a new SigningTime
            // (whole seconds): the remote value fits it only when both are made in the same second.
            Thread.Sleep(1000 - DateTime.UtcNow.Millisecond);

            byte[] withCus;
            // For XAdES the output is the data to sign, not a hash, so it goes to SignData, which
            // hashes it with SHA-1 itself.
            var signedInfo = gen.GetDigestForRemote(xml, out withCus, stored);
            var remote = Convert.ToBase64String(cert.GetRSAPrivateKey().SignData(signedInfo, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
            // The remote value is passed as the UTF-8 bytes of its Base64 text, together with the
            // original xml rather than withCus.
            var wrapped = gen.WrapCustomerPublishSign(xml, Encoding.UTF8.GetBytes(remote), ks.SerialCert);
            Assert.NotNull(wrapped);
            Assert.Equal(1, gen.VerifyInvoice(wrapped));
        }

        [Fact]
        public void DsigRemoteSignatureOfTheDigestIsWrappedIntoAValidInvoice()
        {
            var com = Setup.CreateCompany();
            var ks = KeyStoresManagement.GetKeyStore(com.id);
            var cert = ks.OpenSession();
            var gen = InvServiceFactory.GetGenerator(Setup.DsigPattern, com.id);
            byte[] withCus;
            // For the Dsig pattern the output is a digest, so the remote side signs it with
            // SignHash and the value is passed as raw bytes.
            var digest = gen.GetDigestForRemote(Encoding.UTF8.GetBytes(InvoiceXml(com, Setup.DsigPattern, "invoice1.xml", 1)), out withCus, Signing.StoredCertificate(com));
            var remote = cert.GetRSAPrivateKey().SignHash(digest, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            Assert.Equal(1, gen.VerifyInvoice(gen.WrapCustomerPublishSign(withCus, remote, ks.SerialCert)));
            var other = new RSACryptoServiceProvider(2048).SignHash(digest, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            // A signature from an unrelated key is refused with "wrap error: 3", a different code
            // from the customer wrap's 2.
            Assert.Equal("wrap error: 3", Assert.Throws<Exception>(() => gen.WrapCustomerPublishSign(withCus, other, ks.SerialCert)).Message);
        }

        [Fact]
        public void TimeStampFromTheTsaCoversTheSignatureValue()
        {
            var com = Setup.CreateCompany();
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(InvoiceXml(com, Setup.XadesPattern, "invoice1.xml", 1));
            // XadesSigned is reached by reflection through static members: GenSignature fills the
            // static field xadesSignedXml and addTimeStamp works on it, so this order is needed
            // before the field is read.
            var xades = typeof(XMLGenerator).Assembly.GetType("EInvoice.Core.Launching.XadesSigned", true);
            const BindingFlags any = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            xades.GetMethod("GenSignature", any).Invoke(null, new object[] { doc, OpenKeyStore(com), "SigningData", false });
            xades.GetMethod("addTimeStamp", any).Invoke(null, null);
            var signature = ((XadesSignedXml)xades.GetField("xadesSignedXml", any).GetValue(null)).GetXml();

            var ts = (XmlElement)signature.GetElementsByTagName("SignatureTimeStamp", "http://uri.etsi.org/01903/v1.2.2#")[0];
            // The time stamp's HashDataInfo must point at the signature value by the reference
            // "#serSigVal".
            Assert.Equal("#serSigVal", ((XmlElement)ts.GetElementsByTagName("HashDataInfo", "http://uri.etsi.org/01903/v1.2.2#")[0]).GetAttribute("uri"));
            // The Base64 EncapsulatedTimeStamp is parsed with BouncyCastle as CMS signed data
            // holding a TimeStampToken.
            var token = new TimeStampToken(new CmsSignedData(Convert.FromBase64String(ts.GetElementsByTagName("EncapsulatedTimeStamp", "http://uri.etsi.org/01903/v1.2.2#")[0].InnerText)));
            var ids = new ArrayList();
            // The hash of the ds:SignatureValue element, recomputed by the TSA client, must equal
            // the digest the authority stamped; ids is passed only because the method takes it by
            // reference.
            Assert.Equal(new HttpTsaClient().ComputeHashValueOfElementList(signature, new ArrayList { "ds:SignatureValue" }, ref ids), token.TimeStampInfo.GetMessageImprintDigest());
        }
    }
}
