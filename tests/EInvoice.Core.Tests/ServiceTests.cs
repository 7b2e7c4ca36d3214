/*
 * Runs the non-invoice services of the core assembly against the database: companies and configs,
 * customers and their accounts, templates, registrations, decisions, publish notices and ranges,
 * certificates and key stores, catalogue data, upload transactions, business logs, certify and
 * deliver rows, and export invoices. Each test names its rows with a tick-based suffix so that
 * repeated runs on one database keep apart. It commits, then calls NewRequest so the query members
 * read back from the database. Tests that need a current company set the static FXContext.Current
 * and reset it to null in finally. The last test resolves each public service class through IoC.
 */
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
        /// <summary>
        /// The tick count as text without its first six digits. This is a long, run-specific suffix
        /// for names, codes and tax codes.
        /// </summary>
        private static string Unique() { return DateTime.Now.Ticks.ToString().Substring(6); }

        /// <summary>Ends the unit of work, as the end of a web request does: later reads come from the database.</summary>
        private static void NewRequest()
        {
            NHibernateSessionManager.Instance.CloseSessionOn(DatabaseFixture.Config);
        }

        /// <summary>
        /// Creates and commits the company at once, so its id is set for the rows that refer to it.
        /// The tax code is "03" plus the suffix.
        /// </summary>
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
            // Domain holds host names in parentheses. GetByDomain below finds this company from a
            // full URL of the www host.
            var a = NewCompany("Alpha " + u, "(alpha" + u + ".example)(www.alpha" + u + ".example)");
            var b = NewCompany("Beta " + u);
            // A company marked as used, which DeleteCom must refuse to delete.
            var used = NewCompany("Gamma " + u, used: true);
            var cfg = IoC.Resolve<IConfigService>();
            cfg.CreateNew(new Config { ComID = a.id, Code = "SetDefaultCusPass", Value = "Cus#" + u });
            cfg.CreateNew(new Config { ComID = a.id, Code = "LabelMail", Value = "noreply@alpha.example" });
            cfg.CreateNew(new Config { ComID = b.id, Code = "LabelMail", Value = "noreply@beta.example" });
            cfg.CommitChanges();
            // Ends the request so that the searches below read committed rows.
            NewRequest();

            var coms = IoC.Resolve<ICompanyService>();
            int total;
            // A search on the shared suffix finds all three companies, in reverse order of
            // creation.
            Assert.Equal(new[] { used.id, b.id, a.id }, coms.SearhByName(u, 0, 10, out total).Select(c => c.id).ToArray());
            Assert.Equal(b.id, coms.SearhByTaxcode(b.TaxCode).id);
            // An unknown tax code gives null rather than throwing.
            Assert.Null(coms.SearhByTaxcode("0000000000"));
            Assert.Equal(a.id, coms.GetByDomain("https://www.alpha" + u + ".example").id);
            // Alpha's two config rows are reached both through the company and through the config
            // search.
            Assert.Equal(2, coms.Getbykey(a.id).Config.Count);
            Assert.Equal(2, cfg.SearchAll(a.id, 0, 10, out total).Count);

            // deleting a company removes its config; one that publishes is kept
            string err;
            Assert.True(coms.DeleteCom(b.id, out err), err);
            // The deleted company's configs are gone at once, even before a new request; a page
            // size of 0 still returns rows.
            Assert.Empty(cfg.SearchAll(b.id, 0, 0, out total));
            // The used company is refused, and it can still be loaded after the new request.
            Assert.False(coms.DeleteCom(used.id, out err));
            NewRequest();
            Assert.Null(coms.Getbykey(b.id));
            Assert.NotNull(coms.Getbykey(used.id));

            // customers of the current company get an account with the company's default password
            IoC.Resolve<IRBACMembershipProvider>().Application.ToString();
            var com = coms.Getbykey(a.id);
            var ctx = new EInvoiceContext();
            ctx.SetCurrentCompany(com);
            // The customer calls below run with company a as the current company. It is cleared in
            // finally.
            FXContext.Current = ctx;
            try
            {
                var cus = IoC.Resolve<ICustomerService>();
                var c1 = new Customer { ComID = a.id, Code = "K1" + u, Name = "Buyer One", Email = "one@buyer.example", AccountName = "k1" + u };
                var c2 = new Customer { ComID = a.id, Code = "K2" + u, Name = "Buyer Two", Email = "two@buyer.example", AccountName = "k2" + u, SerialCert = "AB" + u };
                // c1 has no certificate serial. c2's certificate gets serial AB plus the suffix,
                // which GetCertFromSerial later resolves to company a.
                Assert.True(cus.CreateCus(c1, new Certificate(), a.id, out err), err);
                Assert.True(cus.CreateCus(c2, new Certificate { SerialCert = "AB" + u, OwnCA = "Test CA" }, a.id, out err), err);
                // A second customer with the code K1 in the same company is refused.
                Assert.False(cus.CreateCus(new Customer { ComID = a.id, Code = "K1" + u, AccountName = "other" + u }, new Certificate(), a.id, out err));
                // a refused customer leaves no transaction open: the request's later changes are kept
                cfg.CreateNew(new Config { ComID = a.id, Code = "Kept", Value = u });
                cfg.CommitChanges();
                NewRequest();
                // Three configs: the two made earlier plus Kept. The refused create did not roll
                // back the later commit.
                Assert.Equal(3, cfg.SearchAll(a.id, 0, 10, out total).Count);

                // Name search ignores case ("buyer" finds "Buyer One") and returns c2 before c1,
                // newest first.
                Assert.Equal(new[] { c2.id, c1.id }, cus.SearchByNameCode("buyer", null, a.id, 0, 10, out total).Select(c => c.id).ToArray());
                // Search by account name alone; a page size of 0 still returns the match.
                Assert.Equal(c2.id, Assert.Single(cus.SearchByNameCode(null, "k2" + u, a.id, 0, 0, out total)).id);
                Assert.Empty(cus.SearchByNameCode("nobody", null, a.id, 0, 10, out total));
                Assert.Equal(c1.id, cus.SearchCusCode("K1" + u, a.id).id);
                Assert.Equal(c2.id, cus.SearchUserName("k2" + u, a.id).id);
                Assert.Equal(c1.id, cus.SearchID(c1.id, a.id).id);
                // Email is looked up by customer code only, with no company given.
                Assert.Equal("two@buyer.example", cus.Email("K2" + u));
                // Serial lookup ignores case: "ab" finds the certificate stored as "AB".
                Assert.Equal(a.id, IoC.Resolve<ICertificateService>().GetCertFromSerial("ab" + u).ComID);
                var account = IoC.Resolve<IuserService>().Query.Single(x => x.username == "k1" + u);
                // The new account's password is the MD5 hash, in FormsAuthentication's form, of
                // company a's SetDefaultCusPass value.
                Assert.Equal(FormsAuthentication.HashPasswordForStoringInConfigFile("Cus#" + u, "MD5"), account.password);

                NewRequest();
                c1.Email = "new@buyer.example";
                // c1 is an object from the closed session. The update still applies, and the new
                // email reaches the customer's user account.
                Assert.True(cus.UpdateCus(c1, new Certificate(), a.id, out err), err);
                Assert.True(cus.DeleteCus(c2.id, out err), err);
                NewRequest();
                Assert.Equal("new@buyer.example", IoC.Resolve<IRBACMembershipProvider>().GetUser("k1" + u, false).email);
                Assert.Null(cus.SearchCusCode("K2" + u, a.id));
                // Deleting c2 also removes its user account.
                Assert.False(IoC.Resolve<IuserService>().Query.Any(x => x.username == "k2" + u));
            }
            finally
            {
                // Reset even on failure, so later tests in the collection do not run under this
                // company.
                FXContext.Current = null;
            }
        }

        /// <summary>
        /// Builds one range of a registration. The serial is the prefix plus suffix 24 and reads
        /// back as, say, AA/24E. Numbers run from..to with Quantity to − from + 1 (1..50 gives 50).
        /// It is valid from yesterday for a year and carries one seller template row.
        /// </summary>
        private static PublishInvoice Range(RegisterTemp reg, string prefix, decimal from, decimal to)
        {
            return new PublishInvoice
            {
                RegisterID = reg.Id, RegisterName = reg.Name, InvSerialPrefix = prefix, InvSerialSuffix = "24", FromNo = from, ToNo = to,
                Quantity = to - from + 1, StartDate = DateTime.Today.AddDays(-1), EndDate = DateTime.Today.AddYears(1),
                PubTemp = new List<PublishTemp> { new PublishTemp { ComName = "Seller", ComTaxCode = "0100000009" } }
            };
        }

        [Fact]
        public void TemplatesRegistrationsDecisionsAndPublishedRanges()
        {
            var u = Unique();
            // The last six digits of the suffix serve as a category id shared by both templates
            // and both registrations. The category queries then see only this test's rows.
            var cat = int.Parse(u.Substring(u.Length - 6));
            var com = NewCompany("Publisher " + u);
            var temps = IoC.Resolve<IInvTemplateService>();
            var t1 = new InvTemplate { TemplateName = "VAT" + u, InvCateID = cat };
            var t2 = new InvTemplate { TemplateName = "Sale" + u, InvCateID = cat };
            temps.CreateNew(t1);
            temps.CreateNew(t2);
            var regs = IoC.Resolve<IRegisterTempService>();
            // Two registrations of the company with pattern orders 1 and 2, each tied to one of
            // the templates.
            var r1 = new RegisterTemp { ComId = com.id, InvCateID = cat, PatternOrder = 1, InvPattern = "01GTKT0/001", Name = "VAT", NameInvoice = "VAT INVOICE", InvoiceTemp = t1 };
            var r2 = new RegisterTemp { ComId = com.id, InvCateID = cat, PatternOrder = 2, InvPattern = "02GTTT0/001", Name = "Sale", NameInvoice = "SALE INVOICE", InvoiceTemp = t2 };
            regs.CreateNew(r1);
            regs.CreateNew(r2);
            regs.CommitChanges();
            var decisions = IoC.Resolve<IDecisionService>();
            var d1 = new Decision { ComID = com.id };
            var d2 = new Decision { ComID = com.id };
            decisions.CreateNew(d1);
            decisions.CreateNew(d2);
            string err;
            // d1 is sent and d2 approved; their statuses let SearhByName filter them below.
            Assert.True(decisions.SendDecision(d1, out err), err);
            Assert.True(decisions.ApproveDecision(d2, out err), err);
            NewRequest();

            int total;
            // Template lookup by name ignores case.
            Assert.Equal(t1.Id, temps.GetByName("vat" + u).Id);
            Assert.Equal(t2.Id, Assert.Single(temps.SearchInvTemp("sale" + u, cat, 0, 10, out total)).Id);
            Assert.Equal(2, temps.GetTempOfCate(cat).Count);
            // SearchLQ is not on the interface, hence the cast to the implementation class.
            Assert.Equal(2, ((EInvoice.Core.ServiceImp.InvTemplateService)temps).SearchLQ(null, cat).Count());
            Assert.Equal(2, temps.GetAllInvTemp(0, 2, out total).Count);
            Assert.Equal(t2.Id, temps.GetByPattern("02GTTT0/001", com.id).Id);
            // A pattern with no registration gives null.
            Assert.Null(temps.GetByPattern("03XKNB0/001", com.id));
            Assert.Equal("SALE INVOICE", regs.SeachNameInv("02GTTT0/001", com.id));
            Assert.Equal(r1.Id, Assert.Single(regs.GetRegOfInvTemp("VAT" + u)).Id);
            // The highest pattern order within the category and company, which is 2.
            Assert.Equal(2m, regs.GetMaxPatternOrder(cat, com.id));
            // GetReg matches order and pattern prefix together: order 1 with 01GTKT0 finds r1, and
            // order 2 with the same prefix finds nothing.
            Assert.Equal(r1.Id, regs.GetReg(com.id, 1, "01GTKT0").Id);
            Assert.Null(regs.GetReg(com.id, 2, "01GTKT0"));
            // The paged list comes newest first.
            Assert.Equal(new[] { r2.Id, r1.Id }, regs.GetRegPageList(com.id, 10, 0).Select(r => r.Id).ToArray());
            Assert.Equal(r2.Id, regs.GetbyPattern("02GTTT0/001", com.id).Id);
            // -1 takes any status and gives d2 then d1. Status 1 finds only the sent d1, and
            // status 0 finds none.
            Assert.Equal(new[] { d2.id, d1.id }, decisions.SearhByName(com.id, -1, 0, 10, out total).Select(d => d.id).ToArray());
            Assert.Equal(d1.id, Assert.Single(decisions.SearhByName(com.id, 1, 0, 10, out total)).id);
            Assert.Empty(decisions.SearhByName(com.id, 0, 0, 10, out total));

            // a notice with two ranges is sent, approved under the current company, and then kept
            var pubs = IoC.Resolve<IPublishService>();
            var ranges = IoC.Resolve<IPublishInvoiceService>();
            var pub = new Publish { ComID = com.id };
            // A notice with no ranges is refused. NewRequest follows so that the retry with the
            // same object starts on a fresh session.
            Assert.False(pubs.CreateNew(pub, new List<PublishInvoice>(), out err));
            NewRequest();
            // Ranges 1..50 of r1 under prefix AA and 1..20 of r2 under prefix AB.
            Assert.True(pubs.CreateNew(pub, new List<PublishInvoice> { Range(r1, "AA", 1, 50), Range(r2, "AB", 1, 20) }, out err), err);
            Assert.True(pubs.SendforApprove(pub, out err), err);
            var later = new Publish { ComID = com.id };
            // A later notice for r1 lists 101..150 before 51..100; its approval is refused below.
            Assert.True(pubs.CreateNew(later, new List<PublishInvoice> { Range(r1, "AA", 101, 150), Range(r1, "AA", 51, 100) }, out err), err);
            NewRequest();
            var ctx = new EInvoiceContext();
            ctx.SetCurrentCompany(com);
            FXContext.Current = ctx;
            try
            {
                // The notice is reloaded in the new session and approved with com as the current
                // company.
                Assert.True(pubs.Approve(pubs.Getbykey(pub.id), out err), err);
                // a range may not be approved while one of the same serial starts lower
                Assert.False(pubs.Approve(pubs.Getbykey(later.id), out err));
            }
            finally { FXContext.Current = null; }
            NewRequest();
            // Status 2 with dates from today finds only the approved notice, now InUse. -1 over
            // all dates finds both.
            Assert.Equal(PublishStatus.InUse, Assert.Single(pubs.SearchByDate(com.id, DateTime.Today, DateTime.MaxValue, 2, 0, 10, out total)).Status);
            Assert.Equal(2, pubs.SearchByDate(com.id, DateTime.MinValue, DateTime.MaxValue, -1, 0, 0, out total).Count);
            // The approved notice cannot be deleted, but the refused later one can.
            Assert.False(pubs.DeletePub(pub.id, out err));
            Assert.True(pubs.DeletePub(later.id, out err), err);
            NewRequest();
            Assert.Null(pubs.Getbykey(later.id));
            // Both ranges of the kept notice still have their seller template rows after the other
            // notice is deleted.
            Assert.Equal(2, IoC.Resolve<IPublishTempService>().Query.Count(t => t.ComName == "Seller" && ranges.Query.Any(r => r.PublishID == pub.id && r.PubTemp.Contains(t))));

            // Only the approved AA range's serial is listed for the first pattern.
            Assert.Equal(new[] { "AA/24E" }, ranges.GetSerialByPatter("01GTKT0/001", com.id).ToArray());
            var aa = ranges.CurrentPubInv(com.id, "01GTKT0/001", "AA/24E");
            // Nothing has been issued yet: CurrentNo 0 of ToNo 50.
            Assert.Equal(new[] { 0m, 50m }, new[] { aa.CurrentNo, aa.ToNo });
            // With the extra argument 1, the same range is found.
            Assert.Equal(aa.id, ranges.CurrentPubInv(com.id, "01GTKT0/001", "AA/24E", 1).id);
            Assert.Equal(r2.Id, ranges.GetCurrentRegTemp(com.id, "02GTTT0/001", "AB/24E").Id);
            Assert.Equal("VAT INVOICE", ranges.GetInvName(com.id, "01GTKT0/001", null));
            Assert.Equal(2, ranges.LstByPattern(com.id, 1).Count);
            Assert.Equal(new[] { "AB/24E" }, ranges.LstBySerial(com.id, "02GTTT0/001", 0).ToArray());
            Assert.Equal(aa.id, Assert.Single(ranges.GetPubOfReg(r1.Id, com.id)).id);
            Assert.Equal(2, ranges.GetPublishedPub(cat, com.id).Count);
            Assert.Equal(aa.id, ranges.GetPub(com.id, "01GTKT0/001", 1, 50, "AA/24E").id);
            // No approved range 51..100 exists, since the later notice was refused and then
            // deleted.
            Assert.Null(ranges.GetPub(com.id, "01GTKT0/001", 51, 100, "AA/24E"));
            Assert.Equal(aa.id, Assert.Single(ranges.GetbyPattern(com.id, "01GTKT0/001", 1, 2)).id);
            Assert.Equal(aa.id, Assert.Single(ranges.PublishByPattern(com.id, "01GTKT0/001", 1)).id);
            // without status values too, only this company's ranges, though another company has the pattern
            EInvoice.Example.Setup.CreateCompany(toNo: 5);
            Assert.Equal(aa.id, Assert.Single(ranges.GetbyPattern(com.id, "01GTKT0/001")).id);
            Assert.Equal(aa.id, Assert.Single(ranges.PublishByPattern(com.id, "01GTKT0/001")).id);
            // Both approved ranges start yesterday, inside the searched dates.
            Assert.Equal(2, ranges.SeachPubInvInfo(null, null, DateTime.Today.AddDays(-1), DateTime.Today, com.id, 0, 10, out total).Count);
        }

        [Fact]
        public void CertificatesAndKeyStores()
        {
            var u = Unique();
            var a = NewCompany("Keys A " + u);
            var b = NewCompany("Keys B " + u);
            var certs = IoC.Resolve<ICertificateService>();
            var keys = IoC.Resolve<IKeyStoresService>();
            string err;
            // Company a's key store comes with a full certificate, and b's with an empty one.
            Assert.True(keys.CreateKeyStore(new KeyStores { ComID = a.id, Type = 1, SerialCert = "5A" + u, Password = "p" },
                new Certificate { ComID = a.id, SerialCert = "5A" + u, OwnCA = "Alpha CA", ValidFrom = DateTime.Today, ValidTo = DateTime.Today.AddYears(1) }, out err), err);
            Assert.True(keys.CreateKeyStore(new KeyStores { ComID = b.id, Type = 1, SerialCert = "5B" + u }, new Certificate(), out err), err);
            // A key store with no serial is refused.
            Assert.False(keys.CreateKeyStore(new KeyStores { ComID = a.id }, new Certificate(), out err));
            NewRequest();
            var ka = Assert.Single(keys.GetKeyStoreByComID(a.id));
            ka.Type = 2;
            // Updating with certificate serial 6A adds a second certificate for company a; 5A
            // stays, as LstCer shows below.
            Assert.True(keys.UpdateKeyStore(ka, new Certificate { ComID = a.id, SerialCert = "6A" + u, Cert = "MIIB", OwnCA = "Other CA", ValidFrom = DateTime.Today, ValidTo = DateTime.Today.AddYears(1) }, out err), err);
            NewRequest();

            // SearhByComLq takes the company id as text. It finds a's single key store with the
            // type changed to 2.
            Assert.Equal(2, Assert.Single(keys.SearhByComLq(a.id.ToString()).ToList()).Type);
            Assert.Equal("5B" + u, Assert.Single(keys.GetKeyStoreByComID(b.id)).SerialCert);
            int total;
            // Newest certificate first. The filter "other" finds only 6A, whose issuer is Other
            // CA.
            Assert.Equal(new[] { "6A" + u, "5A" + u }, certs.LstCer(null, a.id, 0, 10, out total).Select(c => c.SerialCert).ToArray());
            Assert.Equal("6A" + u, Assert.Single(certs.LstCer("other", a.id, 0, 10, out total)).SerialCert);
            // b's empty certificate was not stored, so b lists none.
            Assert.Empty(certs.LstCer(null, b.id, 0, 10, out total));
            Assert.Equal(a.id, certs.GetCertFromSerial("5a" + u).ComID);
            Assert.Null(certs.GetCertFromSerial("FFFF" + u));
            // Lookup takes the whole serial: "A" plus the suffix, which is only the tail of 5A's
            // serial, finds nothing.
            Assert.Null(certs.GetCertFromSerial("A" + u));
        }

        [Fact]
        public void ProductsCategoriesMenusLinksAndTaxAuthorities()
        {
            var u = Unique();
            var com = NewCompany("Catalogue " + u);
            var products = IoC.Resolve<IProductsService>();
            products.CreateNew(new Products { ComID = com.id, Code = "PEN", NameProduct = "Blue pen", Price = 5000, Unit = "pc" });
            products.CreateNew(new Products { ComID = com.id, Code = "INK", NameProduct = "Black ink", Price = 20000, Unit = "box" });
            var cats = IoC.Resolve<IInvCategoryService>();
            cats.CreateNew(new InvCategory { Name = "VAT " + u, InvPattern = "01GTKT" });
            cats.CreateNew(new InvCategory { Name = "Sale " + u, InvPattern = "02GTTT" });
            var menus = IoC.Resolve<IMenusService>();
            var root = new Menu { ComID = com.id, Name = "Invoices", Priority = 1 };
            menus.CreateNew(root);
            menus.CommitChanges();
            // root was committed first so that its Id exists for the children.
            menus.CreateNew(new Menu { ComID = com.id, ParentId = root.Id, Name = "Create", Priority = 2 });
            menus.CreateNew(new Menu { ComID = com.id, ParentId = root.Id, Name = "Search", Priority = 1 });
            var links = IoC.Resolve<INavigateLinkService>();
            links.CreateNew(new NavigateLink { Name = "Home " + u, NavigateUrl = "/" });
            links.CreateNew(new NavigateLink { Name = "Help " + u, NavigateUrl = "/help" });
            var taxes = IoC.Resolve<ITaxAuthorityService>();
            taxes.CreateNew(new TaxAuthority { Code = "A" + u, Name = "Tax office North " + u, Visible = true });
            taxes.CreateNew(new TaxAuthority { Code = "B" + u, Name = "Tax office South " + u, Visible = true });
            taxes.CommitChanges();
            NewRequest();

            int total;
            // INK, made second, comes before PEN.
            Assert.Equal(new[] { "INK", "PEN" }, products.GetAllProduct(com.id, 0, 10, out total).Select(p => p.Code).ToArray());
            Assert.Equal("PEN", Assert.Single(products.SearchByNameCode("blue", null, com.id, 0, 10, out total)).Code);
            Assert.Empty(products.SearchByNameCode(null, "XYZ", com.id, 0, 0, out total));
            Assert.Equal(2, cats.Query.Count(c => c.Name.EndsWith(" " + u)));
            // Search, made after Create and with the lower priority, comes first among root's
            // children.
            Assert.Equal(new[] { "Search", "Create" }, menus.GetbyCompany(com.id, root.Id, 0, 10, out total).Select(m => m.Name).ToArray());
            // With the last flag set, the count of 3 includes root along with its two children.
            Assert.Equal(3, menus.GetbyCompany(com.id, root.Id, 0, 0, out total, true).Count);
            Assert.Equal(root.Id, Assert.Single(menus.GetParent(com.id)).Id);
            Assert.Equal(2, menus.Getbykey(root.Id).ChildMenus.Count);
            Assert.Equal(new[] { "Help " + u, "Home " + u }, links.GetbyName(u, 0, 10, out total).Select(l => l.Name).ToArray());
            Assert.Empty(links.GetbyName("Nowhere " + u, 0, 10, out total));
            Assert.Equal("A" + u, Assert.Single(taxes.SearchByName("north " + u, 0, 10, out total)).Code);
            // -1 and 0 as paging still return both offices.
            Assert.Equal(2, taxes.SearchByName(u, -1, 0, out total).Count);
            // Takes the company id and removes all of that company's menus.
            Assert.True(menus.Delete(com.id));
            NewRequest();
            Assert.Empty(menus.GetbyCompany(com.id, 0, 0, 0, out total));
        }

        [Fact]
        public void TransactionsPaymentTransactionsAndCustomQueries()
        {
            var u = Unique();
            var com = NewCompany("Uploads " + u);
            var trans = IoC.Resolve<ITransactionService>();
            var pays = IoC.Resolve<IPaymentTransactionService>();
            string err;
            // Two uploads and two payment files of the company, each holding raw bytes; err is not
            // checked.
            var t1 = trans.CreateNew(com.id, "01GTKT0/001", "AA/24E", "clerk" + u, new byte[] { 1, 2 }, out err);
            var t2 = trans.CreateNew(com.id, "01GTKT0/001", "AA/24E", "clerk" + u, new byte[] { 3 }, out err);
            var p1 = pays.CreateNew(com.id, "clerk" + u, new byte[] { 4 }, out err);
            var p2 = pays.CreateNew(com.id, "other" + u, new byte[] { 5 }, out err);
            // Completes t1 with its result bytes, message, number range and lock value, then saves
            // through updateResult.
            t1.Status = TranSactionStatus.Completed; t1.Messages = "2 invoices"; t1.CompleteResult = new byte[] { 9 }; t1.NoRange = "1-2"; t1.TranLock = 1;
            trans.updateResult(t1);
            p2.Status = PaymentTransactionStatus.Failed; p2.Messages = "bad file";
            pays.updateResult(p2);
            NewRequest();

            int total;
            // Guid.Empty, the Null status and -1 act as no filter, giving both uploads of the
            // company.
            Assert.Equal(2, trans.GetByFilter(Guid.Empty, com.id, TranSactionStatus.Null, -1, 0, 10, out total).Count);
            var done = Assert.Single(trans.GetByFilter(Guid.Empty, com.id, TranSactionStatus.Completed, -1, 0, 10, out total));
            Assert.Equal(new object[] { t1.id, "1-2", 1 }, new object[] { done.id, done.NoRange, done.TranLock });
            Assert.Equal(t2.id, Assert.Single(trans.GetByFilter(t2.id, com.id, TranSactionStatus.Null, -1, 0, 10, out total)).id);
            // An unknown id matches nothing.
            Assert.Empty(trans.GetByFilter(Guid.NewGuid(), com.id, TranSactionStatus.Null, -1, 0, 10, out total));
            // t2 was never updated, so it is still NewUpload.
            Assert.Contains(trans.GetByStatus(TranSactionStatus.NewUpload), t => t.id == t2.id);
            Assert.Equal(new byte[] { 9 }, trans.Getbykey(t1.id).CompleteResult);
            // The filter by user and today's dates finds only p1; p2 has another user and the
            // Failed status.
            Assert.Equal(p1.id, Assert.Single(pays.GetByFilter(Guid.Empty, com.id, PaymentTransactionStatus.Null, "clerk" + u, DateTime.Today, DateTime.Today, 0, 10, out total)).id);
            var failed = Assert.Single(pays.GetByFilter(Guid.Empty, com.id, PaymentTransactionStatus.Failed, null, null, null, 0, 10, out total));
            Assert.Equal("bad file", failed.Messages);
            Assert.Contains(pays.GetByStatus(PaymentTransactionStatus.NewUpload), p => p.id == p1.id);
            Assert.Empty(pays.GetByFilter(Guid.Empty, com.id, PaymentTransactionStatus.Completed, null, null, null, 0, 10, out total));

            // the plain SQL helper, in and out of a transaction
            var custom = IoC.Resolve<EInvoice.Core.ServiceImp.CustomQueryServices>();
            custom.BeginTran();
            // Parameters are named with a colon prefix. The update touches both upload rows of the
            // company and returns 2.
            Assert.Equal(2, custom.ExcuteNonQuery("update Transactiondata set reason = :r where comid = :c", false, new SQLParam("r", "checked"), new SQLParam("c", com.id)));
            custom.CommitTran();
            // count(*) comes back as a provider-specific numeric type, so it is converted to long
            // before the comparison.
            Assert.Equal(2L, Convert.ToInt64(custom.GetbySQLQuery("select count(*) from Transactiondata where comid = :c and reason = :r", new SQLParam("c", com.id), new SQLParam("r", "checked")).UniqueResult()));
            // Runs outside any BeginTran; a delete that matches no row returns 0.
            Assert.Equal(0, custom.ExcuteNonQuery("delete from Transactiondata where comid = -1"));
        }

        [Fact]
        public void BusinessLogAndLogFiles()
        {
            var u = Unique();
            var com = NewCompany("Logs " + u);
            var logs = IoC.Resolve<ILogSystemService>();
            var invs = new List<IInvoice>
            {
                new InvoiceVAT { No = 7, CusName = "Buyer A", PublishDate = DateTime.Today, Amount = 100 },
                new InvoiceVAT { No = 8, Buyer = "Buyer B", PublishDate = DateTime.Today, Amount = 200 }
            };
            logs.WriteLogCancel(com.id, "clerk" + u, "01GTKT0/001", "AA/24E", invs);
            logs.WriteLogReplaceAdjust(com.id, "01GTKT0/001", "AA/24E", 7, DateTime.Today, 100, "01GTKT0/001", "AA/24E", 9, DateTime.Today, 150, "Buyer A", "", "", "", "boss" + u, BusinessLogType.Adjust);
            logs.WriteLogReplaceAdjust(com.id, "01GTKT0/001", "AA/24E", 8, DateTime.Today, 200, "01GTKT0/001", "AA/24E", 10, DateTime.Today, 200, "Buyer B", "", "", "", "boss" + u, BusinessLogType.Cancel);
            logs.CommitChanges();
            NewRequest();

            // The user filter "clerk" matches the stored user name clerk plus the suffix.
            var cancels = logs.getByDate(com.id, "clerk", DateTime.Today.AddDays(-1), DateTime.Today, BusinessLogType.Cancel);
            Assert.Equal(2, cancels.Count);
            // The first row holds Buyer B's data, with the name inside a CDATA section.
            Assert.Contains("<CusName><![CDATA[Buyer B]]></CusName>", cancels[0].Data);
            // The Adjust entry records the new number 9.
            Assert.Contains("<NewNo>9</NewNo>", Assert.Single(logs.getByDate(com.id, null, null, null, BusinessLogType.Adjust)).Data);
            Assert.Single(logs.getByDate(com.id, "boss", null, null, BusinessLogType.Unknow));
            Assert.Empty(logs.getByDate(com.id, null, null, null, BusinessLogType.Replace));

            var dir = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "einvoice-logs-" + u)).FullName;
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "today.log"), "x");
            var old = System.IO.Path.Combine(dir, "old.log");
            System.IO.File.WriteAllText(old, "x");
            // old.log is set to 10:00 three days ago, while today.log keeps its current write
            // time.
            System.IO.File.SetLastWriteTime(old, DateTime.Today.AddDays(-3).AddHours(10));
            // GetbyDateNow lists only files written today. GetbyDateMod lists those written on the
            // given day, and yesterday has none.
            Assert.Equal("today.log", Assert.Single(logs.GetbyDateNow(dir)).Name);
            Assert.Equal("old.log", Assert.Single(logs.GetbyDateMod(DateTime.Today.AddDays(-3), dir)).Name);
            Assert.Empty(logs.GetbyDateMod(DateTime.Today.AddDays(-1), dir));
            System.IO.Directory.Delete(dir, true);

            var ctx = new EInvoiceContext();
            ctx.SetCurrentCompany(com);
            // With a null first argument, the content comes back wrapped as [CONTENT:...].
            Assert.Equal("[CONTENT:published]", EInvoiceLogger.LogContent(null, ctx, "published"));
        }

        [Fact]
        public void CertifyDeliverAndExportRows()
        {
            var u = Unique();
            // A company set up with the export pattern, so that InvServiceFactory gives a service
            // for it.
            var com = InvoiceServiceTests.NewCompany("InvExportService", "InvExport", "06HDXK0/001");
            var certify = IoC.Resolve<IInvCertifyService>();
            // Two certify rows for invoices 1 and 2, with statuses 1 and 0.
            certify.CreateNew(new InvCertify { ComId = com.id, InvId = 1, Pattern = "01GTKT0/001", Serial = "AA/24E", No = 1, Status = 1, Type = 0 });
            certify.CreateNew(new InvCertify { ComId = com.id, InvId = 2, Pattern = "01GTKT0/001", Serial = "AA/24E", No = 2, Status = 0, Type = 0 });
            var deliver = IoC.Resolve<IInvDeliverService>();
            deliver.CreateNew(new InvDeliver { InvToken = "tok1" + u, EmailDeliver = "a@buyer.example", isDelivery = 1 });
            deliver.CreateNew(new InvDeliver { InvToken = "tok2" + u, SMSDeliver = "0900000000" });
            deliver.CommitChanges();
            var export = InvServiceFactory.GetService("06HDXK0/001", com.id);
            // Invoices are created as a web user of the company. Each gets its own Fkey: the
            // suffix plus X or Y.
            InvoiceServiceTests.AsWebUser(com, () =>
            {
                foreach (var c in new[] { "X", "Y" })
                {
                    var inv = InvServiceFactory.NewInstance("06HDXK0/001", com.id);
                    inv.ComID = com.id; inv.Pattern = "06HDXK0/001"; inv.Serial = "XK/24E"; inv.CusName = "Store " + c; inv.Fkey = u + c;
                    inv.CreateDate = inv.ArisingDate = DateTime.Today;
                    string err;
                    // One line of 2 × 10 = 20.
                    Assert.True(export.CreateInvoice(new List<ProductInv> { new ProductInv { Name = "Goods", Quantity = 2, Price = 10, Total = 20 } }, inv, out err), err);
                }
            });
            NewRequest();

            int total;
            // With the pattern given, both rows match; the second call finds only InvId 1.
            Assert.Equal(2, certify.GetCertify(com.id, "01GTKT0/001", -1, 0, 0, 10, out total).Count);
            Assert.Equal(1, certify.GetCertify(com.id, null, 1, -1, 0, 10, out total).Single().InvId);
            // Page 1 of size 1 returns one row, while total still counts both.
            Assert.Single(certify.GetCertify(com.id, null, -1, 0, 1, 1, out total));
            Assert.Equal(2, total);
            Assert.Empty(certify.GetCertify(com.id, "02GTTT0/001", -1, -1, 0, 10, out total));
            Assert.Equal("a@buyer.example", deliver.searchByTokenString("tok1" + u).EmailDeliver);
            Assert.Null(deliver.searchByTokenString("none" + u));
            Assert.Equal(2, export.SearchInvoice(com.id, "06HDXK0/001", "XK/24E", DateTime.Today, DateTime.Today, 0, 10, out total).Count);
            Assert.Equal("Store Y", export.GetByFkey(com.id, u + "Y").CusName);
            // The product line is stored and read back with its total of 20.
            Assert.Equal(20m, export.GetByFkey(com.id, u + "X").Products.Single().Total);
        }

        [Fact]
        public void BootstrapResolvesEveryService()
        {
            // Each public, non-abstract class in ServiceImp whose name ends in Service or
            // Services.
            var types = typeof(InvServiceFactory).Assembly.GetTypes()
                .Where(t => t.Namespace == "EInvoice.Core.ServiceImp" && t.IsPublic && !t.IsAbstract && (t.Name.EndsWith("Service") || t.Name.EndsWith("Services")))
                .ToList();
            // Guards the filter itself: CustomQueryServices, which ends in Services, must be in
            // the list.
            Assert.Contains(typeof(EInvoice.Core.ServiceImp.CustomQueryServices), types);
            // IoC must return an instance of exactly that class for each type.
            Assert.All(types, t => Assert.IsType(t, IoC.Resolve(t)));
        }
    }
}
