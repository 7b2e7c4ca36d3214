/*
 * Builds and checks XAdES enveloped XML signatures over invoice XML. A caller first reshapes the
 * input with AddCustomerData or AddCustomerDataForRemote, then calls GenSignature or
 * GenSignatureForRemote. Those run addReference, addCertificateInfo, addXadesInfo and sign in that
 * order, and all four share thread-static state: the certificate, a reparsed working copy of the
 * document and one XadesSignedXml instance. getSignedData and getSignInfo read that state
 * afterwards, so they reflect the last signing call made on the same thread. verify accepts one or
 * two ds:Signature elements and reduces the outcome to a status code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Xml;
using System.Security.Cryptography.Xml;
using System.Security;
using System.Collections;
using Microsoft.Xades;
using Microsoft.SqlServer.Server;
using EInvoice.Core.IService;
using EInvoice.Core.tsa;
using System.Xml.Serialization;
using EInvoice.Core.Domain;

namespace EInvoice.Core.Launching
{
    class XadesSigned
    {
        /// <summary>
        /// Each thread gets its own copy of these fields, so concurrent signings do not mix state.
        /// None has an initializer, so on a new thread they start null or zero, and every signing
        /// call overwrites them.
        /// </summary>
        [ThreadStatic] private static X509Certificate2 Certificate;
        [ThreadStatic] private static X509Chain Chain;
        [ThreadStatic] private static XmlDocument envelopedSignatureXmlDocument;
        [ThreadStatic] private static XadesSignedXml xadesSignedXml;
        [ThreadStatic] private static int documentDataObjectCounter;

        /// <summary>
        /// Read from the ambient context on each access rather than cached. Only the server key
        /// lookup in addCertificateInfo uses it.
        /// </summary>
        private static Company _currentCompany => ((EInvoiceContext)FX.Core.FXContext.Current).CurrentCompany;

        private static readonly IRegisterTempService _irtSer;
        private static readonly ICertificateService _icertSer;
        private static readonly IKeyStoresService _ikeySer;
        

        /// <summary>
        /// Runs once, before the class is first used. If any service fails to resolve, the type
        /// initializer throws and the class cannot be used afterwards in that application domain.
        /// </summary>
        static XadesSigned()
        {
            _irtSer = FX.Core.IoC.Resolve<IRegisterTempService>();
            _icertSer = FX.Core.IoC.Resolve<ICertificateService>();
            _ikeySer = FX.Core.IoC.Resolve<IKeyStoresService>();
        }


        /// <summary>
        /// Rebuilds the document for a client signature. It captures the first ds:Signature and
        /// first Content elements, empties the root, then rebuilds it as a ClientData element
        /// holding the Content and a Date, followed by a copy of the original signature. The Id
        /// "ClientSigningData" lets a reference "#ClientSigningData" point at the new block.
        /// GetElementsByTagName matches the qualified name, so the signature must use the exact
        /// prefix "ds".
        /// </summary>
        public static XmlDocument AddCustomerData(byte[] invdata)
        {
            string xml = Encoding.UTF8.GetString(invdata);
            XmlDocument xdoc = new XmlDocument();

            xdoc.PreserveWhitespace = true;
            xdoc.LoadXml(xml);



            XmlElement signatureTage = (XmlElement)xdoc.GetElementsByTagName("ds:Signature")[0];
            XmlElement contentTage = (XmlElement)xdoc.GetElementsByTagName("Content")[0];

            // RemoveAll drops the root's children and attributes. The captured elements still
            // belong to xdoc, which is why contentTage can be appended without importing.
            xdoc.DocumentElement.RemoveAll();

            XmlNode invoiceNode = xdoc.DocumentElement.AppendChild(xdoc.CreateElement("ClientData"));
            XmlAttribute idAttr = xdoc.CreateAttribute("Id");
            idAttr.Value = "ClientSigningData";
            invoiceNode.Attributes.Append(idAttr);

            // invoiceNode is already the root's last child, so appending it again only reinserts
            // it at the end.
            xdoc.DocumentElement.AppendChild(invoiceNode);
            xdoc.GetElementsByTagName("ClientData")[0].AppendChild(contentTage);

            XmlElement dateAttrT = (XmlElement)(xdoc.GetElementsByTagName("ClientData")[0].AppendChild(xdoc.CreateElement("Date")));
            // Uses local time with two-digit day, two-digit month, four-digit year and 24-hour
            // time.
            dateAttrT.InnerText = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");

            XmlNode invoiceSig = xdoc.ImportNode(signatureTage, true);       
            xdoc.DocumentElement.AppendChild(invoiceSig);

            return xdoc;
        }

        /// <summary>
        /// Serializes the working copy left by the last GenSignature or GenSignatureForRemote call
        /// on this thread as UTF-8 bytes. A signing call must have run on this thread first.
        /// </summary>
        public static byte[] getSignedData()
        {
            string xml = envelopedSignatureXmlDocument.OuterXml;
            UTF8Encoding encoding = new UTF8Encoding();
            return encoding.GetBytes(xml);
        }
        /// <summary>
        /// Delegates to the XadesSignedXml instance from the most recent signing or verify call on
        /// this thread.
        /// </summary>
        public static Stream getSignInfo()
        {
            return xadesSignedXml.getSignInfoStream();
        }

        /// <summary>
        /// The server path opens the certificate's private key and uses ids prefixed "ser". The
        /// client path puts only the certificate in KeyInfo and uses ids prefixed "clt". The
        /// caller's xdoc is not modified because addReference signs a reparsed copy.
        /// </summary>
        public static string GenSignature(XmlDocument xdoc, X509Certificate2 cert, string dataRefId,
            bool isClient)
        {
            Certificate = cert;

            //Reference
            addReference(xdoc, dataRefId);

            if (!isClient)
            {
                //Cert Info
                addCertificateInfo(false);

                //Xades Info
                addXadesInfo("serSig","serXadesObj", "serSigProperties");
                //Sigining
                sign(isClient, "serSigVal");
            }
            else
            {
                addCertificateInfo(true);
                addXadesInfo("cltSig","cltXadesObj", "cltSigProperties");
                // Inside this branch isClient is true, so the conditional always yields
                // "cltSigVal".
                sign(isClient, isClient ? "cltSigVal" : "serSigVal");
            }

            // Appending the signature under the root makes it enveloped. The enveloped-signature
            // transform on the reference excludes it from the digest.
            envelopedSignatureXmlDocument.DocumentElement.AppendChild(
            envelopedSignatureXmlDocument.ImportNode(xadesSignedXml.GetXml(),
                true));
            return envelopedSignatureXmlDocument.OuterXml;

        }

        /// <summary>
        /// Builds KeyInfo and signs the same way as the client branch of GenSignature, without
        /// opening the certificate's private key, but uses the server ids "serSig", "serXadesObj",
        /// "serSigProperties" and "serSigVal".
        /// </summary>
        public static string GenSignatureForRemote(XmlDocument xdoc, X509Certificate2 cert, string dataRefId,
            bool isClient)
        {
            Certificate = cert;

            //Reference
            addReference(xdoc, dataRefId);

            //Cert Info
            addCertificateInfo(true);

            //Xades Info
            addXadesInfo("serSig", "serXadesObj", "serSigProperties");
            //Sigining
            sign(true, "serSigVal");

            envelopedSignatureXmlDocument.DocumentElement.AppendChild(
            envelopedSignatureXmlDocument.ImportNode(xadesSignedXml.GetXml(),
                true));
            return envelopedSignatureXmlDocument.OuterXml;

        }
        /// <summary>
        /// For a client signature, SigningKey is set to a newly created RSA key before
        /// ComputeSignatureXades receives the flag. Any failure is replaced by one generic
        /// exception that does not carry the original one. SignatureValueId is assigned only after
        /// the computation succeeds.
        /// </summary>
        public static void sign(bool isClient, string signatureValueId)
        {
            if (isClient)
                xadesSignedXml.SigningKey = System.Security.Cryptography.RSA.Create();
            try
            {
                xadesSignedXml.ComputeSignatureXades(isClient);
                xadesSignedXml.SignatureValueId = signatureValueId;
            }
            catch
            {
                throw new Exception("Lỗi trong quá trình kí (Kiểm tra chứng thư kí!)");
            }
            
        }
        /// <summary>
        /// Returns 1 when there is a single valid signature, 0 when both signatures are valid, and
        /// 2 when the first signature is valid but the second is not. Every other outcome returns
        /// 3. Zero signatures or more than two throw. The check runs on a reparsed copy, so the
        /// caller's document is untouched.
        /// </summary>
        public static int verify(XmlDocument xdoc)
        {
            try
            {
                XmlDocument xdoc2 = new XmlDocument();
                xdoc2.PreserveWhitespace = true;
                xdoc2.LoadXml(xdoc.OuterXml);

                xadesSignedXml = new XadesSignedXml(xdoc2.DocumentElement);
                XmlNodeList signs = xdoc2.GetElementsByTagName("ds:Signature");
                if (signs.Count == 0)
                {
                    throw new CryptographicException("Xác thực lỗi: Không có chữ kí số trong dữ liệu.");
                }
                if (signs.Count > 2)
                {
                    throw new CryptographicException("Xác thực lỗi: Có nhiều hơn 2 chữ kí số trong dữ liệu.");
                }

                //Verify

                XadesCheckSignatureMasks masks;
                bool isValid;
                if (signs.Count == 1)
                {
                    // With one signature, the check runs against the whole copied document.
                    xadesSignedXml.LoadXml((XmlElement)signs[0]);
                    masks = ComposeMask();
                    isValid = xadesSignedXml.XadesCheckSignature(masks);
                    if (isValid) return 1;
                    else return 3;
                }

                masks = ComposeMask();
                // Signatures come back in document order. After AddCustomerData and a client
                // GenSignature, signs[0] is the copied original signature and signs[1] is the
                // appended client signature. The client signature is checked against the full
                // document.
                xadesSignedXml.LoadXml((XmlElement)signs[1]);
                bool isValidCltSig = xadesSignedXml.XadesCheckSignature(masks);
                string content = "";
                content += xdoc.GetElementsByTagName("Content")[0].OuterXml;
                XmlDocument invDoc = new XmlDocument();
                invDoc.PreserveWhitespace = true;
                // Recreates an Invoice root holding only the Content and the first signature, so
                // the first signature is checked against that rebuilt shape rather than the
                // ClientData layout.
                invDoc.LoadXml("<Invoice>"+ content +"</Invoice>");
                XmlNode invSignNode = invDoc.ImportNode(xdoc.GetElementsByTagName("ds:Signature")[0], true);
                invDoc.DocumentElement.AppendChild(invSignNode);

                xadesSignedXml = new XadesSignedXml(invDoc);
                xadesSignedXml.LoadXml((XmlElement)signs[0]);
                bool isValidSerSig = xadesSignedXml.XadesCheckSignature(masks);
                if(isValidCltSig && isValidSerSig) return 0;
                else if( !isValidCltSig && isValidSerSig) return 2;
                else return 3;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Only acts when the signature standard is XAdES. It hashes the ds:SignatureValue element,
        /// posts the hash to the URL in the TSA_URL app setting and parses the reply. Each stage
        /// throws its own message, so the failing stage can be identified. A status other than
        /// Granted adds nothing and raises no error.
        /// </summary>
        private static void addTimeStamp()
        {
            if (xadesSignedXml.SignatureStandard == 
                KnownSignatureStandard.Xades)
            {
                TimeStamp sigTSh;
                try
                {
                    HttpTsaClient tsaHttpClient = new HttpTsaClient();
                    tsaHttpClient.RequestTsaCertificate = true;
                    ArrayList TagList = new ArrayList();
                    TagList.Add("ds:SignatureValue");

                    ArrayList hashUriValueList = new ArrayList();
                    byte[] hashValue;
                    try
                    {
                        hashValue = tsaHttpClient.ComputeHashValueOfElementList(
                            xadesSignedXml.GetXml(), TagList, ref hashUriValueList);
                    }
                    catch
                    {                       
                        throw new Exception("Dữ liệu chữ kí lỗi!");
                    }
                    try
                    {
                        tsaHttpClient.SendTsaWebRequest(System.Configuration.ConfigurationManager.AppSettings["TSA_URL"], hashValue);
                    }
                    catch
                    {
                        throw new Exception("Lỗi kết nối tới TimeStamp Server!");
                    }
                    KnownTsaResponsePkiStatus pkiStatus;

                    try
                    {
                        pkiStatus = tsaHttpClient.ParseTsaResponse();
                    }
                    catch(Exception ex)
                    {
                        throw new Exception("Lỗi Parse dữ liệu TimeStamp!Err:" + ex.Message);
                    }
                    if (pkiStatus == KnownTsaResponsePkiStatus.Granted)
                    {
                        sigTSh = new TimeStamp("SignatureTimeStamp");
                        sigTSh.EncapsulatedTimeStamp.Id = "#serTimeStamp";
                        sigTSh.EncapsulatedTimeStamp.PkiData = tsaHttpClient.TsaTimeStamp;

                        HashDataInfo hashDataInfo = new HashDataInfo();
                        // Points the timestamp at the first hashed element's URI, prefixed with
                        // "#" as a same-document reference.
                        hashDataInfo.UriAttribute = "#" + hashUriValueList[0];
                        sigTSh.HashDataInfoCollection.Add(hashDataInfo);

                        UnsignedProperties unsignedProperties = xadesSignedXml.UnsignedProperties;
                        unsignedProperties.UnsignedSignatureProperties.SignatureTimeStampCollection.Add(sigTSh);
                        // Assigned back so the updated unsigned properties are written into the
                        // signed XML object.
                        xadesSignedXml.UnsignedProperties = unsignedProperties;
                    }
                }
                catch (Exception ex)
                {                    
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Resets all per-signing state: it reparses the input into a fresh working document,
        /// creates a new XadesSignedXml over it and adds one reference. For example, uriID
        /// "ClientSigningData" gives the URI "#ClientSigningData". Transforms apply in the order
        /// added: canonicalization first, then enveloped-signature removal. This must run before
        /// the other signing steps because it creates the object they configure.
        /// </summary>
        private static void addReference(XmlDocument xdoc, string uriID)
        {
            System.Security.Cryptography.Xml.Reference reference = new System.Security.Cryptography.Xml.Reference();

            envelopedSignatureXmlDocument = new XmlDocument();
            documentDataObjectCounter = 1;

            //Preserve white-spaces is required.
            envelopedSignatureXmlDocument.PreserveWhitespace = true;
            envelopedSignatureXmlDocument.LoadXml(xdoc.OuterXml);

            // Initialize signedXml.
            xadesSignedXml = new XadesSignedXml(envelopedSignatureXmlDocument);

            reference.Uri = "#" + uriID;
            reference.AddTransform(new XmlDsigC14NTransform());

            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());

            xadesSignedXml.AddReference(reference);

            documentDataObjectCounter++;
        }

        

        /// <summary>
        /// KeyInfo always carries the X509 certificate. On the server path, CSP parameters are
        /// rebuilt from the certificate's key container with UseExistingKey and NoPrompt, so the
        /// existing key opens without any prompt. If the company's first key store has type 4, its
        /// stored password becomes the key password. Any exception in that block, such as an empty
        /// key-store list, falls through to the catch. The client path sets KeyInfo only and leaves
        /// the signing key to sign.
        /// </summary>
        private static void addCertificateInfo(bool isClient)
        {
            RSACryptoServiceProvider rsaKey = new RSACryptoServiceProvider();
            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(Certificate));    //Certificate

            if (!isClient)
            {
                try
                {

                    System.Security.Cryptography.CspKeyContainerInfo containerInfo =
                        ((System.Security.Cryptography.RSACryptoServiceProvider)Certificate.PrivateKey).
                        CspKeyContainerInfo;

                    System.Security.Cryptography.CspParameters cspParameters =
                        new System.Security.Cryptography.CspParameters();

                    cspParameters.ProviderName = containerInfo.ProviderName;
                    cspParameters.ProviderType = containerInfo.ProviderType;
                    cspParameters.KeyContainerName = containerInfo.KeyContainerName;
                    cspParameters.KeyNumber = (int)containerInfo.KeyNumber;
                    cspParameters.Flags = System.Security.Cryptography.CspProviderFlags.UseExistingKey |
                     System.Security.Cryptography.CspProviderFlags.NoPrompt;

                    IList<KeyStores> lstKS = _ikeySer.GetKeyStoreByComID(_currentCompany.id);
                    if (lstKS[0].Type == 4)
                    {
                        cspParameters.KeyPassword = new System.Security.SecureString();
                        char ch;
                        char[] keyChars = lstKS[0].Password.ToCharArray();

                        // The loop body is empty, and the iterator clause does the work: it reads
                        // keyChars[i], appends it, then increments i. For "ab" it appends 'a' and
                        // then 'b'. An empty password leaves an empty SecureString.
                        for (int i = 0; i < keyChars.Length; ch = keyChars[i], cspParameters.KeyPassword.AppendChar(ch), i++) ;
                    }

                    rsaKey = new RSACryptoServiceProvider(cspParameters);
                }
                catch
                {
                    // no key container for the key (a PFX opened under Mono): sign with the certificate's own key
                    rsaKey = Certificate.PrivateKey as RSACryptoServiceProvider ?? throw new Exception("Lỗi lấy private key!");
                }
                // RSAKeyValue then puts the public half of the same key into KeyInfo, next to the
                // certificate.
                xadesSignedXml.SigningKey = rsaKey;     //Signing key 
                // Add key info
                keyInfo.AddClause(new RSAKeyValue(rsaKey));
            }

            xadesSignedXml.KeyInfo = keyInfo;

        }

        /// <summary>
        /// Links the XAdES object to the signature: the target "#" + signatureId, for example
        /// "#serSig", names the Signature element by the Id set here. Any failure is replaced by
        /// one generic exception.
        /// </summary>
        private static void addXadesInfo(string signatureId,
            string xadesObjectId, string signedProperties)
        {
            try
            {
                xadesSignedXml.Signature.Id = signatureId;
                XadesObject xadesObject = new XadesObject();
                xadesObject.Id = xadesObjectId;
                xadesObject.QualifyingProperties.Target = "#"+ signatureId;

                addSignedSignatureProperties(xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties,
                    xadesObject.QualifyingProperties.SignedProperties.SignedDataObjectProperties,
                    xadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties);
                xadesObject.QualifyingProperties.SignedProperties.Id = signedProperties;
                xadesSignedXml.AddXadesObject(xadesObject);
            }
            catch
            {
                throw new Exception("Lỗi thông tin xades!");
            }

        }

        /// <summary>
        /// Describes the signing certificate by issuer and serial number. GetCertHash returns the
        /// certificate's SHA-1 hash, which matches the SHA-1 digest method declared with it.
        /// DateTime.UtcNow already has UTC kind, so the conversion returns it unchanged. The policy
        /// is marked implied, so no explicit policy identifier is written.
        /// </summary>
        private static void addSignedSignatureProperties(SignedSignatureProperties signedSignatureProperties,
            SignedDataObjectProperties signedDataObjectProperties,
            UnsignedSignatureProperties unsignedSignatureProperties)
        {
            XmlDocument docTest = new XmlDocument();

            //Signing Certificate
            Cert cert = new Cert();
            cert.IssuerSerial.X509IssuerName = Certificate.IssuerName.Name;
            cert.IssuerSerial.X509SerialNumber = Certificate.SerialNumber;
            cert.CertDigest.DigestMethod.Algorithm = SignedXml.XmlDsigSHA1Url;
            cert.CertDigest.DigestValue = Certificate.GetCertHash();

            signedSignatureProperties.SigningCertificate.CertCollection.Add(cert);

            signedSignatureProperties.SigningTime =
                TimeZoneInfo.ConvertTimeToUtc(DateTime.UtcNow);

                signedSignatureProperties.SignaturePolicyIdentifier.
                SignaturePolicyImplied = true;
        }

        /// <summary>
        /// Requests only the core XML-DSig signature check, so verify's results do not include the
        /// other XAdES property checks.
        /// </summary>
        private static XadesCheckSignatureMasks ComposeMask()
        {
            XadesCheckSignatureMasks masks = 0;
                masks |= XadesCheckSignatureMasks.CheckXmldsigSignature;

            return masks;
        }

        public static byte[] Hash(XmlDocument xdoc)
        {

            return null; 
        }

        /// <summary>
        /// Unlike AddCustomerData, leaves the document structure as it is. It only appends a
        /// SignDate element, in local day/month/year form without time, to the first Content
        /// element.
        /// </summary>
        public static XmlDocument AddCustomerDataForRemote(byte[] invdata)
        {
            string xml = Encoding.UTF8.GetString(invdata);
            XmlDocument xdoc = new XmlDocument();

            xdoc.PreserveWhitespace = true;
            xdoc.LoadXml(xml);

            XmlElement dateAttrT = (XmlElement)(xdoc.GetElementsByTagName("Content")[0].
                AppendChild(xdoc.CreateElement("SignDate")));
            dateAttrT.InnerText = DateTime.Now.ToString("dd/MM/yyyy");

            return xdoc;
        }
    }
}
