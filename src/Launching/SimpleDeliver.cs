/*
 * Builds email and SMS notifications for published invoices in two phases. PrepareDeliver stores
 * one placeholder SendMail per invoice, keyed by a token made from pattern, serial, number and
 * company id, with both statuses set to -1. Deliver later finds each record by the same token and,
 * only while both statuses are still -1, fills in email and SMS content according to the
 * customer's delivery method. The content comes from text templates whose [subject] and [body]
 * sections have their placeholder keys replaced. Built records are saved together and committed
 * once at the end of Deliver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FX.Core;
using System.Text.RegularExpressions;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using log4net;
using System.Configuration;
using System.IO;
using System.Web;
using System.Threading.Tasks;

namespace EInvoice.Core.Launching
{
    /// <summary>
    /// Delelople dùng để...giao hóa đơn
    /// </summary>
    public class SimpleDeliver:IDeliver
    {
        private ILog log = LogManager.GetLogger(typeof(SimpleDeliver));
        private string _templateDir;
        /// <summary>
        /// Cache from template name to a resolved file path. DetermineTemplatePath fills it the
        /// first time a template is found, so later lookups skip the file-system checks.
        /// </summary>
        private Dictionary<string,string> templateFile = new Dictionary<string,string>();
        private string defaultExtension = ".txt";

        public SimpleDeliver(string TemplateDir)
        {
            _templateDir = TemplateDir;
        }

        /// <summary>
        /// Both phases look records up by this exact string, so PrepareDeliver and Deliver must
        /// build it the same way. For example, pattern P, serial S, number 15 and company 3 give
        /// "P;S;15;3".
        /// </summary>
        private string getInvToken(IInvoice inv, Company _currentCompany)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0};{1};{2};{3}", inv.Pattern, inv.Serial, inv.No, _currentCompany.id);
            return sb.ToString();
        }

        public void PrepareDeliver(IInvoice[] invoices, Company _currentCompany)
        {
            // Each invoice is handled in parallel, with its own resolved service and its own
            // commit. A failure is logged and skipped, so the other placeholders are still stored.
            Parallel.ForEach(invoices, inv =>
            {
                try
                {
                    ISendEmailService sendemail_service = IoC.Resolve<ISendEmailService>();
                    SendMail sm = new SendMail();
                    sm.InvToken = getInvToken(inv, _currentCompany);
                    // A value of -1 on both statuses marks a record as not yet built; Deliver
                    // processes only records in this state.
                    sm.Status = -1;
                    sm.SmsStatus = -1;
                    sendemail_service.CreateNew(sm);
                    sendemail_service.CommitChanges();
                }
                catch (Exception ex)
                {
                    log.Error("PrepareDeliver: "+ ex);
                }
            });
        }

        public void Deliver(IInvoice[] invoices,Company _currentCompany)
        {
            var _sendmailService = IoC.Resolve<ISendEmailService>();
            var portal = ConfigurationManager.AppSettings["Portal"];
            var downloadLink = ConfigurationManager.AppSettings["downloadLink"];
            var viewLink = ConfigurationManager.AppSettings["viewLink"];
            var pdfLink = ConfigurationManager.AppSettings["pdfLink"];
            var _custService = IoC.Resolve<ICustomerService>();
            // Records to persist are gathered here and saved only after the loop, so nothing is
            // written until every invoice has been tried.
            IList<SendMail> listsendmail = new List<SendMail>();
            log.Info("start create deliver: "+DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss"));
            foreach (IInvoice inv in invoices)
            {
                
                try
                {
                    string sm_invtoken = getInvToken(inv, _currentCompany);
                    SendMail sm = _sendmailService.searchByTokenString(sm_invtoken);
                    // A record that is missing, or already built (either status not -1), is
                    // skipped. Calling Deliver again for the same invoices therefore does not
                    // rebuild them.
                    if (sm != null && sm.SmsStatus == -1 && sm.Status == -1)
                    {
                        Customer cus = _custService.SearchCusCode(inv.CusCode, _currentCompany.id);
                        if (cus != null)
                        {
                            if ((cus.DeliverMethod == (int)DeliverMethod.Email || cus.DeliverMethod == (int)DeliverMethod.EmailSMS) && !string.IsNullOrEmpty(cus.Email))
                            {
                                var subJectParams = new Dictionary<string, string> { { "$site", "Thông báo về việc phát hành Hóa đơn điện tử" }};

                                var bodyParams = new Dictionary<string, string> { 
                                  { "$company", _currentCompany.Name }, 
                                  { "$InvMonth", inv.PublishDate.Month.ToString() }, 
                                  { "$NameCustomer", cus.Name}, 
                                };
                                // $CusTaxCode is always added, as an empty string when the
                                // customer has none, so the template never shows the raw
                                // placeholder; $pdfUrl below follows the same rule.
                                if (!string.IsNullOrEmpty(cus.TaxCode))
                                {
                                    bodyParams.Add("$CusTaxCode", cus.TaxCode);
                                }
                                else
                                {
                                    bodyParams.Add("$CusTaxCode", "");
                                }
                                bodyParams.Add("$CusCode", cus.Code);
                                string fileurl = Utils.createInvoiceDownloadLink(downloadLink, inv.id.ToString(), inv.Pattern, _currentCompany.id.ToString(), cus.AccountName);
                                // The view and PDF links share one token: invoice id, pattern and
                                // company id joined by underscores, encrypted, then URL-encoded.
                                // This reads HttpContext.Current, so Deliver must run inside an
                                // HTTP request.
                                var encrypted = HttpContext.Current.Server.UrlEncode(Utils.Encrypt(inv.id.ToString() + '_' + inv.Pattern + '_' + _currentCompany.id.ToString()));
                                var invoiceLink = viewLink + encrypted;
                                bodyParams.Add("$fileUrl", fileurl);
                                if (!string.IsNullOrEmpty(pdfLink))
                                {
                                    bodyParams.Add("$pdfUrl", pdfLink + encrypted);
                                }
                                else
                                {
                                    bodyParams.Add("$pdfUrl", "");
                                }
                                
                                bodyParams.Add("$invoiceUrl", invoiceLink);
                                bodyParams.Add("$pattern", inv.Pattern);

                                bodyParams.Add("$serial", inv.Serial);
                                // Numbers are zero-padded to seven digits, so 15 becomes 0000015.
                                bodyParams.Add("$invNumber", inv.No.ToString("0000000"));
                                ProcessEmail(sm, "invoice@mailer.example", cus.Email, "MessagerMail", subJectParams, bodyParams);
                            }
                            // This check is independent of the email branch. A customer with
                            // EmailSMS and both contact fields gets both messages on the same
                            // record.
                            if ((cus.DeliverMethod == (int)DeliverMethod.SMS || cus.DeliverMethod == (int)DeliverMethod.EmailSMS) && !string.IsNullOrEmpty(cus.Phone))
                            {
                                var subJectParams = new Dictionary<string, string> { { "$phone", cus.Phone }, { "$site", "[NORLENIA#]" } };
                                var bodyParams = new Dictionary<string, string> { 
                                  { "$InvValue", inv.Amount.ToString() }, 
                                  { "$url", portal }, 
                                };
                                ProcessSMS(sm, "MessagerSMS", subJectParams, bodyParams);
                            }
                        }
                        // The record is kept for saving even when the customer is not found or has
                        // no usable channel. An exception earlier in this block skips the Add, so
                        // that record is not saved in this call.
                        listsendmail.Add(sm);
                    }
                }
                catch(Exception ex)
                {
                    log.Error("Deliver: " + ex);
                }
            }
            log.Info("end create deliver: " + DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss"));
            foreach (SendMail sm in listsendmail)
                _sendmailService.Save(sm);
            log.Info("end save deliver: " + DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss"));
            _sendmailService.CommitChanges();
            log.Info("end commit deliver: " + DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss"));
        }

        /// <summary>
        /// Returns false for any input without consulting the invoice or company.
        /// </summary>
        public bool IsAllowDeliver(IInvoice inv, Company _currentCompany)
        {
            return false;
        }

        /// <summary>
        /// SMS has a single text field, so the processed subject and body are concatenated into
        /// BodySms, and setting SmsStatus to 0 marks it built. Errors are logged and rethrown,
        /// which sends them to the per-invoice catch in Deliver.
        /// </summary>
        private void ProcessSMS(SendMail sm, string templateName, Dictionary<string, string> subjectParams, 
           Dictionary<string, string> bodyParams)
        {
            var templatePath = DetermineTemplatePath(templateName);
            try
            {
                var processedDetails = ProcessTemplate(templatePath, subjectParams, bodyParams);
                sm.BodySms = processedDetails[0]+ processedDetails[1];
                sm.GroupName = FXContext.Current.CurrentUser.GroupName;
                sm.SmsStatus = 0;
            }
            catch (Exception ex)
            {
                log.Error("Unable to process sms message", ex);
                throw;
            }
        }

        /// <summary>
        /// Copies the processed subject and body onto the record along with the sender and
        /// recipient, then sets Status to 0. Like ProcessSMS, it rethrows after logging.
        /// </summary>
        private void ProcessEmail(SendMail sm,string from,string to, string templateName, Dictionary<string, string> subjectParams,
            Dictionary<string,string> bodyParams)
        {
            var templatePath = DetermineTemplatePath(templateName);
            try
            {
                var processedDetails = ProcessTemplate(templatePath, subjectParams, bodyParams);
                sm.EmailFrom = from;
                sm.Email = to;
                sm.Subject = processedDetails[0];
                sm.Body = processedDetails[1];
                sm.CreateDate = DateTime.Now;
                sm.GroupName = FXContext.Current.CurrentUser.GroupName;
                sm.Status = 0;
            }
            catch(Exception ex)
            {
                log.Error("Unable to process email message", ex);
                throw;
            }
        }

        /// <summary>
        /// Reads the whole template file on each call and returns {subject, body}. Each section's
        /// text must sit between its markers with CRLF line breaks. Singleline lets a section span
        /// several lines. If a section is not found, its text is empty rather than an error.
        /// </summary>
        private string[] ProcessTemplate(string templatePath, Dictionary<string, string> subjectParams, Dictionary<string, string> bodyParams)
        {
            //get contents from file
            string content;
            using (StreamReader sr = new StreamReader(templatePath))
            {
                content = sr.ReadToEnd();
            }

            // Retrieves subject part of email template
            var subjectRegex = new Regex(@"\[subject\]\r\n(.*)\r\n\[\/subject\]", RegexOptions.Compiled | RegexOptions.Singleline);
            // Retrieves body part of email template
            var bodyRegex = new Regex(@"\[body\]\r\n(.*)\r\n\[/body\]", RegexOptions.Compiled | RegexOptions.Singleline);

            string subject = subjectRegex.Match(content).Groups[1].Value;
            string body = bodyRegex.Match(content).Groups[1].Value;
            subject = ReplacePlaceholdersWithValues(subjectParams, subject);
            body = ReplacePlaceholdersWithValues(bodyParams, body);
            return new string[] { subject, body };
        }

        // This function replaces one or more placeholders in the content passed
        // in with corresponding values
        private string ReplacePlaceholdersWithValues(Dictionary<string, string> parameters, string textWithPlaceholders)
        {
            var result = textWithPlaceholders;
            // Loop through and replace each tag in template with a value
            foreach (var p in parameters)
            {
                // Keys are replaced in dictionary order with ordinal, case-sensitive matching. A
                // value that itself contains a later key would be replaced too.
                result = result.Replace(p.Key, p.Value);
            }
            return result;
        }

        /// <summary>
        /// For example, MessagerMail resolves to MessagerMail.txt under the template directory. If
        /// that file does not exist, the application base directory is prefixed by plain string
        /// concatenation. A FileNotFoundException is thrown when neither path exists, and only
        /// found paths are cached.
        /// </summary>
        private string DetermineTemplatePath(string templateName)
        {
            if (templateFile.ContainsKey(templateName))
                return templateFile[templateName];
            string fileName = templateName + defaultExtension;
            var path = System.IO.Path.Combine(_templateDir, fileName);
            if (!System.IO.File.Exists(path))
                path = AppDomain.CurrentDomain.BaseDirectory + path;
            if (System.IO.File.Exists(path))
            {
                templateFile.Add(templateName, path);
                return path;
            }
            else
            {
                throw new System.IO.FileNotFoundException("Unable to find the email/sms template: " + templateName);
            }
        }
    }

}
