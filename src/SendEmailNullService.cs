/*
 * Implements the email service contract without delivering anything: ProcessEmail returns at once
 * without sending, and DetermineTemplatePath always returns an empty string, whatever template is
 * named.
 */
using System.Collections.Generic;
using FX.Utils.EmailService;
using EInvoice.Core.IService;

namespace EInvoice.Core
{
    class SendEmailNullService : IEmailService
    {
        #region IEmailService Members

        public SendEmailNullService(ISendEmailService saveEmail, IEmailTemplateEngine templateEngine)
        {
            _saveEmail = saveEmail;
            _templateEngine = templateEngine;
        }
        private string _templateDir;
        private string _language;
        private IEmailTemplateEngine _templateEngine;
        private ISendEmailService _saveEmail; 
        private static readonly string defaultExtension = ".txt";

        /// <summary>
        /// Every argument is ignored, so a caller gets no error and no sign that the message went
        /// nowhere.
        /// </summary>
        public void ProcessEmail(  string from, string to, string templateName,
           Dictionary<string, string> subjectParams,
           Dictionary<string, string> bodyParams)
        {

        }

        public string DetermineTemplatePath( string templateName)
        {
            return "";
        }


        public string Language
        {
            set { _language = value; }
        }

        public string TemplateDir
        {
            set { _templateDir = value;}
        }

        #endregion
    }
}
