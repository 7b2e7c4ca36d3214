using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using EInvoice.Core.ServiceImp;
using EInvoice.Example;
using FX.Core;
using IdentityManagement.Domain;
using Xunit;

namespace EInvoice.Core.Tests
{
    [Collection("db")]
    public class DeliverTests
    {
        const string Notice = "Thông báo về việc phát hành Hóa đơn điện tử";

        /// <summary>
        /// A company delivering by the deliver named (null: the registered one), its mail settings
        /// as the example writes them, customers A and B with e-mail and C without, an invoice
        /// numbered 1, 2, ... for each code given; then PrepareDeliver (as Launcher does on
        /// publishing) and the example's Deliver, in one request to the site.
        /// </summary>
        static (Company com, IInvoice[] invs, string site) DeliverAll(string deliver, params string[] cusCodes)
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 10), site = "http://" + tag + ".einvoice.example";
            var comSvc = IoC.Resolve<ICompanyService>();
            var com = comSvc.CreateNew(new Company { Name = "Deliver " + tag, TaxCode = tag, Email = "hoadon@" + tag + ".example" });
            comSvc.CommitChanges();
            var cfg = IoC.Resolve<IConfigService>();
            cfg.CreateNew(new Config { ComID = com.id, Code = "PublishDomain", Value = site });
            cfg.CommitChanges();
            comSvc.UnbindSession(com);
            com = comSvc.Getbykey(com.id);
            Mail.Configure(com, deliver);
            var cusSvc = IoC.Resolve<ICustomerService>();
            foreach (var c in new[] { "A", "B", "C" })
                cusSvc.CreateNew(new Customer { ComID = com.id, Code = c, Name = "Customer " + c, AccountName = tag + c, Email = c == "C" ? null : c.ToLower() + "@" + tag + ".example" });
            cusSvc.CommitChanges();
            var invSvc = IoC.Resolve<InvoiceVATService>();
            var invs = (cusCodes.Length == 0 ? new[] { "A", "B", "C" } : cusCodes).Select((c, i) => invSvc.CreateNew(new InvoiceVAT
            {
                ComID = com.id, Pattern = "01GTKT0/001", Serial = "AA/26E", No = i + 1, CusCode = c, CusName = "Customer " + c,
                Fkey = tag + i, ArisingDate = DateTime.Today, PublishDate = DateTime.Today, KindOfService = "12/2026", Status = InvoiceStatus.SignedInv
            })).ToArray();
            invSvc.CommitChanges();
            using (new WebRequest(DatabaseFixture.Config, com, new user { username = "admin" + tag, GroupName = com.id.ToString() }))
            {
                Mail.DeliverOf(com).PrepareDeliver(invs, com);
                Mail.Deliver(com, invs);
            }
            return (com, invs, site);
        }

        static SendMail[] Queued(Company com)
        {
            var svc = IoC.Resolve<ISendEmailService>();
            return svc.Query.Where(m => m.GroupName == com.id.ToString() && m.Status == 0).OrderBy(m => m.Email).ToArray();
        }

        /// <summary>Each of A's and B's invoices queued to its customer, with its number and links; C's skipped.</summary>
        static SendMail[] AssertOneAnInvoice(Company com, IInvoice[] invs, string from, string link)
        {
            var mails = Queued(com);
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

        static string TokenOf(string body, string link)
        {
            return Utils.Decrypt(HttpUtility.UrlDecode(Regex.Match(body, Regex.Escape(link) + "([^\"&']+)").Groups[1].Value));
        }

        [Fact]
        public void DefaultDeliverQueuesMailOnPrepareWithLinksTheSiteReadsBack()
        {
            var (com, invs, site) = DeliverAll(null);
            var mails = AssertOneAnInvoice(com, invs, com.Email, site + "/Email/EmailInvoiceView?token=");
            Assert.Equal(invs[0].id + "_01GTKT0/001_" + com.id, TokenOf(mails[0].Body, site + "/Email/EmailInvoiceView?token="));
            Assert.Equal(invs[1].id + ";01GTKT0/001;" + com.id + ";" + com.TaxCode + "B", TokenOf(mails[1].Body, site + "/Email/InvoiceDownload?token="));
        }

        [Fact]
        public void SimpleDeliverFillsTheReservedMailsFromTheTemplateFile()
        {
            var (com, invs, _) = DeliverAll("EInvoice.Core.Launching.SimpleDeliver");
            AssertOneAnInvoice(com, invs, "invoice@mailer.example", "http://127.0.0.1/Email/EmailInvoiceView?token=");
            var reserved = IoC.Resolve<ISendEmailService>().searchByTokenString("01GTKT0/001;AA/26E;3;" + com.id);
            Assert.Equal(-1, reserved.Status);
        }

        [Fact]
        public void MergeEmailDeliverSendsOneMailAnAddressListingItsInvoices()
        {
            var (com, invs, site) = DeliverAll("EInvoice.Core.Launching.MergeEmailDeliver", "A", "B", "C", "A");
            var mails = Queued(com);
            Assert.Equal(2, mails.Length);
            Assert.All(mails, m => Assert.Equal(Notice, m.Subject));
            Assert.Contains("số 0000001", mails[0].Body);
            Assert.Contains("số 0000004", mails[0].Body);
            Assert.Contains("số 0000002", mails[1].Body);
            Assert.Equal("01GTKT0/001;AA/26E;4", TokenOf(mails[0].Body.Substring(mails[0].Body.IndexOf("số 0000004")), site + "/Email/EmailInvoiceView?token="));
        }

        [Fact]
        public void ConfirmDeliverMarksEachInvoiceDeliveredSoItIsNotAllowedAgain()
        {
            var (com, invs, site) = DeliverAll("EInvoice.Core.Launching.ConfirmDeliver");
            AssertOneAnInvoice(com, invs, com.Email, site + "/Email/EmailInvoiceView?token=");
            var deliver = Mail.DeliverOf(com);
            Assert.All(invs, i => Assert.False(deliver.IsAllowDeliver(i, com)));
        }

        [Fact]
        public void PaymentDeliverQueuesPortalLinksAndSkipsPaidInvoices()
        {
            var (com, invs, site) = DeliverAll("EInvoice.Core.Launching.PaymentDeliver", "A", "B");
            AssertOneAnInvoice(com, invs, com.Email, site + "/Email/EmailInvoiceView?token=");
            invs[0].PaymentStatus = Payment.Paid;
            Assert.False(Mail.DeliverOf(com).IsAllowDeliver(invs[0], com));
            Assert.True(Mail.DeliverOf(com).IsAllowDeliver(invs[1], com));
        }
    }
}
