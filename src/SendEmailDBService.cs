/*
 * Turns an email template, together with subject and body parameters, into a SendMail record and
 * hands it to a storage service instead of sending it. ProcessEmail picks the template reference
 * and lets the template engine render the subject and body. It then saves the record with status
 * 0, grouped under the current company's id. DetermineTemplatePath resolves a name to a file under
 * the template directory, so TemplateDir, and optionally Language, must be set before it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FX.Utils.EmailService;
using EInvoice.Core.IService;
using EInvoice.Core.Domain;
using FX.Core;
using System.IO;
using System.Net.Mail;
using log4net;

namespace EInvoice.Core
{
    class SendEmailDBService : IEmailService
    {
        static readonly ILog log = LogManager.GetLogger(typeof(SendEmailDBService));

        private string _templateDir;
        private string _language;
        private IEmailTemplateEngine _templateEngine;
        private ISendEmailService _saveEmail;
        private static readonly string defaultExtension = ".txt";

        public SendEmailDBService(ISendEmailService saveEmail, IEmailTemplateEngine templateEngine)
        {
            _saveEmail = saveEmail;
            _templateEngine = templateEngine;
        }

        public void ProcessEmail(string from, string to, string templateName, Dictionary<string, string> subjectParams, Dictionary<string, string> bodyParams)
        {
            EInvoiceContext context = (EInvoiceContext)FXContext.Current;
            var com = context.CurrentCompany;
            string templatepath = "";
            // A name that is a key in the company's Config goes to the engine unchanged; any other
            // name is resolved to a file. A missing file throws here, outside the try, so that
            // failure is not logged.
            if (com.Config.Keys.Contains(templateName))
                templatepath = templateName;
            else
                templatepath = this.DetermineTemplatePath(templateName);
            try
            {
                // The engine's result is read as the subject at index 0 and the body at index 1.
                string[] email = _templateEngine.ProcessTemplate(templatepath, subjectParams, bodyParams);
                SendMail send = new SendMail();
                    send.EmailFrom = from;
                    send.Email = to;
                    send.Subject = email[0];
                    send.Body = email[1];
                    send.CreateDate = DateTime.Now;
                    send.Status = 0;
                    send.GroupName = com.id.ToString();
                _saveEmail.Save(send);
            }
            catch (Exception ex)
            {
                log.Error("Unable to process email message", ex);
                // A bare throw keeps the original stack trace after logging.
                throw;
            }
        }

        public string DetermineTemplatePath(string templateName)
        {

            string fileName = templateName + defaultExtension;
            if (_language != null)
            {
                // With Language VI and the name Welcome, this first tries Welcome.vi.txt. The
                // localized file gets no base-directory fallback.
                string withLocale = templateName + "." + _language.ToLower() + defaultExtension;
                string f = Path.Combine(_templateDir, withLocale);
                if (File.Exists(f))
                {
                    return f;
                }
            }
            string p = Path.Combine(_templateDir, fileName);
            // The retry prepends the application base directory by plain string concatenation,
            // which only helps when _templateDir is a relative path.
            if (!File.Exists(p))
                p = AppDomain.CurrentDomain.BaseDirectory + p;
            if (File.Exists(p))
            {
                return p;
            }
            throw new FileNotFoundException("Unable to find the email template: " + templateName);
        }

        public string Language
        {
            set { _language = value; }
        }

        public string TemplateDir
        {
            set { _templateDir = value; }
        }
    }
}
