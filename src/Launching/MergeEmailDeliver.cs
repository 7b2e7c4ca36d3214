/*
 * Turns issued invoices into customer email notices. PrepareDeliver records each invoice as a NEW
 * delivery under a token, and IsAllowDeliver later checks that record. Deliver groups invoices by
 * customer email and builds an HTML link block for each invoice, then ProcessDeliver sends one
 * message per address. Invoices are processed with Parallel.ForEach, so a failure on one invoice
 * is logged and skipped without stopping the batch.
 */
using System;
using System.Threading.Tasks;
using System.Text;
using System.Collections.Generic;
using System.Linq;

using System.Web;

using EInvoice.Core.IService;
using EInvoice.Core.Domain;

using log4net;
using System.Xml.Linq;
using FX.Utils.EmailService;
using EInvoice.Core;
using System.Web.Security;

namespace EInvoice.Core.Launching {
    public class MergeEmailDeliver : IDeliver {
        private string getInvToken(IInvoice inv, Company _currentCompany) {
            StringBuilder invToken = new StringBuilder();
            // For example, pattern 01GTKT0/001, serial AA/17E, number 15 and company 3 give
            // "01GTKT0/001;AA/17E;15;3"; PrepareDeliver writes this string and IsAllowDeliver
            // looks it up.
            invToken.AppendFormat("{0};{1};{2};{3}", inv.Pattern, inv.Serial, inv.No, _currentCompany.id);
            return invToken.ToString();
        }

        public void PrepareDeliver(IInvoice[] invoices, Company _currentCompany) {

                Parallel.ForEach(invoices, inv => {
                    // Each parallel iteration resolves its own service and commits its own record,
                    // so one failed insert does not roll back the others.
                    var _deliverSrv = FX.Core.IoC.Resolve<IInvDeliverService>();
                    try {
                        InvDeliver d = new InvDeliver();
                        d.InvToken = getInvToken(inv, _currentCompany);

                        d.isDelivery = (int)DeliverStatus.NEW;
                        _deliverSrv.CreateNew(d);
                        _deliverSrv.CommitChanges();
                    } catch (Exception ex) {
                        log.Error("PrepareDeliver: " + ex);
                    }
                });
        }

        ILog log = LogManager.GetLogger(typeof(MergeEmailDeliver));
        public void Deliver(IInvoice[] invoices, Company _currentCompany) {
            log.Debug("start deliver");
            var _deliverSrv = FX.Core.IoC.Resolve<IInvDeliverService>();
            var _emailSrv = FX.Core.IoC.Resolve<IEmailService>();
            var cusSrv = FX.Core.IoC.Resolve<ICustomerService>();

            var listDelivers = new Dictionary<string, List<string>>();
            var contents = new Dictionary<string, string[]>();

            // Without a LinkEmail config entry, the default XML has empty view, inv and pdf
            // elements, so every link comes out empty. A configured value that lacks one of these
            // elements throws before any invoice is processed.
            string linkEmail = _currentCompany.Config.Keys.Contains("LinkEmail") ? _currentCompany.Config["LinkEmail"] : "<LinkEmail><view></view><inv></inv><pdf></pdf></LinkEmail>";
            XElement linksElement = XElement.Parse(linkEmail);
            var viewLink = linksElement.Element("view").Value;
            var invLink = linksElement.Element("inv").Value;
            var pdfLink = linksElement.Element("pdf").Value;

            var http = HttpContext.Current;
            Parallel.ForEach(invoices, inv => {
                try {
                    StringBuilder sbContent = new StringBuilder();
                    Customer cus = cusSrv.SearchCusCode(inv.CusCode, _currentCompany.id);
                    // Customers with a blank email or the literal text NULL get no message. A
                    // customer code that finds no customer throws here, and that invoice is only
                    // logged as a warning.
                    if (!string.IsNullOrWhiteSpace(cus.Email) && !cus.Email.Equals("NULL")) {
                        // The link token is the encrypted pattern, serial and number, URL-encoded;
                        // unlike the delivery token, it has no company id.
                        var token = http.Server.UrlEncode(Utils.Encrypt(inv.Pattern + ";" + inv.Serial + ";" + inv.No.ToString()));
                        var fkey = inv.Fkey;
                        var view = viewLink.Replace("@token", token).Replace("@fkey", fkey);
                        var inf = invLink.Replace("@token", token).Replace("@fkey", fkey);
                        var _pdf = pdfLink.Replace("@token", token).Replace("@fkey", fkey);

                        // The number is zero-padded to seven digits, so 42 becomes 0000042;
                        // pattern, serial and URLs are HTML-encoded before going into the markup.
                        var line1 = "<p><b>Hóa đơn mới số " + inv.No.ToString("0000000") + " thuộc mẫu " + HttpUtility.HtmlEncode(inv.Pattern) + " và serial " + HttpUtility.HtmlEncode(inv.Serial) + ".</b></p>";
                        var line2 = "<p>-  Ðể xem hóa đơn điện tử chi tiết, (<a href =\"" + HttpUtility.HtmlEncode(view) + "\">vui lòng nhấp chuột tại đây</a>)" + "</p>";
                        var line3 = "<p>-  Để download hóa đơn điện tử gốc, (<a href=\"" + HttpUtility.HtmlEncode(inf) + "\">vui lòng nhấp chuột tại đây</a>)</p>";
                        var line4 = "<p>-  Để tải hóa đơn dạng PDF, (<a href='" + HttpUtility.HtmlEncode(_pdf) + "'>vui lòng nhấp chuột tại đây</a>)</p>";

                        sbContent.AppendFormat("{0}{1}{2}{3}", line1, line2, line3, line4);

                        // Both dictionaries are shared by all parallel iterations, so every read
                        // and write of them happens under this lock.
                        lock (listDelivers) {
                            // The first invoice seen for an address fixes that message's header
                            // values. Later invoices for the same address only add their link
                            // block, and parallel order decides which invoice comes first.
                            if (!listDelivers.Keys.Contains(cus.Email)) {
                                listDelivers.Add(cus.Email, new List<string> { sbContent.ToString() });
                                var invv = inv as InvoiceVAT;
                                var cons = new List<string>();
                                if (invv != null) {
                                    cons.Add(HttpUtility.HtmlEncode(invv.KindOfService));
                                } else {
                                    cons.Add("");
                                }
                                cons.Add(HttpUtility.HtmlEncode(inv.CusName));
                                cons.Add(HttpUtility.HtmlEncode(inv.CusTaxCode ?? ""));
                                cons.Add(HttpUtility.HtmlEncode(inv.CusCode));
                                contents.Add(cus.Email, cons.ToArray());
                            } else {
                                var listTemp = listDelivers[cus.Email];
                                listTemp.Add(sbContent.ToString());
                                listDelivers[cus.Email] = listTemp;
                            }
                        }

                    }
                } catch (Exception ex) {
                    log.Warn("Deliver: " + ex);
                }
            });

            log.Debug("start processDeliver");
            ProcessDeliver(listDelivers, contents, _currentCompany);

            _deliverSrv.CommitChanges();
            log.Debug("end deliver");
        }

        private void ProcessDeliver(IDictionary<string, List<string>> listDlv, IDictionary<string, string[]> contents, Company mCompany) {
            var _cusSrv = FX.Core.IoC.Resolve<ICustomerService>();
            var _emailSrv = FX.Core.IoC.Resolve<IEmailService>();

            foreach (var item in listDlv) {
                var listContent = item.Value;
                // Header positions map to template fields: 0 to $InvMonth, 1 to $NameCustomer, 2
                // to $CusTaxCode and 3 to $CusCode.
                var strContent = contents[item.Key];
                var subjectParams = new Dictionary<string, string>(1) { { "$site", "Thông báo về việc phát hành Hóa đơn điện tử" } };
                var messageParams = new Dictionary<string, string>(11) { 
                    { "$company", mCompany.Name},
                    { "$InvMonth", strContent[0] },
                    { "$NameCustomer", strContent[1] },
                    { "$CusTaxCode", strContent[2] }, 
                    { "$CusCode", strContent[3] }
                };
                // All invoice blocks for the address are joined into $content, so one email lists
                // every new invoice for that customer.
                StringBuilder strMessage = new StringBuilder(listContent.Count);
                foreach (var item2 in listContent) {
                    strMessage.Append(item2);
                }
                messageParams.Add("$content", strMessage.ToString());

                _emailSrv.ProcessEmail("noreply@mailer.example", item.Key, "MessagerMail", subjectParams, messageParams);
            }
        }

        public bool IsAllowDeliver(IInvoice inv, Company _currentCompany) {
            var _deliverSrv = FX.Core.IoC.Resolve<IInvDeliverService>();
            try {
                var token = getInvToken(inv, _currentCompany);
                var invToken = _deliverSrv.searchByTokenString(token);
                // Delivery is allowed only when a record with this token exists and is still NEW;
                // a missing record, any other status or a lookup error all return false.
                if (invToken == null || invToken.isDelivery != (int)DeliverStatus.NEW)
                    return false;
                return true;
            } catch (Exception ex) {
                log.Error("IsAllowDeliver: " + ex);
            }
            return false;
        }


    }
}
