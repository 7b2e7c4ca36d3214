/*
 * Small helpers the invoices, delivers and reports share: link tokens (AES with the key in the
 * AppSettings entry "EncryptKey"; Decrypt reads them back for the web app), the download links
 * sent by mail, invoice type names, lists of numbers for the reports, and the XML clean-up done
 * before an invoice is signed.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using EInvoice.Core.Domain;

namespace EInvoice.Core
{
    public static class Utils
    {
        private static byte[] GetKey()
        {
            string key = ConfigurationManager.AppSettings["EncryptKey"];
            if (string.IsNullOrEmpty(key))
                throw new ConfigurationErrorsException("AppSettings EncryptKey is not set");
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(key));
        }

        /// <summary>
        /// AES-256-CBC with a random IV put in front of the cipher text, all in Base64.
        /// </summary>
        public static string Encrypt(string plainText)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = GetKey();
                aes.GenerateIV();
                using (ICryptoTransform enc = aes.CreateEncryptor())
                {
                    byte[] data = Encoding.UTF8.GetBytes(plainText);
                    byte[] cipher = enc.TransformFinalBlock(data, 0, data.Length);
                    return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
                }
            }
        }

        public static string Decrypt(string cipherText)
        {
            byte[] all = Convert.FromBase64String(cipherText);
            using (Aes aes = Aes.Create())
            {
                aes.Key = GetKey();
                aes.IV = all.Take(16).ToArray();
                using (ICryptoTransform dec = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(dec.TransformFinalBlock(all, 16, all.Length - 16));
            }
        }

        /// <summary>
        /// Link to download an invoice; the token is "invId;pattern;comId;username".
        /// </summary>
        public static string createInvoiceDownloadLink(string link, string invId, string pattern, string comId, string username)
        {
            string token = HttpUtility.UrlEncode(Encrypt(invId + ";" + pattern + ";" + comId + ";" + username));
            return (link ?? "").TrimEnd('/') + "/Email/InvoiceDownload?token=" + token;
        }

        /// <summary>
        /// Link to download the record of a replacement or adjustment; the token is
        /// "oldInvId;newInvId;pattern;comId;username".
        /// </summary>
        public static string recordsDownloadLink(string link, string oInvId, string newInvId, string pattern, string comId, string username)
        {
            string token = HttpUtility.UrlEncode(Encrypt(oInvId + ";" + newInvId + ";" + pattern + ";" + comId + ";" + username));
            return (link ?? "").TrimEnd('/') + "/Email/RecordsDownload?token=" + token;
        }

        public static string GetNameInvoiceType(InvoiceType type)
        {
            switch (type)
            {
                case InvoiceType.Nomal: return "Hóa đơn thông thường";
                case InvoiceType.ForReplace: return "Hóa đơn thay thế";
                case InvoiceType.ForAdjustAccrete: return "Hóa đơn điều chỉnh tăng";
                case InvoiceType.ForAdjustReduce: return "Hóa đơn điều chỉnh giảm";
                case InvoiceType.ForAdjustInfo: return "Hóa đơn điều chỉnh thông tin";
                default: return "";
            }
        }

        /// <summary>
        /// Invoice numbers as runs of consecutive numbers, e.g. {1,2,3,7} gives "0000001 - 0000003; 0000007".
        /// </summary>
        public static string getNoDescription(decimal[] nos)
        {
            List<decimal> sorted = nos.Distinct().OrderBy(n => n).ToList();
            List<string> parts = new List<string>();
            int i = 0;
            while (i < sorted.Count)
            {
                int j = i;
                while (j + 1 < sorted.Count && sorted[j + 1] == sorted[j] + 1) j++;
                parts.Add(j == i ? sorted[i].ToString("0000000")
                                 : sorted[i].ToString("0000000") + " - " + sorted[j].ToString("0000000"));
                i = j + 1;
            }
            return string.Join("; ", parts);
        }

        public static XDocument GetXDocument(XmlDocument xml)
        {
            using (XmlNodeReader reader = new XmlNodeReader(xml))
                return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        }

        public static XmlDocument GetXmlDocument(XDocument xDoc)
        {
            XmlDocument xml = new XmlDocument();
            xml.PreserveWhitespace = true;
            using (XmlReader reader = xDoc.CreateReader())
                xml.Load(reader);
            if (xDoc.Declaration != null && !(xml.FirstChild is XmlDeclaration))
                xml.InsertBefore(xml.CreateXmlDeclaration(xDoc.Declaration.Version ?? "1.0", xDoc.Declaration.Encoding, xDoc.Declaration.Standalone), xml.FirstChild);
            return xml;
        }

        /// <summary>
        /// Drops the namespace declarations and the namespaced attributes (i:nil, i:type, ...) that
        /// the serializer writes.
        /// </summary>
        public static void RemoveAttribte(XDocument xDoc)
        {
            foreach (XElement el in xDoc.Descendants())
                el.Attributes().Where(a => a.IsNamespaceDeclaration || a.Name.Namespace != XNamespace.None).Remove();
        }

        public static void RemoveNamespace(XDocument xDoc)
        {
            foreach (XElement el in xDoc.Descendants())
                el.Name = el.Name.LocalName;
        }
    }
}
