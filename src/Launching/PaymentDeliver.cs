/*
 * Sends a notification email for each invoice handed to Deliver, built from the company's settings
 * and the customer's record. For every invoice it looks up the customer by code within the
 * company, builds template variables including download and view links that carry an encrypted
 * token, and passes them to the email service under the template name MessagerMail. A failure on
 * one invoice is logged and the loop moves on to the next. PrepareDeliver does nothing, and
 * IsAllowDeliver refuses only invoices already marked paid.
 */
using FX.Core;
using FX.Utils.EmailService;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using System.Web;
using EInvoice.Core.IService;

namespace EInvoice.Core.Launching
{
    class PaymentDeliver: IDeliver
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(PaymentDeliver));

        public void PrepareDeliver(Domain.IInvoice[] invoices, Domain.Company _currentCompany)
        {
           
        }

        public void Deliver(Domain.IInvoice[] invoices, Domain.Company _currentCompany)
        {
            // The sender label comes from the company's LabelMail setting when that key exists,
            // otherwise from a fixed default address.
            String labelMail = _currentCompany.Config.ContainsKey("LabelMail") ? _currentCompany.Config["LabelMail"] : "hoadondientu@einvoice-mail.example";
            foreach (var inv in invoices)
            {
                try
                {
                    var emailService = IoC.Resolve<IEmailService>();
                    var addictionalSites = new Dictionary<String, String>(1);
                    // If this lookup yields null, reading customer.AccountName below throws; the
                    // catch logs it and that invoice gets no email.
                    var customer = IoC.Resolve<ICustomerService>().SearchCusCode(inv.CusCode, _currentCompany.id);
                    addictionalSites.Add("$site", "Thông báo về việc phát hành Hóa đơn điện tử");

                    var vars = new Dictionary<String, String>(5);
                    
                    vars.Add("$company", _currentCompany.Name);

                    // The link base is the company's LinkEmail setting when present, otherwise the
                    // Portal app setting.
                    var portalUrl = _currentCompany.Config.Keys.Contains("LinkEmail") ? _currentCompany.Config["LinkEmail"] : ConfigurationManager.AppSettings["Portal"];

                    String fileUrl = Utils.createInvoiceDownloadLink(portalUrl, inv.id.ToString(), inv.Pattern, _currentCompany.id.ToString(), customer.AccountName);
                    // The token is the encrypted string id_pattern_companyId, URL-encoded. It
                    // needs a current HTTP request, and the same token feeds both the PDF link and
                    // the view link.
                    String token = HttpContext.Current.Server.UrlEncode(Utils.Encrypt(inv.id.ToString() + "_" + inv.Pattern + "_" + _currentCompany.id.ToString()));
                    String invoiceUrl = portalUrl + "/Email/EmailInvoiceView?token=" + token;

                    vars.Add("$fileUrl", fileUrl);
                    vars.Add("$pdfUrl", portalUrl + "/Email/PdfDownload?token=" + token);
                    vars.Add("$invoiceUrl", invoiceUrl);

                    vars.Add("$pattern", inv.Pattern);
                    vars.Add("$serial", inv.Serial);
                    // The invoice number is zero-padded to seven digits, so 42 becomes 0000042.
                    vars.Add("$invNumber", inv.No.ToString("0000000"));

                    emailService.ProcessEmail(labelMail, customer.Email, "MessagerMail", addictionalSites, vars);

                }
                catch (Exception e)
                {
                    log.Error("Deliver: " + e);
                }
            }

        }

        public bool IsAllowDeliver(Domain.IInvoice inv, Domain.Company _currentCompany)
        {
            // Any payment status other than Paid allows delivery.
            if (inv.PaymentStatus.Equals(Domain.Payment.Paid))
                return false;
            return true;
        }
    }
}
