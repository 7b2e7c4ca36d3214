/*
 * RFC 3161 timestamp client used by XadesSigned: hashes (SHA-256) the canonicalized elements of a signature, sends a
 * TimeStampReq to a TSA over HTTP (application/timestamp-query) and reads the TimeStampResp with a small DER reader
 * that fills Asn1ItemData. TsaTimeStamp holds the DER TimeStampToken (CMS ContentInfo) once granted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace EInvoice.Core.tsa
{
    /// <summary>
    /// Builds an RFC 3161 TimeStampReq for a given digest, posts it to a TSA and checks the reply.
    /// Callers must call SendTsaWebRequest before ParseTsaResponse, because the parse reads the raw
    /// reply and the digest that the send left in the private fields.
    /// </summary>
    public class HttpTsaClient
    {
        /// <summary>
        /// The digest from the last SendTsaWebRequest, kept so ParseTsaResponse can check that the
        /// token's messageImprint covers this same value.
        /// </summary>
        private byte[] sentHash;
        /// <summary>
        /// The DER OID chosen for sentHash by its length, compared byte for byte with the OID that
        /// the token reports.
        /// </summary>
        private byte[] sentHashOid;
        /// <summary>
        /// The raw TimeStampResp body. It is null until a send completes, and it is cleared at the
        /// start of each send.
        /// </summary>
        private byte[] tsaResponse;

        /// <summary>
        /// When true, the request carries certReq TRUE, so the TSA is asked to include its signing
        /// certificate in the token.
        /// </summary>
        public bool RequestTsaCertificate { get; set; }

        /// <summary>
        /// Set only by ParseTsaResponse, and only when the status is granted and the imprint
        /// matches. Otherwise it stays null.
        /// </summary>
        public byte[] TsaTimeStamp { get; private set; }

        /// <summary>
        /// Tags are handled in list order, and every match of a tag is used in document order.
        /// Their canonical forms are joined and hashed as one SHA-256 digest. Each matched
        /// element's Id is appended to elementIdValues, which must be non-null. A tag with no match
        /// throws.
        /// </summary>
        public byte[] ComputeHashValueOfElementList(XmlElement signatureXmlElement, ArrayList elementXpaths, ref ArrayList elementIdValues)
        {
            MemoryStream toHash = new MemoryStream();
            foreach (string tag in elementXpaths)
            {
                XmlNodeList nodes = signatureXmlElement.GetElementsByTagName(tag);
                // This is a fallback to the local name in the XML-DSig namespace. For a tag with
                // no colon, IndexOf gives -1, so Substring(0) keeps the whole tag.
                if (nodes.Count == 0)
                    nodes = signatureXmlElement.GetElementsByTagName(tag.Substring(tag.IndexOf(':') + 1), SignedXml.XmlDsigNamespaceUrl);
                if (nodes.Count == 0)
                    throw new CryptographicException("Element " + tag + " not found");
                foreach (XmlElement element in nodes)
                {
                    if (element.HasAttribute("Id"))
                        elementIdValues.Add(element.GetAttribute("Id"));
                    byte[] c14n = Canonicalize(element);
                    toHash.Write(c14n, 0, c14n.Length);
                }
            }
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(toHash.ToArray());
        }

        public void SendTsaWebRequest(string tsaUri, byte[] hashValue)
        {
            sentHash = hashValue;
            sentHashOid = HashOid(hashValue.Length);
            // The token and response from an earlier call are dropped first, so a failed send
            // cannot leave a stale token behind.
            TsaTimeStamp = null;
            tsaResponse = null;
            // The AlgorithmIdentifier is the hash OID followed by DER NULL parameters.
            byte[] algorithm = Tlv(0x30, sentHashOid, new byte[] { 0x05, 0x00 });
            byte[] messageImprint = Tlv(0x30, algorithm, Tlv(0x04, hashValue));
            byte[] certReq = RequestTsaCertificate ? new byte[] { 0x01, 0x01, 0xFF } : new byte[0];
            // This is the TimeStampReq SEQUENCE: version INTEGER 1, then messageImprint, then the
            // optional certReq. An empty certReq array adds no bytes.
            byte[] request = Tlv(0x30, new byte[] { 0x02, 0x01, 0x01 }, messageImprint, certReq);

            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(tsaUri);
            webRequest.Method = "POST";
            webRequest.ContentType = "application/timestamp-query";
            webRequest.ContentLength = request.Length;
            using (Stream body = webRequest.GetRequestStream())
                body.Write(request, 0, request.Length);
            // GetResponse throws WebException on transport errors and non-success HTTP codes. In
            // that case tsaResponse stays null.
            using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
            using (Stream responseStream = webResponse.GetResponseStream())
            using (MemoryStream buffer = new MemoryStream())
            {
                responseStream.CopyTo(buffer);
                tsaResponse = buffer.ToArray();
            }
        }

        /// <summary>
        /// Returns the PKIStatus. The token is extracted and checked only for the two granted
        /// statuses. Any other status comes back with TsaTimeStamp left null.
        /// </summary>
        public KnownTsaResponsePkiStatus ParseTsaResponse()
        {
            if (tsaResponse == null)
                throw new InvalidOperationException("No TSA response to parse");
            Asn1ItemData response;
            ReadItem(tsaResponse, 0, out response);
            Expect(response, UniversalTags.Sequence);
            // These are offsets within response.BytesToParse. Index 0 is the PKIStatusInfo and
            // index 1, if present, is the TimeStampToken.
            List<int> parts = Children(response);
            Asn1ItemData statusInfo = Child(response, 0);
            Asn1ItemData status = Child(statusInfo, 0);
            Expect(statusInfo, UniversalTags.Sequence);
            Expect(status, UniversalTags.Integer);
            KnownTsaResponsePkiStatus pkiStatus = (KnownTsaResponsePkiStatus)(int)ToLong(status.BytesToParse);
            if (pkiStatus != KnownTsaResponsePkiStatus.Granted && pkiStatus != KnownTsaResponsePkiStatus.GrantedWithMods)
                return pkiStatus;
            if (parts.Count < 2)
                throw new CryptographicException("TSA response has no TimeStampToken");

            // TimeStampToken: ContentInfo { OID signedData, [0] SignedData { version, digestAlgorithms, encapContentInfo { OID, [0] OCTET STRING TSTInfo } ... } }
            byte[] body = response.BytesToParse;
            Asn1ItemData token, content, signedData, encap, eContent, tstInfo;
            int tokenEnd = ReadItem(body, parts[1], out token);
            // Child 1 of the ContentInfo is the explicit [0] wrapper. Its child 0 is the
            // SignedData, whose child 2 is encapContentInfo.
            content = Child(token, 1);
            signedData = Child(content, 0);
            encap = Child(signedData, 2);
            eContent = Child(Child(encap, 1), 0);
            // The TSTInfo is DER inside the OCTET STRING. Its child 2, after version and policy,
            // is the messageImprint.
            ReadItem(OctetStringValue(eContent), 0, out tstInfo);
            Asn1ItemData imprint = Child(tstInfo, 2);
            // Whole re-encodes the OID with its tag and length, so it can be compared with
            // sentHashOid, which includes that header.
            byte[] imprintOid = Whole(Child(Child(imprint, 0), 0));
            byte[] imprintHash = Child(imprint, 1).BytesToParse;
            if (!SameBytes(imprintOid, sentHashOid) || !SameBytes(imprintHash, sentHash))
                throw new CryptographicException("TimeStampToken does not match the hash sent");

            // The copy spans from the token's start offset to the end offset ReadItem returned, so
            // the stored token keeps its own DER header.
            TsaTimeStamp = new byte[tokenEnd - parts[1]];
            Array.Copy(body, parts[1], TsaTimeStamp, 0, TsaTimeStamp.Length);
            return pkiStatus;
        }

        /// <summary>
        /// Imports a deep copy of the element as the root of a new document. The inclusive C14N
        /// transform then reads that document's serialized UTF-8 text.
        /// </summary>
        private static byte[] Canonicalize(XmlElement element)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            XmlElement copy = (XmlElement)doc.ImportNode(element, true);
            doc.AppendChild(copy);
            // inclusive C14N of a subtree keeps the namespaces (and xml: attributes) in scope from its ancestors
            for (XmlNode node = element.ParentNode; node is XmlElement; node = node.ParentNode)
                foreach (XmlAttribute attr in node.Attributes)
                    if ((attr.Name == "xmlns" || attr.Prefix == "xmlns" || attr.Prefix == "xml") && copy.GetAttributeNode(attr.Name) == null)
                        copy.Attributes.Append((XmlAttribute)doc.ImportNode(attr, false));
            XmlDsigC14NTransform transform = new XmlDsigC14NTransform();
            using (MemoryStream input = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(doc.OuterXml)))
            {
                transform.LoadInput(input);
                using (MemoryStream output = (MemoryStream)transform.GetOutput(typeof(Stream)))
                    return output.ToArray();
            }
        }

        /// <summary>
        /// Returns the full DER OID item, tag and length included, for the digest length given. Any
        /// other length throws ArgumentException.
        /// </summary>
        private static byte[] HashOid(int hashLength)
        {
            switch (hashLength)
            {
                case 20: return new byte[] { 0x06, 0x05, 0x2B, 0x0E, 0x03, 0x02, 0x1A };
                case 32: return new byte[] { 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01 };
                case 48: return new byte[] { 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02 };
                case 64: return new byte[] { 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03 };
                default: throw new ArgumentException("Unknown hash length " + hashLength);
            }
        }

        /// <summary>
        /// DER-encodes the concatenated parts under one tag. A length below 128 takes one byte. A
        /// longer one uses the long form, so 300 becomes 0x82 0x01 0x2C.
        /// </summary>
        private static byte[] Tlv(byte tag, params byte[][] parts)
        {
            MemoryStream content = new MemoryStream();
            foreach (byte[] part in parts)
                content.Write(part, 0, part.Length);
            MemoryStream result = new MemoryStream();
            result.WriteByte(tag);
            long length = content.Length;
            if (length < 0x80)
                result.WriteByte((byte)length);
            else
            {
                // This is the smallest number of bytes that holds the length: one up to 0xFF, two
                // up to 0xFFFF, and so on.
                int count = length > 0xFFFFFF ? 4 : length > 0xFFFF ? 3 : length > 0xFF ? 2 : 1;
                result.WriteByte((byte)(0x80 | count));
                for (int i = count - 1; i >= 0; i--)
                    result.WriteByte((byte)(length >> (8 * i)));
            }
            content.WriteTo(result);
            return result.ToArray();
        }

        // Reads the item at offset (definite or indefinite length); returns the offset just past it.
        private static int ReadItem(byte[] data, int offset, out Asn1ItemData item)
        {
            int pos = offset;
            byte first = data[pos++];
            item = new Asn1ItemData();
            // The first byte packs the class in bits 7–6, the constructed flag in bit 5 and a tag
            // number in bits 4–0. A value of 0x1F means the number follows in base-128 bytes, each
            // with its high bit set except the last.
            item.TagClass = (TagClasses)(first >> 6);
            item.TagConstructedFlag = (TagConstructed)((first >> 5) & 1);
            long number = first & 0x1F;
            if (number == 0x1F)
            {
                number = 0;
                do { number = (number << 7) | (data[pos] & 0x7FL); } while ((data[pos++] & 0x80) != 0);
            }
            item.TagNumber = (UniversalTags)number;
            item.TagName = item.TagClass == TagClasses.Universal ? item.TagNumber.ToString() : "[" + number + "]";
            // A length byte below 0x80 is the length itself. 0x80 marks an indefinite length.
            // Above 0x80, the low 7 bits count the big-endian length bytes that follow.
            long length = data[pos++];
            bool indefinite = length == 0x80;
            if (length > 0x80)
            {
                int count = (int)(length & 0x7F);
                length = 0;
                for (int i = 0; i < count; i++)
                    length = (length << 8) | data[pos++];
            }
            item.HeaderLength = pos - offset;
            if (indefinite)
            {
                // The code walks nested items until the two zero end-of-contents bytes. The
                // content length excludes them, and the return value adds them back.
                int end = pos;
                while (data[end] != 0 || data[end + 1] != 0)
                {
                    Asn1ItemData inner;
                    end = ReadItem(data, end, out inner);
                }
                length = end - pos;
            }
            if (pos + length > data.Length)
                throw new CryptographicException("ASN.1 item runs past the end of the data");
            item.BytesToParseLength = length;
            item.BytesToParse = new byte[length];
            Array.Copy(data, pos, item.BytesToParse, 0, length);
            // For 30 03 02 01 05 at offset 0, the header is 2 and the length is 3, so it returns
            // 5.
            return (int)(pos + length) + (indefinite ? 2 : 0);
        }

        /// <summary>
        /// Lists the start offset of each direct child within the item's content bytes. An empty
        /// content gives an empty list.
        /// </summary>
        private static List<int> Children(Asn1ItemData item)
        {
            List<int> offsets = new List<int>();
            for (int pos = 0; pos < item.BytesToParseLength; )
            {
                Asn1ItemData inner;
                offsets.Add(pos);
                pos = ReadItem(item.BytesToParse, pos, out inner);
            }
            return offsets;
        }

        /// <summary>
        /// Re-reads the children on each call and throws when the index is past the last child.
        /// </summary>
        private static Asn1ItemData Child(Asn1ItemData item, int index)
        {
            List<int> offsets = Children(item);
            if (index >= offsets.Count)
                throw new CryptographicException("ASN.1 " + item.TagName + " lacks item " + index);
            Asn1ItemData child;
            ReadItem(item.BytesToParse, offsets[index], out child);
            return child;
        }

        /// <summary>
        /// A constructed (BER) OCTET STRING is flattened by joining the values of its segments in
        /// order, recursing into nested segments.
        /// </summary>
        private static byte[] OctetStringValue(Asn1ItemData item)
        {
            Expect(item, UniversalTags.OctetString);
            if (item.TagConstructedFlag == TagConstructed.Primitive)
                return item.BytesToParse;
            MemoryStream joined = new MemoryStream();
            for (int i = 0; i < Children(item).Count; i++)
            {
                byte[] part = OctetStringValue(Child(item, i));
                joined.Write(part, 0, part.Length);
            }
            return joined.ToArray();
        }

        private static byte[] Whole(Asn1ItemData item)
        {
            // Rebuilds the single tag byte from the parsed fields. The content is wrapped again
            // with a DER length.
            return Tlv((byte)((int)item.TagClass << 6 | (int)item.TagConstructedFlag << 5 | (int)item.TagNumber), item.BytesToParse);
        }

        /// <summary>
        /// Throws unless the item is universal and carries the expected tag number.
        /// </summary>
        private static void Expect(Asn1ItemData item, UniversalTags tag)
        {
            if (item.TagClass != TagClasses.Universal || item.TagNumber != tag)
                throw new CryptographicException("ASN.1 " + tag + " expected, found " + item.TagName);
        }

        private static long ToLong(byte[] value)
        {
            // The value is read as big-endian two's complement with sign extension. {0xFF} gives
            // -1, {0x00, 0x80} gives 128 and {0x02} gives 2.
            long result = (value.Length > 0 && (value[0] & 0x80) != 0) ? -1 : 0;
            foreach (byte b in value)
                result = (result << 8) | b;
            return result;
        }

        private static bool SameBytes(byte[] a, byte[] b)
        {
            // A null on either side counts as a mismatch.
            if (a == null || b == null || a.Length != b.Length)
                return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i])
                    return false;
            return true;
        }
    }
}
