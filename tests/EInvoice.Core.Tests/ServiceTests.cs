using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Security;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using FX.Core;
using FX.Data;
using IdentityManagement.Service;
using IdentityManagement.WebProviders;
using Xunit;

namespace EInvoice.Core.Tests
{
    /// <summary>
    /// The services other than the invoice ones, resolved as the example registers them: each stores
    /// two or more rows and reads them back through its own query members.
    /// </summary>
    [Collection("db")]
    public class ServiceTests
    {
        private static string Unique() { return DateTime.Now.Ticks.ToString().Substring(6); }

        /// <summary>Ends the unit of work, as the end of a web request does: later reads come from the database.</summary>
        private static void NewRequest()
        {
            NHibernateSessionManager.Instance.CloseSessionOn(DatabaseFixture.Config);
        }

        private static Company NewCompany(string name, string domain = null, bool used = false)
        {
            var svc = IoC.Resolve<ICompanyService>();
            var com = new Company { Name = name, TaxCode = "03" + Unique(), Domain = domain, IsUsed = used };
            svc.CreateNew(com);
            svc.CommitChanges();
            return com;
        }

        [Fact]
        public void CompaniesConfigsAndCustomerAccounts()
        {
            var u = Unique();
            var a = NewCompany("Alpha " + u, "(alpha" + u + ".example)(www.alpha" + u + ".example)");
            var b = NewCompany("Beta " + u);
            var used = NewCompany("Gamma " + u, used: true);
            var cfg = IoC.Resolve<IConfigService>();
            cfg.CreateNew(new Config { ComID = a.id, Code = "SetDefaultCusPass", Value = "Cus#" + u });
            cfg.CreateNew(new Config { ComID = a.id, Code = "LabelMail", Value = "noreply@alpha.example" });
            cfg.CreateNew(new Config { ComID = b.id, Code = "LabelMail", Value = "noreply@beta.example" });
            cfg.CommitChanges();
            NewRequest();

            var coms = IoC.Resolve<ICompanyService>();
            int total;
            Assert.Equal(new[] { used.id, b.id, a.id }, coms.SearhByName(u, 0, 10, out total).Select(c => c.id).ToArray());
            Assert.Equal(b.id, coms.SearhByTaxcode(b.TaxCode).id);
            Assert.Null(coms.SearhByTaxcode("0000000000"));
            Assert.Equal(a.id, coms.GetByDomain("https://www.alpha" + u + ".example").id);
            Assert.Equal(2, coms.Getbykey(a.id).Config.Count);
            Assert.Equal(2, cfg.SearchAll(a.id, 0, 10, out total).Count);

            // deleting a company removes its config; one that publishes is kept
            string err;
            Assert.True(coms.DeleteCom(b.id, out err), err);
            Assert.Empty(cfg.SearchAll(b.id, 0, 0, out total));
            Assert.False(coms.DeleteCom(used.id, out err));
            NewRequest();
            Assert.Null(coms.Getbykey(b.id));
            Assert.NotNull(coms.Getbykey(used.id));

            // customers of the current company get an account with the company's default password
            IoC.Resolve<IRBACMembershipProvider>().Application.ToString();
            var com = coms.Getbykey(a.id);
            var ctx = new EInvoiceContext();
            ctx.SetCurrentCompany(com);
            FXContext.Current = ctx;
            try
            {
                var cus = IoC.Resolve<ICustomerService>();
                var c1 = new Customer { ComID = a.id, Code = "K1" + u, Name = "Buyer One", Email = "one@buyer.example", AccountName = "k1" + u };
                var c2 = new Customer { ComID = a.id, Code = "K2" + u, Name = "Buyer Two", Email = "two@buyer.example", AccountName = "k2" + u, SerialCert = "AB" + u };
                Assert.True(cus.CreateCus(c1, new Certificate(), a.id, out err), err);
                Assert.True(cus.CreateCus(c2, new Certificate { SerialCert = "AB" + u, OwnCA = "Test CA" }, a.id, out err), err);
                Assert.False(cus.CreateCus(new Customer { ComID = a.id, Code = "K1" + u, AccountName = "other" + u }, new Certificate(), a.id, out err));
                NewRequest();

                Assert.Equal(new[] { c2.id, c1.id }, cus.SearchByNameCode("buyer", null, a.id, 0, 10, out total).Select(c => c.id).ToArray());
                Assert.Equal(c2.id, Assert.Single(cus.SearchByNameCode(null, "k2" + u, a.id, 0, 0, out total)).id);
                Assert.Empty(cus.SearchByNameCode("nobody", null, a.id, 0, 10, out total));
                Assert.Equal(c1.id, cus.SearchCusCode("K1" + u, a.id).id);
                Assert.Equal(c2.id, cus.SearchUserName("k2" + u, a.id).id);
                Assert.Equal(c1.id, cus.SearchID(c1.id, a.id).id);
                Assert.Equal("two@buyer.example", cus.Email("K2" + u));
                Assert.Equal(a.id, IoC.Resolve<ICertificateService>().GetCertFromSerial("ab" + u).ComID);
                var account = IoC.Resolve<IuserService>().Query.Single(x => x.username == "k1" + u);
                Assert.Equal(FormsAuthentication.HashPasswordForStoringInConfigFile("Cus#" + u, "MD5"), account.password);

                NewRequest();
                c1.Email = "new@buyer.example";
                Assert.True(cus.UpdateCus(c1, new Certificate(), a.id, out err), err);
                Assert.True(cus.DeleteCus(c2.id, out err), err);
                NewRequest();
                Assert.Equal("new@buyer.example", IoC.Resolve<IRBACMembershipProvider>().GetUser("k1" + u, false).email);
                Assert.Null(cus.SearchCusCode("K2" + u, a.id));
                Assert.False(IoC.Resolve<IuserService>().Query.Any(x => x.username == "k2" + u));
            }
            finally
            {
                FXContext.Current = null;
            }
        }
    }
}
