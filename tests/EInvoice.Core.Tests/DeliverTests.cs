/*
 * Each test publishes sample invoices for customers A, B and C of a new company under one deliver,
 * then reads the mails queued for it through Mail.Queued. C has no e-mail, so its invoice gets no
 * mail, and AssertOneAnInvoice checks the two mails that A and B get. TokenOf decrypts the tokens
 * in the mail links to show which invoice, pattern and company a link opens. The later tests also
 * ask the deliver, through IsAllowDeliver, whether an invoice may go out again.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using EInvoice.Example;
using FX.Core;
using Xunit;

namespace EInvoice.Core.Tests
{
    [Collection("db")]
    public class DeliverTests
    {
        const string Notice = "Thông báo về việc phát hành Hóa đơn điện tử";
        /// <summary>
        /// Every mail link is expected to start with this site address.
        /// </summary>
        const string Site = "http://127.0.0.1";

        /// <summary>
        /// A company as the example's setup makes it, delivering by the deliver named, with customers
        /// A and B with e-mail and C without; a sample invoice for each code given, published and
        /// delivered by the example (numbers 1, 2, ... in order).
        /// </summary>
        static (Company com, IInvoice[] invs) PublishAndDeliver(string deliver, params string[] cusCodes)
        {
            var com = Setup.CreateCompany();
            Mail.Configure(com, deliver);
            var cusSvc = IoC.Resolve<ICustomerService>();
            foreach (var c in new[] { "A", "B", "C" })
                cusSvc.CreateNew(new Customer { ComID = com.id, Code = c, Name = "Customer " + c, AccountName = com.TaxCode + c, Email = c == "C" ? null : c.ToLower() + "@" + com.TaxCode + ".example" });
            cusSvc.CommitChanges();
            var sample = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples", "invoice1.xml"));
            var files = (cusCodes.Length == 0 ? new[] { "A", "B", "C" } : cusCodes).Select((c, i) =>
            {
                var f = Path.Combine(Path.GetTempPath(), com.TaxCode + "-" + i + ".xml");
                // Only the CusCode element of the sample changes, so the invoices differ only in
                // their customer.
                File.WriteAllText(f, sample.Replace("<CusCode>" + Setup.CustomerCode + "</CusCode>", "<CusCode>" + c + "</CusCode>"));
                return f;
            }).ToArray();
            return (com, Mail.PublishAndDeliver(DatabaseFixture.Config, com, files));
        }

        /// <summary>Each of A's and B's invoices queued to its customer, with its number and links; C's skipped.</summary>
        static SendMail[] AssertOneAnInvoice(Company com, IInvoice[] invs, string from, string link)
        {
            var mails = Mail.Queued(com);
            // The first two characters of each address, in queue order, show exactly two mails, to
            // A and to B.
            Assert.Equal(new[] { "a@", "b@" }, mails.Select(m => m.Email.Substring(0, 2)));
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(from, mails[i].EmailFrom);
                Assert.Equal(Notice, mails[i].Subject);
                Assert.Contains("số " + invs[i].No.ToString("0000000"), mails[i].Body);
                Assert.Contains("href=\"" + link, mails[i].Body);
            }
            return mails;
        }

        /// <summary>The token of the link in the body, read back as the site reads it.</summary>
        static string TokenOf(string body, string link)
        {
            // Captures everything after the link up to a double quote, an ampersand or an
            // apostrophe, so token=abc" gives abc. The capture is then URL-decoded and decrypted.
            return Utils.Decrypt(HttpUtility.UrlDecode(Regex.Match(body, Regex.Escape(link) + "([^\"&']+)").Groups[1].Value));
        }

        [Fact]
        public void DefaultDeliverQueuesMailOnPublishingWithLinksTheSiteReadsBack()
        {
            var (com, invs) = PublishAndDeliver("DefaultDeliver");
            var mails = AssertOneAnInvoice(com, invs, com.Config["LabelMail"], Site + "/Email/EmailInvoiceView?token=");
            // The view token joins the invoice id, pattern and company id with underscores. The
            // download token joins them with semicolons and adds B's account name.
            Assert.Equal(invs[0].id + "_" + Setup.Pattern + "_" + com.id, TokenOf(mails[0].Body, Site + "/Email/EmailInvoiceView?token="));
            Assert.Equal(invs[1].id + ";" + Setup.Pattern + ";" + com.id + ";" + com.TaxCode + "B", TokenOf(mails[1].Body, Site + "/Email/InvoiceDownload?token="));
        }

        [Fact]
        public void SimpleDeliverFillsTheReservedMailsFromTheTemplateFile()
        {
            var (com, invs) = PublishAndDeliver("SimpleDeliver");
            AssertOneAnInvoice(com, invs, "invoice@mailer.example", "http://127.0.0.1/Email/EmailInvoiceView?token=");
            // C's invoice has no address but still has a reserved mail, found by pattern, serial,
            // number and company, and the test expects its status to be -1.
            var reserved = IoC.Resolve<ISendEmailService>().searchByTokenString(Setup.Pattern + ";" + Setup.Serial + ";" + invs[2].No + ";" + com.id);
            Assert.Equal(-1, reserved.Status);
        }

        [Fact]
        public void MergeEmailDeliverSendsOneMailAnAddressListingItsInvoices()
        {
            // Codes A, B, C, A give invoices 1 to 4. A's invoices 1 and 4 share one mail, B's
            // invoice 2 gets the other, and C's invoice 3 gets none.
            var (com, invs) = PublishAndDeliver("MergeEmailDeliver", "A", "B", "C", "A");
            var mails = Mail.Queued(com);
            Assert.Equal(2, mails.Length);
            Assert.All(mails, m => Assert.Equal(Notice, m.Subject));
            Assert.Contains("số 0000001", mails[0].Body);
            Assert.Contains("số 0000004", mails[0].Body);
            Assert.Contains("số 0000002", mails[1].Body);
            // The body is cut at invoice 4's number so the regex reads the link next to it. That
            // token holds pattern, serial and number, with no company id.
            Assert.Equal(Setup.Pattern + ";" + Setup.Serial + ";" + invs[3].No, TokenOf(mails[0].Body.Substring(mails[0].Body.IndexOf("số 0000004")), Site + "/Email/EmailInvoiceView?token="));
        }

        [Fact]
        public void ConfirmDeliverMarksEachInvoiceDeliveredSoItIsNotAllowedAgain()
        {
            var (com, invs) = PublishAndDeliver("ConfirmDeliver");
            AssertOneAnInvoice(com, invs, com.Config["LabelMail"], Site + "/Email/EmailInvoiceView?token=");
            using (new WebRequest(DatabaseFixture.Config, com, FXContext.Current.CurrentUser))
                Assert.All(invs, i => Assert.False(Mail.DeliverOf(com).IsAllowDeliver(i, com)));
        }

        [Fact]
        public void PaymentDeliverQueuesPortalLinksAndSkipsPaidInvoices()
        {
            var (com, invs) = PublishAndDeliver("PaymentDeliver", "A", "B");
            AssertOneAnInvoice(com, invs, com.Config["LabelMail"], Site + "/Email/EmailInvoiceView?token=");
            // Paid is set only on the object in memory; IsAllowDeliver then refuses that invoice
            // while the unpaid one still passes.
            invs[0].PaymentStatus = Payment.Paid;
            Assert.False(Mail.DeliverOf(com).IsAllowDeliver(invs[0], com));
            Assert.True(Mail.DeliverOf(com).IsAllowDeliver(invs[1], com));
        }
    }
}
