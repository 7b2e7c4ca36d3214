/*
 * Sends invoices to the certification endpoint named by the VAN_TAX_AUT_URL app setting and stores
 * each invoice's result. The public overloads wrap a single invoice in a list and pass into
 * certify or certifycancel; adjust and replace reuse the issuing path. Invoices go out in batches
 * of up to ten inside an inv:transaction envelope through RestCaller, whose static content type
 * and credential are set before every call. A transaction-level error in the reply ends the run, a
 * per-invoice error clears that invoice's certification fields, and an accepted invoice gets a QR
 * image, rebuilt XML, certified id and signature before it is saved through the invoice service. A
 * null return means no error was recorded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Data;
using System.IO;
using System.Web;
using Microsoft.Xades;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using System.Data.OleDb;
using System.Configuration;
using System.Security.Cryptography.X509Certificates;
using System.Numerics;
using System.Xml.Schema;
using RestSharp;
using QRCoder;

namespace EInvoice.Core.Launching;

public class TaxCertifyProvider : ICertifyProvider
{

    private log4net.ILog log = log4net.LogManager.GetLogger(typeof(TaxCertifyProvider));

    #region ICertificatedService Members

    /// <summary>
    /// Uses the invoice's own Pattern, so the batch rules below apply to a batch of one.
    /// </summary>
    public string Certify(IInvoice invoice, Company currentCompany, bool resend = false)
    {
        return Certify(invoice.Pattern, new List<IInvoice>() { invoice }, currentCompany, resend);
    }

    public string Certify(string pattern, IEnumerable<IInvoice> invoices, Company currentCompany, bool resend = false)
    {
        return certify(pattern, invoices, currentCompany, resend);
    }

    /// <summary>
    /// Every envelope element is created with this prefix, and the reply is read back with the same
    /// "inv:" qualified names, so the two must stay in step.
    /// </summary>
    private static string prefix = "inv";
    private static string namespaceURI = "http://laphoadon.gdt.gov.vn/2014/09/invoicexml/v1";
    /// <summary>
    /// Passed as the standalone argument of the XML declaration; an empty string leaves that
    /// attribute out.
    /// </summary>
    private static string NULL = string.Empty;

    /// <summary>
    /// An empty list, or a company config lacking VAN_AUT_CODE or VAN_TAX_OFFICE_CODE, returns a
    /// message before anything is sent.
    /// </summary>
    private string certify(string pattern, IEnumerable<IInvoice> invoices, Company currentCompany, bool resend = false)
    {
        var message = "";
        if (invoices == null || invoices.Count() == 0)
        {
            log.Error($"CERTIFICATE_ERROR: [PARAM|INVOICE_LIST_IS_NULL]");
            return $"Cần có hóa đơn xác thực.";
        }
        if (!currentCompany.Config.ContainsKey("VAN_AUT_CODE"))
        {
            log.Error($"CERTIFICATE_ERROR: [CONFIG|VAN_AUT_CODE_IS_NULL]");
            return $"Phát hành thành công {invoices.Count()} hóa đơn. Xác thực: Mã định danh không đúng hoặc mã cơ quan thuế không tồn tại.";
        }
        if (!currentCompany.Config.ContainsKey("VAN_TAX_OFFICE_CODE"))
        {
            log.Error($"CERTIFICATE_ERROR: [CONFIG|VAN_TAX_OFFICE_CODE_IS_NULL]");
            return $"Phát hành thành công {invoices.Count()} hóa đơn. Xác thực: Mã định danh không đúng hoặc mã cơ quan thuế không tồn tại.";
        }
        // Starts at null so a run where no batch reports an error returns null.
        message = null;
        // Groups by position divided by ten, so each request carries at most ten invoices; for
        // example 23 invoices give batches of 10, 10 and 3 in input order.
        foreach (var group in invoices.Select((invoice, index) => new { Index = index, Invoice = invoice }).GroupBy(g => g.Index / 10, g => g.Invoice))
        {
            XmlDocument doc = new XmlDocument() { PreserveWhitespace = true };
            XmlNode docNode = doc.CreateXmlDeclaration("1.0", "UTF-8", NULL);
            doc.AppendChild(docNode);
            XmlElement transaction = doc.CreateElement(prefix, "transaction", namespaceURI);
            doc.AppendChild(transaction);

            XmlElement elementResend = doc.CreateElement(prefix, "resend", namespaceURI);
            // Sent as "1" when the caller asks to resend and "0" otherwise.
            elementResend.InnerText = resend ? "1" : "0";
            transaction.AppendChild(elementResend);
            XmlElement elementInvoices = doc.CreateElement(prefix, "invoices", namespaceURI);
            transaction.AppendChild(elementInvoices);
            string dataInXml = "";
            foreach (var item in group)
            {
                IInvoice invoice = item;
                var serviceInvoice = new XmlDocument() { PreserveWhitespace = true };
                serviceInvoice.LoadXml(invoice.Data);
                // The stored XML must have an inv:invoice root with
                // inv:controlData/inv:taxOfficeCode; if either element is missing, the chained
                // indexer is null and a NullReferenceException leaves this method before any
                // request is sent.
                serviceInvoice["inv:invoice"]["inv:controlData"]["inv:taxOfficeCode"].InnerText = currentCompany.Config["VAN_TAX_OFFICE_CODE"];
                // The caller's invoice object carries the new tax office code from here on,
                // whatever the reply turns out to be.
                invoice.Data = serviceInvoice.OuterXml;
                // Drops everything before the root element, such as the XML declaration, so the
                // fragments can be joined inside inv:invoices.
                dataInXml += invoice.Data.Substring(invoice.Data.IndexOf("<inv:invoice"));
            }
            // Setting InnerXml parses the joined fragments inside the envelope, where the inv
            // prefix is already declared by the transaction element.
            elementInvoices.InnerXml = dataInXml;
            // Execute reads both static fields, so they are set right before each call.
            RestCaller.contentType = "text/html;charset=UTF-8";
            RestCaller.authorization = currentCompany.Config["VAN_AUT_CODE"];
            // RestCaller rethrows transport failures, and this call sits outside any try, so they
            // propagate to the caller.
            string result = RestCaller.Execute(doc.OuterXml, ConfigurationManager.AppSettings["VAN_TAX_AUT_URL"]);
            // An empty reply leaves this batch unchanged and moves on to the next one.
            if (!String.IsNullOrEmpty(result))
            {
                // The reply replaces the request in the same document and must have an
                // inv:transaction root.
                doc.LoadXml(result);
                XmlElement error = doc["inv:transaction"]["inv:error"];
                // A transaction-level error rejects the whole batch: each of its invoices is
                // logged with the code and description, and the method returns at once, so later
                // batches are never sent.
                if (error != null)
                {
                    message = $"Phát hành thành công {invoices.Count()} hóa đơn. Xác thực: chưa xác thực được hóa đơn.";
                    foreach (var invoice in group)
                    {
                        log.Error(string.Format("CERTIFICATE_ERROR: [{0}.{1}.{2}.{3:0000000}:{4}|{5}]", invoice.ComID, invoice.Pattern, invoice.Serial, invoice.No, error["inv:code"].InnerText, error["inv:description"].InnerText));
                    }
                    return message;
                }

                // Any exception from here, such as a missing reply element or a failed lookup, is
                // logged and turned into the general failure message, skipping this batch's
                // CommitChanges.
                try
                {
                    XmlNodeList nodes = doc["inv:transaction"]["inv:invoices"].ChildNodes;
                    var service = InvServiceFactory.GetService(pattern, currentCompany.id);
                    foreach (XmlNode node in nodes)
                    {
                        // Reply entries are matched to stored records by series and number from
                        // inv:invoiceData, so updates go to the object GetByNo returns rather than
                        // to the passed-in invoices.
                        var invoice = service.GetByNo(currentCompany.id, pattern, node["inv:invoiceData"]["inv:invoiceSeries"].InnerText, Convert.ToInt32(node["inv:invoiceData"]["inv:invoiceNumber"].InnerText));

                        var msgErrorNode = node["inv:error"];
                        // A per-invoice error sets the failure message, but the loop continues, so
                        // other entries in the batch can still be certified.
                        if (msgErrorNode != null)
                        {
                            message = $"Phát hành thành công {invoices.Count()} hóa đơn. Xác thực: chưa xác thực được hóa đơn.";

                            invoice.Certified = false;
                            invoice.CertifiedID = string.Empty;
                            invoice.CertifiedData = string.Empty;

                            log.Error(string.Format("CERTIFYCATE_ERROR: [{0}.{1}.{2}.{3:0000000}:{4}|{5}]", invoice.ComID, invoice.Pattern, invoice.Serial, invoice.No, msgErrorNode["inv:code"].InnerText, msgErrorNode["inv:description"].InnerText));

                        }
                        else
                        {

                            #region QRCode config
                            // Replaces the QR payload text in the reply with a Base64 image built
                            // from it at error-correction level Q.
                            using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
                            {
                                var infDataToBeEncodedForQRCode = node["inv:controlData"]["inv:qrCodeData"].InnerText;
                                var qrCodeObject = qrGenerator.CreateQrCode(infDataToBeEncodedForQRCode, QRCodeGenerator.ECCLevel.Q);
                                node["inv:controlData"]["inv:qrCodeData"].InnerText = qrCodeObject.GetBase64Image(2);
                            }
                            #endregion

                            // The reply's child elements may repeat the inv declaration; it is
                            // removed because the wrapper below declares inv and ds once.
                            var innerInvoice = node.InnerXml;
                            if (innerInvoice.Contains(" xmlns:inv=\"http://laphoadon.gdt.gov.vn/2014/09/invoicexml/v1\""))
                                innerInvoice = innerInvoice.Replace(" xmlns:inv=\"http://laphoadon.gdt.gov.vn/2014/09/invoicexml/v1\"", string.Empty);

                            var dataBeforeInvoice = invoice.Data;

                            // Keeps whatever precedes the root in the stored data; if the root
                            // marker is absent, the whole stored text is kept as the prefix.
                            if (dataBeforeInvoice.IndexOf("<inv:invoice") >= 0)
                                dataBeforeInvoice = invoice.Data.Substring(0, invoice.Data.IndexOf("<inv:invoice"));

                            // The stored invoice becomes the reply's content under a fresh root,
                            // so invoice.Data now holds the certified version.
                            var invoiceCerted = string.Format("<inv:invoice xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:inv=\"http://laphoadon.gdt.gov.vn/2014/09/invoicexml/v1\">{0}</inv:invoice>", innerInvoice);
                            invoice.Data = string.Format("{0}{1}", dataBeforeInvoice, invoiceCerted);

                            invoice.Certified = true;
                            invoice.CertifiedID = node["inv:certifiedData"]["inv:certifiedId"].InnerText;
                            invoice.CertifiedData = node["inv:certifiedData"]["inv:signature"].InnerText;
                        }

                        // Both branches are saved, and the batch is committed once after the loop.
                        service.Update(invoice);
                    }
                    service.CommitChanges();
                }
                catch (Exception e)
                {
                    log.Error("TaxCertifyProvider:" + e);
                    return $"Phát hành thành công {invoices.Count()} hóa đơn. Xác thực: chưa xác thực được hóa đơn.";
                }
            }
        }
        return message;
    }

    public string CertifyCancel(IInvoice invoice, Company currentCompany, bool resend = false)
    {
        return CertifyCancel(invoice.Pattern, new List<IInvoice>() { invoice }, currentCompany, resend);
    }

    public string CertifyCancel(string pattern, IEnumerable<IInvoice> invoices, Company currentCompany, bool resend = false)
    {
        return certifycancel(pattern, invoices, currentCompany, resend);
    }

    /// <summary>
    /// Works like certify, except that each invoice is first rebuilt by the pattern's generator
    /// with the key store certificate, and a certified reply is written to a file instead of into
    /// invoice.Data. One try wraps the whole run, and its finally closes the key store session.
    /// </summary>
    private string certifycancel(string pattern, IEnumerable<IInvoice> invoices, Company currentCompany, bool resend = false)
    {
        string message = null;
        KeyStores keyStore = null;
        try
        {
            if (invoices == null || invoices.Count() == 0)
            {
                log.Error($"CERTIFICATE_ERROR: [PARAM|INVOICE_LIST_IS_NULL]");
                return $"Cần có hóa đơn xác thực.";
            }
            // The list check can return before this line, leaving keyStore null, which is why
            // finally uses a null-conditional call.
            keyStore = IService.KeyStoresManagement.GetKeyStore(currentCompany.id);
            var certificate = keyStore.OpenSession();

            var generator = InvServiceFactory.GetGenerator(pattern, currentCompany.id);
            if (!currentCompany.Config.ContainsKey("VAN_AUT_CODE"))
            {
                log.Error($"CERTIFICATE_ERROR: [CONFIG|VAN_AUT_CODE_IS_NULL]");
                return $"Phát hành thành công {invoices.Count()} hóa đơn. Xác thực: Mã định danh không đúng hoặc mã cơ quan thuế không tồn tại.";
            }
            if (!currentCompany.Config.ContainsKey("VAN_TAX_OFFICE_CODE"))
            {
                log.Error($"CERTIFICATE_ERROR: [CONFIG|VAN_TAX_OFFICE_CODE_IS_NULL]");
                return $"Hủy thành công {invoices.Count()} hóa đơn. Xác thực: Mã định danh không đúng hoặc mã cơ quan thuế không tồn tại.";
            }
            // One service serves every batch, and CommitChanges runs once after the batch loop, so
            // an early return or exception skips the commit for all batches.
            var service = InvServiceFactory.GetService(pattern, currentCompany.id);
            foreach (var group in invoices.Select((invoice, index) => new { Index = index, Invoice = invoice }).GroupBy(g => g.Index / 10, g => g.Invoice))
            {
                XmlDocument doc = new XmlDocument() { PreserveWhitespace = true };
                XmlNode docNode = doc.CreateXmlDeclaration("1.0", "UTF-8", NULL);
                doc.AppendChild(docNode);
                XmlElement transaction = doc.CreateElement(prefix, "transaction", namespaceURI);
                doc.AppendChild(transaction);

                XmlElement elementResend = doc.CreateElement(prefix, "resend", namespaceURI);
                elementResend.InnerText = resend ? "1" : "0";
                transaction.AppendChild(elementResend);

                XmlElement elementInvoices = doc.CreateElement(prefix, "invoices", namespaceURI);
                transaction.AppendChild(elementInvoices);

                string dataInXml = "";
                foreach (var item in group)
                {
                    IInvoice invoice = item;
                    // Copied before GetXMLData and the generator run; the passed-in object keeps
                    // this value afterwards.
                    invoice.CertifiedOriginalID = invoice.CertifiedID;

                    // The generator's bytes are decoded as UTF-8; unlike certify, invoice.Data is
                    // not changed while the request is built.
                    var invoicecanceled = generator.CreateInvoice(invoice.GetXMLData(), certificate);
                    var serviceInvoice = new XmlDocument() { PreserveWhitespace = true };
                    serviceInvoice.LoadXml(Encoding.UTF8.GetString(invoicecanceled));

                    serviceInvoice["inv:invoice"]["inv:controlData"]["inv:taxOfficeCode"].InnerText = currentCompany.Config["VAN_TAX_OFFICE_CODE"];

                    dataInXml += serviceInvoice.OuterXml.Substring(serviceInvoice.OuterXml.IndexOf("<inv:invoice"));
                }
                elementInvoices.InnerXml = dataInXml;

                RestCaller.contentType = "text/html;charset=UTF-8";
                RestCaller.authorization = currentCompany.Config["VAN_AUT_CODE"];
                string result = RestCaller.Execute(doc.OuterXml, ConfigurationManager.AppSettings["VAN_TAX_AUT_URL"]);
                if (!String.IsNullOrEmpty(result))
                {
                    doc.LoadXml(result);
                    XmlElement error = doc["inv:transaction"]["inv:error"];
                    // Returning here also skips the single CommitChanges after the loop, including
                    // for batches that were already processed.
                    if (error != null)
                    {
                        message = $"Hủy thành công {invoices.Count()} hóa đơn. Xác thực: Mã định danh không đúng hoặc mã cơ quan thuế không tồn tại.";
                        foreach (var invoice in group)
                        {
                            log.Error(string.Format("CERTIFICATE_ERROR: [{0}.{1}.{2}.{3:0000000}:{4}|{5}]", invoice.ComID, invoice.Pattern, invoice.Serial, invoice.No, error["inv:code"].InnerText, error["inv:description"].InnerText));
                        }
                        return message;
                    }

                    // With no inner try, a failure while reading the reply reaches the outer
                    // catch, which logs only the exception message.
                    XmlNodeList nodes = doc["inv:transaction"]["inv:invoices"].ChildNodes;
                    foreach (XmlNode node in nodes)
                    {
                        var invoice = service.GetByNo(currentCompany.id, pattern, node["inv:invoiceData"]["inv:invoiceSeries"].InnerText, Convert.ToInt32(node["inv:invoiceData"]["inv:invoiceNumber"].InnerText));

                        var msgErrorNode = node["inv:error"];
                        if (msgErrorNode != null)
                        {
                            message = $"Hủy thành công {invoices.Count()} hóa đơn. Xác thực: chưa xác thực được hóa đơn.";

                            invoice.Certified = false;
                            invoice.CertifiedID = string.Empty;
                            invoice.CertifiedData = string.Empty;

                            log.Error(string.Format("CERTIFYCATE_ERROR: [{0}.{1}.{2}.{3:0000000}:{4}|{5}]", invoice.ComID, invoice.Pattern, invoice.Serial, invoice.No, msgErrorNode["inv:code"].InnerText, msgErrorNode["inv:description"].InnerText));
                        }
                        else
                        {
                            #region QRCode config
                            // The QR payload is replaced the same way as in certify, but at
                            // error-correction level H and with image argument 1.
                            using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
                            {
                                var infDataToBeEncodedForQRCode = node["inv:controlData"]["inv:qrCodeData"].InnerText;
                                var qrCodeObject = qrGenerator.CreateQrCode(infDataToBeEncodedForQRCode, QRCodeGenerator.ECCLevel.H);
                                node["inv:controlData"]["inv:qrCodeData"].InnerText = qrCodeObject.GetBase64Image(1);
                            }
                            #endregion

                            var innerInvoice = node.InnerXml;
                            innerInvoice = innerInvoice.Replace(" xmlns:inv=\"http://laphoadon.gdt.gov.vn/2014/09/invoicexml/v1\"", string.Empty);
                            // The stored data must contain "<inv:invoice"; otherwise IndexOf gives
                            // -1 and Substring throws.
                            var dataBeforeInvoice = invoice.Data.Substring(0, invoice.Data.IndexOf("<inv:invoice"));
                            var invoiceCerted = string.Format("<inv:invoice xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:inv=\"http://laphoadon.gdt.gov.vn/2014/09/invoicexml/v1\">{0}</inv:invoice>", innerInvoice);

                            //写入xml文件
                            if (!System.IO.Directory.Exists(System.Web.HttpContext.Current.Server.MapPath("~/Cancels")))
                                System.IO.Directory.CreateDirectory(System.Web.HttpContext.Current.Server.MapPath("~/Cancels"));
                            // Writes to ~/Cancels/CANCEL_company.pattern.serial.number.xml, with
                            // slashes removed from the pattern and serial and the number padded to
                            // seven digits (42 becomes 0000042). This needs a current HTTP
                            // context, and invoice.Data stays unchanged.
                            System.IO.File.WriteAllText(System.Web.HttpContext.Current.Server.MapPath(string.Format("~/Cancels/CANCEL_{0}.{1}.{2}.{3:0000000}.xml", invoice.ComID, invoice.Pattern.Replace("/", ""), invoice.Serial.Replace("/", ""), invoice.No)), string.Format("{0}{1}", dataBeforeInvoice, invoiceCerted));

                            invoice.Certified = true;
                            invoice.CertifiedID = node["inv:certifiedData"]["inv:certifiedId"].InnerText;
                            invoice.CertifiedData = node["inv:certifiedData"]["inv:signature"].InnerText;
                        }

                        service.Update(invoice);
                    }

                }
            }
            // Reached only if no batch returned early or threw.
            service.CommitChanges();
        }
        catch (Exception e)
        {
            // Any failure, including one from the key store or generator, ends in the general
            // cancellation failure message.
            log.Error("Error: " + e.Message);
            message = $"Hủy thành công {invoices.Count()} hóa đơn. Xác thực: chưa xác thực được hóa đơn.";
        }
        finally
        {
            // Runs on every exit path, including the early returns inside the try.
            keyStore?.CloseSession();
        }
        return message;
    }

    public string CertifyAdjust(IInvoice invoice, Company currentCompany, bool resend = false)
    {
        return CertifyAdjust(invoice.Pattern, new List<IInvoice>() { invoice }, currentCompany, resend);
    }

    /// <summary>
    /// Adjusting invoices take the same path as newly issued ones, with the IList passed as the
    /// IEnumerable overload.
    /// </summary>
    public string CertifyAdjust(string pattern, IList<IInvoice> invoices, Company currentCompany, bool resend = false)
    {
        return Certify(pattern, invoices, currentCompany, resend);
    }

    #endregion

    #region ICertificatedService Members


    public string CertifyReplace(IInvoice invoice, Company currentCompany, bool resend = false)
    {
        return CertifyReplace(invoice.Pattern, new List<IInvoice>() { invoice }, currentCompany, resend);
    }

    /// <summary>
    /// Replacing invoices also reuse the issuing path unchanged.
    /// </summary>
    public string CertifyReplace(string pattern, IList<IInvoice> invoices, Company currentCompany, bool resend = false)
    {
        return Certify(pattern, invoices, currentCompany, resend);
    }

    #endregion
}
