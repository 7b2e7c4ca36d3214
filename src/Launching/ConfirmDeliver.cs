/*
 * Records and sends invoice-issued emails. PrepareDeliver saves one InvDeliver row per invoice in
 * NEW state, keyed by a token built from the invoice and company. IsAllowDeliver reports whether
 * that row exists and is still NEW. Deliver finds the row, emails the invoice's customer through
 * IEmailService with the "MessagerMail" template, and then sets isDelivery to 1. A failure on one
 * invoice is logged and does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Text;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using FX.Core;
using FX.Utils.EmailService;
using log4net;
using System.Xml.Linq;
using EInvoice.Core;
using FX.Data;
using System.Threading.Tasks;
using System.Web;

namespace EInvoice.Core.Launching
{
    public class ConfirmDeliver: IDeliver
    {
        private ILog log = LogManager.GetLogger(typeof(ConfirmDeliver));
        #region Class methods
        /// <summary>
        /// The token is "Pattern;Serial;No;companyId", for example "01GTKT0/001;AA/19E;15;3".
        /// Deliver and IsAllowDeliver must rebuild exactly this string to find the row that
        /// PrepareDeliver saved.
        /// </summary>
        private String getInvToken(IInvoice inv, Company _currentCompany)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0};{1};{2};{3}", inv.Pattern, inv.Serial, inv.No, _currentCompany.id);
            return sb.ToString();
        }

        public void PrepareDeliver(IInvoice[] invoices, Company _currentCompany)
        {
           
            // Invoices are handled in parallel. Each iteration resolves the service and commits
            // its own row, so an exception loses only that invoice's record.
            Parallel.ForEach(invoices, inv =>
           {
               IInvDeliverService service = IoC.Resolve<IInvDeliverService>();
               try
               {
                   InvDeliver ent = new InvDeliver();
                   ent.InvToken = getInvToken(inv,_currentCompany);
                   ent.isDelivery = (int)DeliverStatus.NEW;

                   service.CreateNew(ent);
                   service.CommitChanges();
               }
               catch (Exception ex)
               {
                   log.Error("PrepareDeliver: " + ex);
               }
           });

        }

        public void Deliver(IInvoice[] invoices, Company _currentCompany)
        {

            IInvDeliverService service = IoC.Resolve<IInvDeliverService>();
            IEmailService se = IoC.Resolve<IEmailService>();
            ICustomerService cs = IoC.Resolve<ICustomerService>();

            // The sender falls back to a fixed address when the company config has no LabelMail
            // entry.
            string labelMail = _currentCompany.Config.ContainsKey("LabelMail") ? _currentCompany.Config["LabelMail"] : "sender@mail-service.example";

            foreach (IInvoice i in invoices)
            {

                try
                {
                    string token = getInvToken(i,_currentCompany);

                    InvDeliver invDeliver = service.searchByTokenString(token);

                    // An invoice with no prepared row is skipped and gets no row.
                    if (null != invDeliver)
                    {
                        Dictionary<string, string> subjectParams = new Dictionary<string, string>(1);
                        Customer cus = cs.SearchCusCode(i.CusCode, _currentCompany.id);
                        // A customer whose email is empty, whitespace or the literal "NULL" is
                        // marked delivered without any mail, so it is not tried again.
                        if (string.IsNullOrEmpty(cus.Email) || string.IsNullOrWhiteSpace(cus.Email)|| cus.Email.Equals("NULL"))
                        {
                            invDeliver.isDelivery = 1;
                            service.Save(invDeliver);
                            service.CommitChanges();

                            continue;
                        }
                        subjectParams.Add("$site", "Thông báo về việc phát hành Hóa đơn điện tử");

                        Dictionary<string, string> bodyParams = new Dictionary<string, string>(12);
                        bodyParams.Add("$company", _currentCompany.Name);


                        //LinkEmail
                        string linkEmail = _currentCompany.Config.Keys.Contains("LinkEmail") ? _currentCompany.Config["LinkEmail"] : "<LinkEmail><view></view><inv></inv><pdf></pdf></LinkEmail>";
                        // LinkEmail is XML whose view, inv and pdf elements hold URL templates.
                        // The default leaves all three empty, so every link is empty. A missing
                        // element makes .Value throw, which logs and skips the invoice.
                        XElement doc = XElement.Parse(linkEmail);

                        string viewinv = doc.Element("view").Value;
                        string linkburned = doc.Element("inv").Value;
                        string pdfinv = doc.Element("pdf").Value;


                        // The view and pdf token encrypts "id_pattern_companyId". The download
                        // token uses ';' separators and adds the customer account name. URL
                        // encoding reads HttpContext.Current, so outside a web request each
                        // invoice fails in the catch.
                        string tokenview = System.Web.HttpContext.Current.Server.UrlEncode(Utils.Encrypt(i.id + "_" + i.Pattern + "_" + _currentCompany.id.ToString()));
                        string tokenburned = System.Web.HttpContext.Current.Server.UrlEncode(Utils.Encrypt(i.id + ";" + i.Pattern + ";" + _currentCompany.id.ToString()+";"+cus.AccountName));
                        string fkEncode = i.Fkey;
                        string invoiceUrl = viewinv.Replace("@token", tokenview).Replace("@fkey",fkEncode);
                        string fileUrl = linkburned.Replace("@token", tokenburned).Replace("@fkey",fkEncode);
                        string pdfUrl = pdfinv.Replace("@token", tokenview).Replace("@fkey",fkEncode);

                        bodyParams.Add("$fileUrl", fileUrl);
                        bodyParams.Add("$pdfUrl", pdfUrl);
                        bodyParams.Add("$invoiceUrl", invoiceUrl);
                        bodyParams.Add("$pattern", i.Pattern);
                        bodyParams.Add("$serial", i.Serial);
                        // The number is zero-padded to seven digits, so 15 becomes "0000015".
                        bodyParams.Add("$invNumber", i.No.ToString("0000000"));
                        // For an InvoiceVAT, $InvMonth is its KindOfService. Other invoices use
                        // the ArisingDate month as two digits followed by the four-digit year, so
                        // month 3 gives "03/" and then the year.
                        if(i is InvoiceVAT)
                        {
                            bodyParams.Add("$InvMonth", (i as InvoiceVAT).KindOfService);
                        }
                        else
                        {
                            bodyParams.Add("$InvMonth", i.ArisingDate.Month.ToString("00") + "/" + i.ArisingDate.Year.ToString());
                        }
                        bodyParams.Add("$NameCustomer", i.CusName);
                        bodyParams.Add("$CusTaxCode", i.CusTaxCode ?? "");
                        bodyParams.Add("$CusCode", i.CusCode );
                        se.ProcessEmail(labelMail, cus.Email, "MessagerMail", subjectParams, bodyParams);
                        // The row is marked only after ProcessEmail returns. A send exception
                        // leaves it NEW, so IsAllowDeliver still reports it as deliverable.
                        invDeliver.isDelivery = 1;
                        service.Save(invDeliver);
                        service.CommitChanges();
                    }
                }
                catch (Exception ex)
                {

                    log.Warn("Deliver: " + ex);
                }
            }
        }

        public bool IsAllowDeliver(IInvoice inv, Company _currentCompany) {
            IInvDeliverService service = IoC.Resolve<IInvDeliverService>();
            try
            {
                string token = getInvToken(inv,_currentCompany);
                InvDeliver invDeliver = service.searchByTokenString(token);

                // Delivery is allowed only while the row is in NEW state. A missing row, any other
                // state, or an exception gives false.
                if (null == invDeliver || invDeliver.isDelivery != (int)DeliverStatus.NEW) return false;

                return true;
            }
            catch (Exception ex)
            {
                log.Error("IsAllowDeliver: "+ex);
            }

            return false;
        }

        #endregion
    }
}
