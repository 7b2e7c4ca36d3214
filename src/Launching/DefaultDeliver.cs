/*
 * Sends one notification e-mail per invoice to the customer found by the invoice's customer code
 * and company. The link templates come from the company's LinkEmail config, read as XML with view,
 * inv and pdf elements, and their @token and @fkey placeholders are filled for each invoice. The
 * filled links go with the customer and invoice fields to the e-mail service's MessagerMail
 * template. A failure on one invoice is logged as a warning, and the loop moves on to the next.
 */
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using FX.Core;
using FX.Utils.EmailService;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace EInvoice.Core.Launching
{
    public class DefaultDeliver : IDeliver
    {
        private ILog log = LogManager.GetLogger(typeof(DefaultDeliver));
        public void PrepareDeliver(IInvoice[] invoices, Company _currentCompany)
        {
            string portalAddress = _currentCompany.Config.Keys.Contains("LinkEmail") ? _currentCompany.Config["LinkEmail"] : System.Configuration.ConfigurationManager.AppSettings["Portal"];
            IEmailService emailService = IoC.Resolve<IEmailService>();
            ICustomerService cusSvr = IoC.Resolve<ICustomerService>();
            // The sender label comes from the LabelMail config key, or else a fixed default.
            string fromMail = _currentCompany.Config.ContainsKey("LabelMail")
                              ? _currentCompany.Config["LabelMail"]
                              : "hoadondientu@mail.example";
            foreach (IInvoice i in invoices)
            {
              
                try
                {
                    var param = new Dictionary<string, string>(1);
                    var cus = cusSvr.SearchCusCode(i.CusCode, _currentCompany.id);
                    // A customer that is not found or has no e-mail address is skipped without
                    // logging.
                    if (cus != null && !string.IsNullOrEmpty(cus.Email))
                    {
                        param.Add("$site", "Thông báo về việc phát hành Hóa đơn điện tử");
                        var paramMess = new Dictionary<string, string>(5);
                        paramMess.Add("$company", _currentCompany.Name);
                        var viewLinks = (_currentCompany.Config.Keys.Contains("LinkEmail")) ? _currentCompany.Config["LinkEmail"] :
                            "<LinkEmail><view></view><inv></inv><pdf></pdf></LinkEmail>";
                        // Without a LinkEmail entry, the built-in template parses to three empty
                        // links. A value that is not valid XML, or that lacks one of the three
                        // elements, throws here, and only this invoice is skipped.
                        var xetlinks = XElement.Parse(viewLinks);
                        var viewLink = xetlinks.Element("view").Value;
                        var invLink = xetlinks.Element("inv").Value;
                        var pdfLink = xetlinks.Element("pdf").Value;
                        // Server.UrlEncode needs a current HTTP request. This token encrypts the
                        // id, pattern and company id joined by underscores, such as "15_P1_3",
                        // while the inv token joins them with semicolons and appends the
                        // customer's AccountName.
                        string token = System.Web.HttpContext.Current.Server.UrlEncode(Utils.Encrypt(i.id + "_" + i.Pattern + "_" + _currentCompany.id.ToString()));
                        string tokenInvoice = System.Web.HttpContext.Current.Server.UrlEncode(Utils.Encrypt(i.id + ";" + i.Pattern + ";" + _currentCompany.id.ToString() + ";" + cus.AccountName));
                        string fkey = i.Fkey;
                        string updLinkview = viewLink.Replace("@token", token).Replace("@fkey", fkey);
                        string updLinkinv = invLink.Replace("@token", tokenInvoice).Replace("@fkey", fkey);
                        string updLinkpdf = pdfLink.Replace("@token", token).Replace("@fkey", fkey);
                        paramMess.Add("$fileUrl", updLinkinv);
                        paramMess.Add("$pdfUrl", updLinkpdf);
                        paramMess.Add("$invoiceUrl", updLinkview);
                        // VAT invoices send KindOfService as the month value, while the others use
                        // the arising date as MM/yyyy, so month 3 gives "03/" followed by the
                        // year.
                        if (i is InvoiceVAT)
                        {
                            paramMess.Add("$InvMonth", ((InvoiceVAT)i).KindOfService);
                        }
                        else
                        {
                            //update 19/11/2014 tra them thang tao hoa don
                            paramMess.Add("$InvMonth", i.ArisingDate.Month.ToString("00") + "/" + i.ArisingDate.Year.ToString());
                        }
                        paramMess.Add("$NameCustomer", cus.Name);
                        paramMess.Add("$CusTaxCode", cus.TaxCode);
                        paramMess.Add("$CusCode", cus.Code);
                        paramMess.Add("$pattern", i.Pattern);
                        paramMess.Add("$serial", i.Serial);
                        // The number is zero-padded to seven digits, so 42 becomes "0000042".
                        paramMess.Add("$invNumber",i.No.ToString("0000000"));

                        emailService.ProcessEmail(fromMail, cus.Email, "MessagerMail", param, paramMess);
                    }
                }
                catch (Exception ex)
                {
                    log.Warn("PrepareDeliver " + ex);
                }
            }
        }

        public void Deliver(IInvoice[] invoices, Company _currentCompany)
        {
        }

        /// <summary>
        /// Returns true for every invoice and company, so no invoice is filtered out here.
        /// </summary>
        public bool IsAllowDeliver(IInvoice inv, Company _currentCompany)
        {
            return true;
        }
    }
}
