// Stands in for the FX framework's FX.Utils.EmailService contracts (outside code that cannot be
// had); their members are those that EInvoice.Core's SendEmailDBService, SendEmailNullService and
// EmailTempGetFromDBEngine implement.
using System.Collections.Generic;

namespace FX.Utils.EmailService
{
    public interface IEmailService
    {
        /// <summary>Builds the message from the named template and the parameters and sends (or queues) it.</summary>
        void ProcessEmail(string from, string to, string templateName,
            Dictionary<string, string> subjectParams, Dictionary<string, string> bodyParams);
        string DetermineTemplatePath(string templateName);
        string Language { set; }
        string TemplateDir { set; }
    }

    public interface IEmailTemplateEngine
    {
        /// <summary>Returns { subject, body } of the template filled in with the parameters.</summary>
        string[] ProcessTemplate(string tempPath, Dictionary<string, string> subjectParams, Dictionary<string, string> bodyParams);
    }
}
