// Stands in for the tax authority's invoice certification server (AppSettings VAN_TAX_AUT_URL), which cannot be had.
// It answers TaxCertifyProvider: reads the posted inv:transaction, checks the authorization code, the tax office code,
// each invoice's series, number, tax codes, adjustment reference and XML signature, and answers an inv:transaction in
// which each invoice comes back with inv:error or with inv:controlData/inv:qrCodeData and inv:certifiedData.
// Usage: mono TaxServer.exe [port=8318] [authCode:taxOfficeCode ...]
//   With no authCode:taxOfficeCode pairs any non-empty authorization code is taken and tax office codes are checked
//   for form only; with pairs the code must be one of them and each invoice must carry that code's tax office.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace TaxServer
{
    class Program
    {
        const string Ns = "http://laphoadon.gdt.gov.vn/2014/09/invoicexml/v1";
        const string Prefix = "inv";
        const int MaxInvoices = 10;

        static readonly Regex SeriesForm = new Regex(@"^[A-Z]{2}/\d{2}[A-Z]$");
        static readonly Regex NumberForm = new Regex(@"^\d{7}$");
        static readonly Regex TaxOfficeForm = new Regex(@"^\d{3,5}$");
        static readonly Regex TaxCodeForm = new Regex(@"^\d{10}(-\d{3})?$");
        static readonly Regex CertifiedIdForm = new Regex(@"^\d{8}-[0-9A-F]{16}$");

        static readonly Dictionary<string, string> registered = new Dictionary<string, string>();
        static readonly RSA authorityKey = new RSACryptoServiceProvider(2048);
        static readonly string startStamp = DateTime.UtcNow.Ticks.ToString();
        static long counter;

        static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8318;
            foreach (var pair in args.Skip(1))
            {
                int colon = pair.IndexOf(':');
                if (colon <= 0)
                {
                    Console.Error.WriteLine("expected authCode:taxOfficeCode, got " + pair);
                    return 2;
                }
                registered[pair.Substring(0, colon)] = pair.Substring(colon + 1);
            }
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            Console.WriteLine("TaxServer listening on http://127.0.0.1:{0}/ ({1})", port,
                registered.Count == 0 ? "any authorization code" : registered.Count + " registered code(s)");
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        static void Serve(HttpListenerContext context)
        {
            try
            {
                var response = context.Response;
                if (context.Request.HttpMethod != "POST")
                {
                    response.StatusCode = 405;
                    response.Close();
                    return;
                }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, RequestEncoding(context.Request.ContentType)))
                    body = reader.ReadToEnd();
                string answer = Answer(context.Request.Headers["Authorization"], body);
                Console.WriteLine("{0:u} {1} {2} bytes -> {3} bytes", DateTime.Now, context.Request.Url.AbsolutePath, body.Length, answer.Length);
                byte[] bytes = new UTF8Encoding(false).GetBytes(answer);
                response.ContentType = "text/xml; charset=UTF-8";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                try { context.Response.StatusCode = 500; context.Response.Close(); } catch { }
            }
        }

        static Encoding RequestEncoding(string contentType)
        {
            var m = Regex.Match(contentType ?? "", @"charset=([\w-]+)", RegexOptions.IgnoreCase);
            try { return m.Success ? Encoding.GetEncoding(m.Groups[1].Value) : Encoding.UTF8; }
            catch (ArgumentException) { return Encoding.UTF8; }
        }

        // Builds the answer to one posted transaction.
        static string Answer(string authorization, string body)
        {
            if (authorization == null || !authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)
                || authorization.Substring(6).Trim().Length == 0)
                return TransactionError("ERR_AUTH", "Missing authorization code (Authorization: Basic <code>).");
            string authCode = authorization.Substring(6).Trim();
            string taxOffice = null;
            if (registered.Count > 0 && !registered.TryGetValue(authCode, out taxOffice))
                return TransactionError("ERR_AUTH", "Authorization code is not registered.");

            var request = new XmlDocument { PreserveWhitespace = true };
            try { request.LoadXml(body); }
            catch (XmlException e) { return TransactionError("ERR_XML", "Request is not well-formed XML: " + e.Message); }

            var root = request.DocumentElement;
            if (root.LocalName != "transaction" || root.NamespaceURI != Ns)
                return TransactionError("ERR_XML", "Root element must be inv:transaction.");
            var resend = Child(root, "resend");
            if (resend == null || (resend.InnerText != "0" && resend.InnerText != "1"))
                return TransactionError("ERR_XML", "inv:resend must be 0 or 1.");
            var invoices = Child(root, "invoices");
            if (invoices == null)
                return TransactionError("ERR_XML", "inv:invoices is missing.");
            var list = invoices.ChildNodes.OfType<XmlElement>().ToList();
            if (list.Any(e => e.LocalName != "invoice" || e.NamespaceURI != Ns))
                return TransactionError("ERR_XML", "inv:invoices may hold only inv:invoice elements.");
            if (list.Count == 0 || list.Count > MaxInvoices)
                return TransactionError("ERR_XML", string.Format("A transaction carries 1 to {0} invoices, not {1}.", MaxInvoices, list.Count));

            var answer = new XmlDocument { PreserveWhitespace = true };
            answer.AppendChild(answer.CreateXmlDeclaration("1.0", "UTF-8", null));
            var outRoot = answer.AppendChild(New(answer, "transaction"));
            outRoot.AppendChild(New(answer, "resend", resend.InnerText));
            var outInvoices = outRoot.AppendChild(New(answer, "invoices"));
            foreach (var invoice in list)
            {
                var copy = (XmlElement)answer.ImportNode(invoice, true);
                outInvoices.AppendChild(copy);
                foreach (var old in copy.ChildNodes.OfType<XmlElement>().Where(e => e.NamespaceURI == Ns && (e.LocalName == "error" || e.LocalName == "certifiedData")).ToList())
                    copy.RemoveChild(old);
                string code, description;
                if (Check(invoice, taxOffice, out code, out description))
                    Certify(copy);
                else
                {
                    var error = copy.AppendChild(New(answer, "error"));
                    error.AppendChild(New(answer, "code", code));
                    error.AppendChild(New(answer, "description", description));
                }
            }
            return answer.OuterXml;
        }

        // Checks one invoice as posted; on failure gives the error code and description.
        static bool Check(XmlElement invoice, string taxOffice, out string code, out string description)
        {
            code = description = null;
            var data = Child(invoice, "invoiceData");
            var control = Child(invoice, "controlData");
            string id = data == null ? null : data.GetAttribute("id");
            if (string.IsNullOrEmpty(id) || control == null)
                return Fail("ERR_DATA", "inv:invoiceData with an id and inv:controlData are required.", out code, out description);
            string series = Text(data, "invoiceSeries"), number = Text(data, "invoiceNumber");
            if (series == null || !SeriesForm.IsMatch(series))
                return Fail("ERR_SERIES", string.Format("Invoice series '{0}' is missing or not of the form AA/17E.", series), out code, out description);
            if (number == null || !NumberForm.IsMatch(number) || number == "0000000")
                return Fail("ERR_NUMBER", string.Format("Invoice number '{0}' is missing or not seven digits from 0000001.", number), out code, out description);
            string office = Text(control, "taxOfficeCode");
            if (office == null || !TaxOfficeForm.IsMatch(office))
                return Fail("ERR_TAX_OFFICE", string.Format("Tax office code '{0}' is missing or not 3 to 5 digits.", office), out code, out description);
            if (taxOffice != null && office != taxOffice)
                return Fail("ERR_TAX_OFFICE", string.Format("Tax office code '{0}' does not belong to this authorization code.", office), out code, out description);
            string seller = Text(data, "sellerTaxCode"), buyer = Text(data, "buyerTaxCode");
            if (seller == null || !TaxCodeForm.IsMatch(seller))
                return Fail("ERR_SELLER_TAX_CODE", string.Format("Seller tax code '{0}' is missing or not of the form 0123456789[-123].", seller), out code, out description);
            if (!string.IsNullOrEmpty(buyer) && !TaxCodeForm.IsMatch(buyer))
                return Fail("ERR_BUYER_TAX_CODE", string.Format("Buyer tax code '{0}' is not of the form 0123456789[-123].", buyer), out code, out description);
            string adjustment = Text(data, "adjustmentType") ?? "1";
            string original = Text(data, "originalInvoiceId");
            if (!new[] { "1", "3", "5", "7" }.Contains(adjustment))
                return Fail("ERR_ADJUSTMENT", string.Format("Adjustment type '{0}' is not 1, 3, 5 or 7.", adjustment), out code, out description);
            if (adjustment != "1" && (original == null || !CertifiedIdForm.IsMatch(original)))
                return Fail("ERR_ORIGINAL", string.Format("Adjustment type {0} needs the certified id of the original invoice, got '{1}'.", adjustment, original), out code, out description);
            string signatureError = CheckSignature(invoice, id);
            if (signatureError != null)
                return Fail("ERR_SIGNATURE", signatureError, out code, out description);
            return true;
        }

        // Verifies the seller's signature (a ds:Signature child of inv:invoice referencing #id of inv:invoiceData)
        // on the invoice taken out of the transaction as the document it was signed as.
        static string CheckSignature(XmlElement invoice, string id)
        {
            var single = new XmlDocument { PreserveWhitespace = true };
            single.LoadXml(invoice.OuterXml);
            var signatures = single.DocumentElement.ChildNodes.OfType<XmlElement>()
                .Where(e => e.LocalName == "Signature" && e.NamespaceURI == SignedXml.XmlDsigNamespaceUrl).ToList();
            if (signatures.Count != 1)
                return string.Format("The invoice must carry one seller signature, it carries {0}.", signatures.Count);
            try
            {
                var signed = new IdSignedXml(single);
                signed.LoadXml(signatures[0]);
                if (!signed.SignedInfo.References.OfType<Reference>().Any(r => r.Uri == "#" + id))
                    return "The signature does not cover inv:invoiceData (#" + id + ").";
                var certificate = signed.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates.OfType<X509Certificate2>()).FirstOrDefault();
                if (certificate == null)
                    return "The signature carries no X509 certificate.";
                if (!signed.CheckSignature(certificate, true))
                    return "The signature does not verify: the invoice was changed after signing or signed with another key.";
            }
            catch (CryptographicException e)
            {
                return "The signature cannot be read: " + e.Message;
            }
            return null;
        }

        // Adds the certification to an accepted invoice (already copied into the answer).
        static void Certify(XmlElement invoice)
        {
            var doc = invoice.OwnerDocument;
            var data = Child(invoice, "invoiceData");
            var control = Child(invoice, "controlData");
            var signatureValue = invoice.GetElementsByTagName("SignatureValue", SignedXml.XmlDsigNamespaceUrl).Cast<XmlNode>().First().InnerText.Trim();
            string seller = Text(data, "sellerTaxCode"), template = Text(data, "templateCode"), series = Text(data, "invoiceSeries"),
                number = Text(data, "invoiceNumber"), total = Text(data, "totalAmountWithVAT") ?? "0", issued = Text(data, "invoiceIssuedDate") ?? "";

            long n = Interlocked.Increment(ref counter);
            string facts = string.Join("|", startStamp, n, Text(control, "taxOfficeCode"), seller, template, series, number, Text(data, "adjustmentType"), signatureValue);
            byte[] hash;
            using (var sha = SHA256.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(facts));
            string certifiedId = string.Format("{0:D8}-{1}", n, BitConverter.ToString(hash, 0, 8).Replace("-", ""));
            string authoritySignature = Convert.ToBase64String(authorityKey.SignData(Encoding.UTF8.GetBytes(certifiedId + "|" + signatureValue),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

            foreach (var old in control.ChildNodes.OfType<XmlElement>().Where(e => e.NamespaceURI == Ns && e.LocalName == "qrCodeData").ToList())
                control.RemoveChild(old);
            control.AppendChild(New(doc, "qrCodeData", string.Join(";", seller, template, series, number,
                issued.Length >= 10 ? issued.Substring(0, 10) : issued, total, certifiedId)));
            var certified = invoice.AppendChild(New(doc, "certifiedData"));
            certified.AppendChild(New(doc, "certifiedId", certifiedId));
            certified.AppendChild(New(doc, "certifiedDate", DateTime.Now.ToString("o")));
            certified.AppendChild(New(doc, "signature", authoritySignature));
        }

        // SignedXml that finds the referenced element by its id/Id/ID attribute even when the value is not an
        // XML name (the invoices carry numeric ids, which the framework's lookup refuses); exactly one must match.
        class IdSignedXml : SignedXml
        {
            public IdSignedXml(XmlDocument document) : base(document) { }

            public override XmlElement GetIdElement(XmlDocument document, string idValue)
            {
                var found = document.GetElementsByTagName("*").OfType<XmlElement>()
                    .Where(e => e.GetAttribute("id") == idValue || e.GetAttribute("Id") == idValue || e.GetAttribute("ID") == idValue).Take(2).ToList();
                return found.Count == 1 ? found[0] : null;
            }
        }

        static bool Fail(string code, string description, out string outCode, out string outDescription)
        {
            outCode = code;
            outDescription = description;
            return false;
        }

        static string TransactionError(string code, string description)
        {
            var doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "UTF-8", null));
            var root = doc.AppendChild(New(doc, "transaction"));
            var error = root.AppendChild(New(doc, "error"));
            error.AppendChild(New(doc, "code", code));
            error.AppendChild(New(doc, "description", description));
            return doc.OuterXml;
        }

        static XmlElement New(XmlDocument doc, string name, string text = null)
        {
            var e = doc.CreateElement(Prefix, name, Ns);
            if (text != null) e.InnerText = text;
            return e;
        }

        static XmlElement Child(XmlElement parent, string name)
        {
            return parent.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == name && e.NamespaceURI == Ns);
        }

        static string Text(XmlElement parent, string name)
        {
            var e = Child(parent, name);
            return e == null ? null : e.InnerText.Trim();
        }
    }
}
