/*
 * Builds an email subject and body from a template stored in the current company's Config under
 * the key tempPath. The text between [subject]...[/subject] and between [body]...[/body] is
 * extracted, and then each parameter key in it is replaced by its value. If the key is missing or
 * its value is empty, both returned strings are empty.
 */
using FX.Core;
using FX.Utils.EmailService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EInvoice.Core
{
    public class EmailTempGetFromDBEngine : IEmailTemplateEngine
    {
        public string[] ProcessTemplate(string tempPath, Dictionary<string, string> subjectParams, Dictionary<string, string> bodyParams)
        {
            string tempConfig = "";
            EInvoiceContext ctx = (EInvoiceContext)FXContext.Current;
            EInvoice.Core.Domain.Company cur = ctx.CurrentCompany;
            if (cur.Config.Keys.Contains(tempPath)) tempConfig = cur.Config[tempPath].ToString();

            string email = "";
            if (!string.IsNullOrEmpty(tempConfig))
            {
                email = tempConfig;
            }
            Regex r = new Regex(@"\[subject\](.*)\[\/subject\]", RegexOptions.Compiled | RegexOptions.Singleline);
            Regex rM = new Regex(@"\[body\](.*)\[/body\]", RegexOptions.Compiled | RegexOptions.Singleline);

            // A missing tag pair gives an empty group value rather than an exception. Singleline
            // lets the greedy .* span line breaks.
            var subject = r.Match(email).Groups[1].Value;
            var body = rM.Match(email).Groups[1].Value;

            subject = ReplacePlaceholdersWithValues(subjectParams, subject);
            body = ReplacePlaceholdersWithValues(bodyParams, body);

            return new[] { subject, body };
        }

        private string ReplacePlaceholdersWithValues(Dictionary<string, string> parameters, string textWithPlaceholders)
        {
            var view = textWithPlaceholders;

            // Process the collection
            foreach (var item in parameters)
            {
                // This is literal substitution in dictionary order, so a key that is a prefix of
                // another key, such as $pdf within $pdfUrl, can rewrite part of the longer one.
                view = view.Replace(item.Key, item.Value);
            }
            return view;
        }

    }

}
