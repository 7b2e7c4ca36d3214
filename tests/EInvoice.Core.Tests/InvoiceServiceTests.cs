/*
 * Exercises the invoice services against the database. Each test registers a fresh company through
 * NewCompany, which links a pattern to a template naming the service and invoice classes. It then
 * gets the service and new invoices from InvServiceFactory by pattern and company id, and runs the
 * calls inside AsWebUser as the web app does. Work is spread over several AsWebUser blocks, one
 * web request each, so reads in a later block fetch what an earlier block stored. The last tests
 * check how each invoice type reads and writes XML, and how ticket lines merge by VAT rate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using FX.Core;
using Xunit;

namespace EInvoice.Core.Tests
{
    /// <summary>
    /// The four invoice services, reached through InvServiceFactory.GetService(pattern, comId) as the
    /// web app does, on a company whose template and pattern are registered through the services.
    /// </summary>
    [Collection("db")]
    public class InvoiceServiceTests
    {
        /// <summary>
        /// Shared by every call of NewCompany; it is bumped with Interlocked so two tests running
        /// at once never get the same counter value.
        /// </summary>
        private static int seq;

        /// <summary>A new company with the pattern registered on a template that names the service and invoice types.</summary>
        internal static Company NewCompany(string serviceType, string invoiceType, string pattern)
        {
            // The atomic counter plus the current ticks, e.g. "3_638..." , keeps the company name,
            // tax code and template name distinct across tests and runs.
            var n = System.Threading.Interlocked.Increment(ref seq) + "_" + DateTime.Now.Ticks;
            var comSvc = IoC.Resolve<ICompanyService>();
            // The tax code is "01" followed by the hash of n, which may be negative, e.g.
            // "01-1234567".
            var com = new Company { Name = "Co " + n, TaxCode = "01" + n.GetHashCode() };
            comSvc.CreateNew(com);
            var tempSvc = IoC.Resolve<IInvTemplateService>();
            // The types are assembly-qualified names in EInvoice.Core; e.g. serviceType
            // "InvoiceVATService" becomes "EInvoice.Core.ServiceImp.InvoiceVATService,
            // EInvoice.Core". The factory picks the service class from this, as the type-name
            // check in the first theory shows.
            var temp = new InvTemplate
            {
                TemplateName = "T" + n,
                ServiceType = "EInvoice.Core.ServiceImp." + serviceType + ", EInvoice.Core",
                InvoiceType = "EInvoice.Core.Domain." + invoiceType + ", EInvoice.Core"
            };
            tempSvc.CreateNew(temp);
            var regSvc = IoC.Resolve<IRegisterTempService>();
            // Registers the pattern for this company on the new template; the commit that follows
            // stores it before any factory lookup by pattern and company id.
            regSvc.CreateNew(new RegisterTemp { ComId = com.id, InvPattern = pattern, Name = pattern, NameInvoice = "Invoice", PatternOrder = 1, InvoiceTemp = temp });
            regSvc.CommitChanges();
            return com;
        }

        /// <summary>Runs the action inside a web request of the company's signed-in user, as the web app calls the services.</summary>
        internal static void AsWebUser(Company com, Action action)
        {
            // The using block disposes the request once the action returns or throws, so each call
            // of AsWebUser is one separate request.
            using (new EInvoice.Example.WebRequest(DatabaseFixture.Config, com, new IdentityManagement.Domain.user { username = "tester" }))
                action();
        }

        /// <summary>
        /// One product line per amount, with quantity 1 and Price, Amount and Total all set to that
        /// amount; codes run "P0", "P1" and so on.
        /// </summary>
        private static List<ProductInv> Lines(params decimal[] totals)
        {
            return totals.Select((t, i) => new ProductInv { Code = "P" + i, Name = "Item " + i, Quantity = 1, Price = t, Amount = t, Total = t }).ToList();
        }

        /// <summary>
        /// All three invoice types share one pattern; each case gets its own company, so their
        /// invoices never mix.
        /// </summary>
        [Theory]
        [InlineData("InvoiceVATService", "InvoiceVAT")]
        [InlineData("VATInvoiceService", "VATInvoice")]
        [InlineData("DORVOZAInvoiceService", "DORVOZAInvoice")]
        public void DraftInvoicesAreCreatedSearchedPaidAndDeleted(string serviceType, string invoiceType)
        {
            const string pattern = "01GTKT0/001";
            var com = NewCompany(serviceType, invoiceType, pattern);
            var svc = InvServiceFactory.GetService(pattern, com.id);
            // The factory returned the class named on the company's template.
            Assert.Equal(serviceType, svc.GetType().Name);
            var day = new DateTime(2024, 5, 10);
            List<IInvoice> invs = null;
            IList<IInvoice> paid = null;
            int total;
            string msg;
            AsWebUser(com, () =>
            {
                // Two drafts: A gets number 1 dated day, B number 2 dated day+1. A's note is null
                // and B's is "n;", which later shows how payment notes are appended.
                invs = new[] { "A", "B" }.Select((c, i) =>
                {
                    var inv = InvServiceFactory.NewInstance(pattern, com.id);
                    inv.ComID = com.id; inv.Pattern = pattern; inv.Serial = "AA/24E"; inv.No = i + 1;
                    inv.CusName = "Customer " + c; inv.CusCode = "C" + c; inv.Fkey = com.id + "-" + c;
                    inv.CreateDate = inv.ArisingDate = inv.PublishDate = day.AddDays(i); inv.Note = i == 0 ? null : "n;";
                    string err;
                    Assert.True(svc.CreateInvoice(Lines(100, 200), inv, out err), err);
                    return inv;
                }).ToList();
                // Replaces A's two lines of 100 and 200 with a single line of 50.
                Assert.True(svc.UpdateInvoice(Lines(50), invs[0], out msg), msg);
            });
            AsWebUser(com, () =>
            {
                // Read back in a new request, A holds only the 50 line, so the update replaced the
                // products rather than adding to them.
                Assert.Equal(new[] { 50m }, svc.Getbykey<IInvoice>(invs[0].id).Products.Select(p => p.Total).ToArray());
                // The lower-case name "customer a" is expected to find "Customer A". The range
                // day..day leaves out B, which is dated a day later.
                var found = svc.SearchByCustomer(com.id, pattern, null, day, day, InvoiceStatus.NewInv, "customer a", null, null, null, InvoiceType.Nomal, 0, 10, out total);
                Assert.Equal(invs[0].id, Assert.Single(found).id);
                // With no status or date filter, a customer name that matches no one gives an
                // empty result.
                Assert.Empty(svc.SearchByCustomer(com.id, pattern, null, null, null, InvoiceStatus.Null, "Nobody", null, null, null, InvoiceType.Nomal, 0, 10, out total));
                // The serial and a range covering both dates find both drafts with status NewInv.
                Assert.Equal(2, svc.SearchInvoice(com.id, pattern, "AA/24E", day, day.AddDays(1), 0, 10, out total, InvoiceStatus.NewInv).Count);
                Assert.Equal(invs[1].id, svc.GetByNo(com.id, pattern, "AA/24E", 2m).id);
                // The array overload returns every invoice whose number is in the list, here both.
                Assert.Equal(2, svc.GetByNo(com.id, pattern, "AA/24E", new[] { 1m, 2m }).Count);
                Assert.Equal(2, svc.GetByFkey(com.id, new[] { invs[0].Fkey, invs[1].Fkey }).Count);
                if (serviceType != "DORVOZAInvoiceService") // its GetByFkey finds signed invoices by a key in brackets
                    Assert.Equal(invs[0].id, svc.GetByFkey(com.id, invs[0].Fkey).id);
                Assert.Equal(invs[1].id, svc.GetByID(com.id, pattern, invs[1].id).id);

                // payment on both by fkey, none on an fkey that does not exist
                Assert.True(svc.ConfirmPayment(new[] { invs[0].Fkey, invs[1].Fkey }, "paid;"));
                // An fkey that matches no invoice still gives true.
                Assert.True(svc.ConfirmPayment(new[] { "no-such-fkey" }, "x"));
                // Null filters and a page of 0,0 with Payment.Paid collect the invoices confirmed
                // above, read in the next request.
                paid = svc.SearchPayment(com.id, pattern, null, null, null, null, null, null, 0, 0, out total, Payment.Paid);
            });
            AsWebUser(com, () =>
            {
                // The payment text is appended to the stored note: A's null note becomes "paid;"
                // and B's "n;" becomes "n;paid;".
                Assert.Equal(new[] { "n;paid;", "paid;" }, paid.Select(i => svc.Getbykey<IInvoice>(i.id).Note).OrderBy(n => n).ToArray());
                // Only B is unconfirmed, so the unpaid search then finds B alone while A stays
                // paid.
                Assert.True(svc.UnConfirmPayment(new List<IInvoice> { invs[1] }, "unpaid;"));
                Assert.Equal(invs[1].id, Assert.Single(svc.SearchPayment(com.id, pattern, null, null, null, null, null, null, 0, 0, out total, Payment.Unpaid)).id);

                // the statement holds published invoices; a published one is not deleted, a draft is
                var signed = svc.Getbykey<IInvoice>(invs[1].id);
                // B is marked signed directly through Update and CommitChanges, without launching
                // it.
                signed.Status = InvoiceStatus.SignedInv;
                svc.Update(signed);
                svc.CommitChanges();
                // InvoiceVAT's statement leaves out only cancelled invoices; VATInvoice has no quarterly one
                var inStatement = serviceType == "InvoiceVATService" ? new[] { 1m, 2m } : new[] { 2m };
                Assert.Equal(inStatement, svc.GetReportDetail(com.id, pattern, 2024, 5).Select(s => s.soHoaDon).OrderBy(n => n).ToArray());
                // Both invoices are dated in May, so June's statement is empty.
                Assert.Empty(svc.GetReportDetail(com.id, pattern, 2024, 6));
                // Quarter 2 of 2024 covers May, so it lists the same numbers as the monthly
                // statement.
                if (serviceType != "VATInvoiceService")
                    Assert.Equal(inStatement, svc.GetReportDetailQuarter(com.id, pattern, 2024, 2).Select(s => s.soHoaDon).OrderBy(n => n).ToArray());
                // Deleting signed B fails, while draft A is deleted and number 1 then finds
                // nothing.
                Assert.False(svc.DeleteInvoice(signed, out msg));
                Assert.True(svc.DeleteInvoice(svc.Getbykey<IInvoice>(invs[0].id), out msg), msg);
                Assert.Null(svc.GetByNo(com.id, pattern, "AA/24E", 1m));
            });
        }

        [Theory]
        [InlineData("InvoiceVATService", "InvoiceVAT")]
        [InlineData("VATInvoiceService", "VATInvoice")]
        [InlineData("DORVOZAInvoiceService", "DORVOZAInvoice")]
        public void XmlUpdatesTheStoredProductsByIdAndANormalInvoiceIsWritten(string serviceType, string invoiceType)
        {
            const string pattern = "01GTKT0/001";
            var com = NewCompany(serviceType, invoiceType, pattern);
            AsWebUser(com, () =>
            {
                var inv = InvServiceFactory.NewInstance(pattern, com.id);
                Guid a = Guid.NewGuid(), b = Guid.NewGuid();
                // Two stored products with known ids. The XML lists them in reverse order with new
                // names, and the next assertion expects the names matched by id, in stored order A
                // then B.
                inv.Products = new List<IProductInv> { new ProductInv { id = a, Name = "A" }, new ProductInv { id = b, Name = "B" } };
                inv.DeserializeFromXML("<Invoice><id>1</id><Products><Product><id>" + b + "</id><ProdName>B2</ProdName></Product>"
                    + "<Product><id>" + a + "</id><ProdName>A2</ProdName></Product></Products></Invoice>");
                Assert.Equal(new[] { a + "A2", b + "B2" }, inv.Products.Select(p => p.id + p.Name).ToArray());
                // Writing the invoice back starts with a key element.
                Assert.StartsWith("<Invoice><key>", inv.SerializeToXML());
            });
        }

        [Fact]
        public void VATInvoiceReadsBothProductExtrasAndWritesItsUserDefinesAsCData()
        {
            const string pattern = "01GTKT0/001";
            var com = NewCompany("VATInvoiceService", "VATInvoice", pattern);
            AsWebUser(com, () =>
            {
                // The cast holds because NewInstance builds the invoice type named on the
                // company's template.
                var inv = (VATInvoice)InvServiceFactory.NewInstance(pattern, com.id);
                inv.DeserializeFromXML("<Invoice><Pattern>" + pattern + "</Pattern><Serial>AA/24E</Serial><CusCode>KH1</CusCode><Products><Product>"
                    + "<ProdName>P</ProdName><ProdQuantity>1.5</ProdQuantity><Extra1>x1</Extra1><Extra2>x2</Extra2></Product></Products></Invoice>");
                var p = inv.ProductList.Single();
                // Extra1 and Extra2 of a product line are both read.
                Assert.Equal("x1x2", p.Extra1 + p.Extra2);
                // "1.5" is read as the decimal quantity 1.5.
                Assert.Equal(1.5m, p.Quantity);
                var userDefines = new System.Xml.XmlDocument();
                userDefines.LoadXml(inv.GetXMLData());
                // The first child of inv:userDefines must be a CDATA section, or the cast throws;
                // its text begins with an inv:fKey element.
                Assert.StartsWith("<inv:fKey>", ((System.Xml.XmlCDataSection)userDefines.GetElementsByTagName("inv:userDefines")[0].FirstChild).Value);
            });
        }

        [Fact]
        public void DORVOZATicketKeepsItsCodeUpdatesFeesAndIsWritten()
        {
            const string pattern = "01GTKT0/001";
            var com = NewCompany("DORVOZAInvoiceService", "DORVOZAInvoice", pattern);
            AsWebUser(com, () =>
            {
                // A ticket with code "T-7" and one product line with a non-ASCII name and Amount
                // 2000.
                var inv = (DORVOZAInvoice)InvServiceFactory.NewInstance(pattern, com.id);
                inv.DeserializeFromXML("<Invoice><id>1</id><Pattern>" + pattern + "</Pattern><Serial>AA/24E</Serial><TicketCode>T-7</TicketCode><TicketType>13</TicketType>"
                    + "<Products><Product><ProdName>Bảo hiểm</ProdName><Amount>2000</Amount></Product></Products></Invoice>");
                Assert.Equal("T-7", inv.TicketCode);
                Assert.Equal("Bảo hiểm", inv.Products.Single().Name);
                // The line's 2000 becomes the invoice Total, and VatAmount10 is 10% of it: 2000 ×
                // 0.1 = 200.
                Assert.Equal(2000m, inv.Total);
                Assert.Equal(200m, inv.VatAmount10);
                // The written XML carries the ticket code back out.
                Assert.Contains("<TicketCode>T-7</TicketCode>", inv.GetXMLData());
            });
        }

        [Fact]
        public void CouponsAreCreatedSearchedAndDeleted()
        {
            // The coupon pattern with its own service and invoice classes.
            const string pattern = "01BLP0/001";
            var com = NewCompany("CouponService", "Coupon", pattern);
            var svc = InvServiceFactory.GetService(pattern, com.id);
            var day = new DateTime(2024, 7, 1);
            // Cy's coupon has Bob's number under another serial
            var coupons = new[] { "Ann", "Bob", "Cy" }.Select((c, i) =>
            {
                var inv = InvServiceFactory.NewInstance(pattern, com.id);
                // Ann gets BL/24E 1, Bob BL/24E 2 and Cy BM/24E 2.
                inv.ComID = com.id; inv.Pattern = pattern; inv.Serial = i < 2 ? "BL/24E" : "BM/24E"; inv.No = i < 2 ? i + 1 : 2;
                // The fkey is the company id followed by the name, with no separator.
                inv.CusName = c; inv.CusCode = "C" + c; inv.Fkey = com.id + c; inv.CreateDate = inv.ArisingDate = day;
                return inv;
            }).ToList();
            string msg;
            int total;
            AsWebUser(com, () =>
            {
                // The coupon service creates the whole list in one call.
                Assert.True(svc.CreateInvoice(coupons, out msg), msg);
                // Setting Buyer on Bob gives the buyer search below something to match.
                coupons[1].Buyer = "Buyer Bob";
                svc.Update(coupons[1]);
                svc.CommitChanges();
            });
            AsWebUser(com, () =>
            {
                // The BL/24E serial on day finds Ann and Bob; Cy is under BM/24E.
                Assert.Equal(2, svc.SearchByCustomer(com.id, pattern, "BL/24E", day, day, InvoiceStatus.Null, null, null, null, null, InvoiceType.Nomal, 0, 10, out total).Count);
                // "Buyer" is expected to match the stored "Buyer Bob".
                Assert.Equal(coupons[1].id, Assert.Single(svc.SearchByCustomer(com.id, pattern, null, null, null, InvoiceStatus.Null, null, "Buyer", null, null, InvoiceType.Nomal, 0, 10, out total)).id);
                // Every coupon is dated day, so a start date one day later finds none.
                Assert.Empty(svc.SearchByCustomer(com.id, pattern, null, day.AddDays(1), null, InvoiceStatus.Null, null, null, null, null, InvoiceType.Nomal, 0, 10, out total));
                // With no serial, number 1 finds Ann, the only coupon numbered 1.
                Assert.Equal(coupons[0].id, svc.GetByNo(com.id, pattern, null, 1m).id);
                // the serial picks the coupon of a number; status, customer code, serial and payment status narrow the searches
                Assert.Equal(coupons[1].id, svc.GetByNo(com.id, pattern, "BL/24E", 2m).id);
                Assert.Equal(coupons[2].id, svc.GetByNo(com.id, pattern, "BM/24E", 2m).id);
                Assert.Equal(coupons[2].id, Assert.Single(svc.GetListByNo(com.id, pattern, "BM/24E", 2m)).id);
                // No coupon is signed, while the NewInv search by customer code "CBob" finds Bob
                // alone.
                Assert.Empty(svc.SearchByCustomer(com.id, pattern, null, null, null, InvoiceStatus.SignedInv, null, null, null, null, InvoiceType.Nomal, 0, 10, out total));
                Assert.Equal(coupons[1].id, Assert.Single(svc.SearchByCustomer(com.id, pattern, null, null, null, InvoiceStatus.NewInv, null, null, "CBob", null, InvoiceType.Nomal, 0, 10, out total)).id);
                // New coupons count as unpaid: the unpaid search on BM/24E finds Cy.
                Assert.Equal(coupons[2].id, Assert.Single(svc.SearchPayment(com.id, pattern, "BM/24E", null, null, null, null, null, 0, 0, out total, Payment.Unpaid)).id);
                // Called without a payment status, the search is narrowed only by the customer
                // code "CAnn".
                Assert.Equal(coupons[0].id, Assert.Single(svc.SearchPayment(com.id, pattern, null, null, null, "CAnn", null, null, 0, 0, out total)).id);
                Assert.Empty(svc.SearchPayment(com.id, pattern, null, null, null, null, null, null, 0, 0, out total, Payment.Paid));
                Assert.Equal(coupons[1].id, svc.GetByFkey(com.id, coupons[1].Fkey).id);
                // Deletes Ann by id and commits; number 1 then gives an empty list.
                Assert.True(svc.DeleteInvoice(new[] { coupons[0].id }, out msg), msg);
                svc.CommitChanges();
                Assert.Empty(svc.GetListByNo(com.id, pattern, null, 1m));
            });
        }

        [Fact]
        public void CouponAndExportInvoiceConvertToAndFromXml()
        {
            // A coupon written to XML, then parsed for checks by element name.
            var coupon = System.Xml.Linq.XElement.Parse(new Coupon { Fkey = "K1", Debit = "131", Credit = "511", AttachNo = 2, Note = "Refund", Received = "Ann" }.SerializeToXML());
            // Fkey is written as "key" and Note as "Reasons"; the AttachNo 2 comes out as the text
            // "2".
            Assert.Equal(new[] { "K1", "131", "511", "2", "Refund", "Ann" }, new[] { "key", "Debit", "Credit", "AttachNo", "Reasons", "Received" }.Select(n => (string)coupon.Element(n)).ToArray());

            // A company with the export pattern is needed only so AsWebUser has a company for its
            // request.
            var com = NewCompany("InvExportService", "InvExport", "06HDXK0/001");
            var ids = new[] { Guid.NewGuid(), Guid.NewGuid() };
            // Two stored products named "Old" whose ids the XML below reuses.
            var export = new InvExport { Name = "Export", Products = ids.Select(id => (IProductInv)new ProductInv { id = id, Name = "Old" }).ToList() };
            Assert.Equal("Export", (string)System.Xml.Linq.XElement.Parse(export.SerializeToXML()).Element("Name"));
            // Each product line in the XML keeps its id and has Price 1.5 and Quantity i+1.
            var products = string.Concat(ids.Select((id, i) => "<Product><id>" + id + "</id><Name>Goods " + i + "</Name><Price>1.5</Price><Quantity>" + (i + 1) + "</Quantity></Product>"));
            var read = new Coupon();
            AsWebUser(com, () =>
            {
                read.DeserializeFromXML("<Invoice><Amount>2.5</Amount></Invoice>");
                // Deserialization runs inside a web request, as the service tests do.
                export.DeserializeFromXML("<Invoice><id>1</id><Amount>4.5</Amount><Products>" + products + "</Products></Invoice>");
            });
            Assert.Equal(new[] { 2.5m, 4.5m }, new[] { read.Amount, export.Amount });
            // Matched by id, both products take the new name, price and quantity: "Goods 0 1.5x1"
            // and "Goods 1 1.5x2".
            Assert.Equal(new[] { "Goods 0 1.5x1", "Goods 1 1.5x2" }, export.Products.Select(p => p.Name + " " + p.Price + "x" + p.Quantity).ToArray());
        }

        [Fact]
        public void TicketsMergeByVatRateSummingPricesAndVat()
        {
            // Prices 100 and 200 at rate 10 and 300 at rate 5, each with VAT of a tenth of the
            // price: 10, 20 and 30.
            var tickets = new[] { 100m, 200m, 300m }.Select((p, i) => new ProductInv { Code = "V" + i, Name = "Ticket", Quantity = 1, Price = p, Amount = p, VATRate = i < 2 ? 10 : 5, VATAmount = p / 10 }).ToList();
            // Lines with the same rate merge. Rate 10 gives price 100+200 = 300, VAT 10+20 = 30
            // and quantity 2; rate 5 keeps 300, 30 and 1, with the rates in order of first
            // appearance.
            var merged = ProductInvUtils.GrossProduct(tickets);
            Assert.Equal(new[] { 10f, 5f }, merged.Select(m => m.VATRate).ToArray());
            Assert.Equal(new[] { 300m, 300m }, merged.Select(m => m.Price).ToArray());
            Assert.Equal(new[] { 30m, 30m }, merged.Select(m => m.VATAmount).ToArray());
            Assert.Equal(new[] { 2m, 1m }, merged.Select(m => m.Quantity).ToArray());
        }
    }
}
