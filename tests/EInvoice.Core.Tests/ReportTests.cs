/*
 * Builds quarter and month reports for a company after invoices are published, cancelled and
 * adjusted, then reads the usage, sales and printed XML back to check counts, number ranges and
 * per-rate totals. PublishCancelAdjust sets up the common case of six numbers used.
 * CancelUnusedNumbers, MoveRangesBack and a hand-made second range set up stopped, carried-over
 * and split ranges. NewRequest follows setup steps so that the report code reads committed rows on
 * a new session. The static constructor removes stored report files before the class's tests run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using EInvoice.Core.Launching;
using EInvoice.Core.ServiceImp;
using EInvoice.Example;
using FX.Core;
using FX.Data;
using Xunit;

namespace EInvoice.Core.Tests
{
    [Collection("db")]
    public class ReportTests
    {
        /// <summary>
        /// Runs once, before any test of this class. The report service reads stored report files
        /// back for earlier periods, so files from earlier runs must not be left behind.
        /// </summary>
        static ReportTests()
        {
            // report files of earlier runs name companies by ids that the new schema hands out again
            var dir = AppDomain.CurrentDomain.BaseDirectory + "Report";
            // Deletes recursively. The existence check covers a first run, where the folder is not
            // there yet and Directory.Delete would throw on the missing path.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        /// <summary>
        /// Publishes five invoices on the XAdES pattern at no VAT, 0, 5, 10 and 10 % (totals 1000..5000 before VAT),
        /// cancels the fifth and adjusts the fourth down by 1000 (+100 VAT) with a sixth, as the example's pages do.
        /// </summary>
        static Company PublishCancelAdjust()
        {
            var com = Setup.CreateCompany();
            // A rate of -1 is the no-VAT case: NewInvoice adds VAT only for rates above zero.
            // Totals go by index, 1000 for the first up to 5000 for the fifth.
            float[] rates = { -1, 0, 5, 10, 10 };
            var invs = rates.Select((r, i) => NewInvoice(com, r, 1000 * (i + 1))).ToArray();
            int col; string msg;
            // All five are launched in one batch on the XAdES pattern and serial and take numbers
            // 1 to 5. msg carries the failure text for the assert.
            Launcher.Instance.Launch(Setup.XadesPattern, Setup.XadesSerial, invs, out col, out msg);
            Assert.True(invs.All(i => i.Status == InvoiceStatus.SignedInv), msg);
            // Cancels number 5, the 5000 at 10 %. It then drops out of the sales totals but still
            // counts as a used number.
            Amend.Cancel(DatabaseFixture.Config, com, Setup.XadesPattern, Setup.XadesSerial, 5);
            // The adjusting invoice carries the amount of the reduction, 1000 at 10 % with 100
            // VAT. Its ForAdjustReduce type makes it count negatively.
            var adjust = NewInvoice(com, 10, 1000);
            adjust.Type = InvoiceType.ForAdjustReduce;
            Amend.InRequest(DatabaseFixture.Config, com, () =>
            {
                // Number 4, the 4000 at 10 %, is the original. PublishAdjust takes the adjusting
                // invoice's products as the new lines, and the adjustment takes number 6.
                var ori = InvServiceFactory.GetService(Setup.XadesPattern, com.id).GetByNo(com.id, Setup.XadesPattern, Setup.XadesSerial, 4);
                Launcher.Instance.PublishAdjust(ori, adjust.Products.Cast<ProductInv>().ToList(), adjust);
                return ori;
            });
            Assert.Equal(InvoiceStatus.SignedInv, adjust.Status);
            // Closes the session so the report reads the committed invoices afresh.
            NewRequest();
            return com;
        }

        /// <summary>Cancels the numbers of the XAdES range that are still unused: the range stops.</summary>
        static void CancelUnusedNumbers(Company com)
        {
            // Single expects exactly one range of the XAdES serial for the company; a second range
            // would make this throw.
            var pub = IoC.Resolve<IPublishInvoiceService>().Query.Single(p => p.RegisterTemplate.ComId == com.id && p.InvSerial == Setup.XadesSerial);
            var cancel = new InvCancel { ComID = com.id };
            // Cancels from the next free number to the end of the range. With CurrentNo 6 and ToNo
            // 50 that is 7..50, Quantity 50 − 6 = 44.
            cancel.InvCancels.Add(new InvCancelDetails { InvPattern = Setup.XadesPattern, InvSerial = Setup.XadesSerial, FromNo = pub.CurrentNo + 1, ToNo = pub.ToNo, Quantity = (int)(pub.ToNo - pub.CurrentNo) });
            string err;
            Assert.True(IoC.Resolve<IInvCancelService>().CancelInv(cancel, out err), err);
            NewRequest();
        }

        /// <summary>Moves the company's XAdES ranges back by the days given, as if registered in an earlier period.</summary>
        static void MoveRangesBack(Company com, int days)
        {
            var srv = IoC.Resolve<IPublishInvoiceService>();
            foreach (var pub in srv.Query.Where(p => p.RegisterTemplate.ComId == com.id && p.InvSerial == Setup.XadesSerial).ToList())
            {
                // Only StartDate moves; invoices keep their own dates. 400 days puts the range
                // before the current quarter, and 60 days puts it before the current month.
                pub.StartDate = DateTime.Now.AddDays(-days);
                srv.Update(pub);
            }
            // Committed before the session is closed, so the new dates reach the database that the
            // reports read.
            srv.CommitChanges();
            NewRequest();
        }

        /// <summary>The report pages run in a request of their own, on a new session.</summary>
        static void NewRequest()
        {
            NHibernateSessionManager.Instance.CloseSessionOn(DatabaseFixture.Config);
        }

        /// <summary>An invoice of the pattern (InvoiceVAT or VATInvoice) at one VAT rate; Total is before VAT, Amount after.</summary>
        static InvoiceBase NewInvoice(Company com, float rate, decimal total, string pattern = Setup.XadesPattern)
        {
            // dynamic, because the concrete invoice type depends on the pattern. Property names
            // are bound at run time, so a wrong name fails only when the line runs.
            dynamic inv = InvServiceFactory.NewInstance(pattern, com.id);
            // VAT is total × rate / 100 for positive rates only. For example, 1000 at 10 gives
            // 100, while the -1 no-VAT rate and 0 both give 0.
            decimal vat = rate > 0 ? total * (decimal)rate / 100 : 0;
            inv.Pattern = pattern; inv.ComID = com.id; inv.ArisingDate = DateTime.Now;
            inv.CusCode = Setup.CustomerCode; inv.CusName = "Khách hàng Ví Dụ"; inv.CusTaxCode = "0109999999";
            inv.VATRate = rate; inv.Total = total; inv.VATAmount = vat; inv.Amount = total + vat;
            // Only the 5 % and 10 % rates fill the per-rate gross and VAT fields; the 0 and no-VAT
            // rates leave them unset.
            if (rate == 5) { inv.GrossValue5 = total; inv.VatAmount5 = vat; }
            if (rate == 10) { inv.GrossValue10 = total; inv.VatAmount10 = vat; }
            // One product line of quantity 1 carries the same total and VAT as the header, so the
            // lines and the header agree.
            inv.Products = new List<IProductInv> { new ProductInv { Name = "Dịch vụ", Unit = "Giờ", Quantity = 1, Price = total, Amount = total, Total = total, VATRate = rate, VATAmount = vat } };
            return inv;
        }

        /// <summary>
        /// Calendar quarter of today by integer division: month 5 gives (5 + 2) / 3 = 2, and month
        /// 12 gives 14 / 3 = 4.
        /// </summary>
        static int Quarter => (DateTime.Now.Month + 2) / 3;

        /// <summary>Revenue and VAT per rate that the published, cancelled and adjusted invoices make.</summary>
        static void AssertSalesTotals(string salesFile, decimal vat5 = 3000)
        {
            // Each entry holds revenue first and then VAT for one rate group.
            var t = Reports.SalesTotals(salesFile);
            Assert.Equal(new[] { 1000m, 0m }, t["no VAT"]);
            Assert.Equal(new[] { 2000m, 0m }, t["VAT 0%"]);
            // vat5 is the 5 % revenue, 3000 from the third invoice by default. Its VAT is a
            // twentieth of that, 3000 / 20 = 150.
            Assert.Equal(new[] { vat5, vat5 / 20 }, t["VAT 5%"]);
            // Invoice 4's 4000 less the 1000 adjustment, with 400 − 100 = 300 VAT. The cancelled
            // 5000 is not counted.
            Assert.Equal(new[] { 3000m, 300m }, t["VAT 10%"]);
        }

        /// <summary>
        /// Reads the usage row of the XAdES pattern. Callers vary used, cancelledNumbers and left.
        /// The single deleted number 0000005 and soDaSDung of 5 hold in every case here, since each
        /// caller starts from PublishCancelAdjust.
        /// </summary>
        static void AssertUsage(string usage, int used, int cancelledNumbers, int left)
        {
            var u = Reports.ReadUsage(usage).Single(r => r.kHieuMauHDon == Setup.XadesPattern);
            Assert.Equal(used, u.tongSoSuDung_cong);
            Assert.Equal(1, u.xoaBo_soLuong);
            Assert.Equal("0000005", u.xoaBo_so);
            Assert.Equal(cancelledNumbers, u.huy_soLuong);
            Assert.Equal(5, u.soDaSDung);
            Assert.Equal(left, u.tonCuoiKy_soLuong);
        }

        [Fact]
        public void QuarterReportCountsUsedCancelledAdjustedNumbersAndTotalsPerRate()
        {
            var com = PublishCancelAdjust();
            // The current quarter, so the invoices just published fall inside it.
            var r = Reports.Quarter(com.id, Quarter, DateTime.Now.Year);

            // Six numbers taken, no range cancelled, and 44 left of the 50-number range.
            AssertUsage(r.Usage, 6, 0, 44);
            AssertUsage(r.UsageByArisingDate, 6, 0, 44);
            AssertSalesTotals(r.SalesFile);
            // The printed summary has one Item per pattern; only the XAdES one is checked.
            var printed = XDocument.Parse(r.Printed).Descendants("Item").Single(i => (string)i.Element("Mau") == Setup.XadesPattern);
            Assert.Equal("6", (string)printed.Element("DaDung").Element("Tong").Attribute("Tong"));
            Assert.Equal("1", (string)printed.Descendants("Xoa").Single().Attribute("SoLuong"));
            // One detail Item per number taken, with TT holding its state text. Each of the two
            // state texts checked below must occur exactly once.
            var states = XDocument.Parse(r.Details[Setup.XadesPattern]).Descendants("Item").Select(i => (string)i.Element("TT")).ToList();
            Assert.Equal(6, states.Count);
            Assert.Equal(1, states.Count(s => s == "Hóa đơn điều chỉnh"));
            Assert.Equal(1, states.Count(s => s == "Hóa đơn xóa bỏ"));
            Assert.Equal(6, XDocument.Parse(r.Launches[Setup.XadesPattern]).Descendants("Item").Count());
        }

        [Fact]
        public void MonthReportCountsNumbersOfAStoppedRangeAndTotalsPerRate()
        {
            var com = PublishCancelAdjust();
            // A 1000 invoice at 5 % on the other pattern raises the 5 % sales total to 4000. It
            // does not touch the XAdES usage row.
            var other = NewInvoice(com, 5, 1000, Setup.Pattern);
            int col; string msg;
            Launcher.Instance.Launch(Setup.Pattern, Setup.Serial, new[] { other }, out col, out msg);
            Assert.True(other.Status == InvoiceStatus.SignedInv, msg);
            NewRequest();
            CancelUnusedNumbers(com);
            // A second company's stopped range of the same pattern and serial must not leak into
            // com's usage.
            CancelUnusedNumbers(Setup.CreateCompany()); // another company's range of the same pattern and serial
            var r = Reports.Month(com.id, DateTime.Now.Month, DateTime.Now.Year);

            // After the stop, all 50 numbers count: 6 taken plus 44 cancelled, leaving 0.
            AssertUsage(r.Usage, 50, 44, 0);
            // The cancelled numbers appear as one span, 7 to 50, written with seven digits.
            Assert.Equal("0000007 - 0000050", Reports.ReadUsage(r.Usage).Single(u => u.kHieuHDon == Setup.XadesSerial).huy_so);
            AssertSalesTotals(r.SalesFile, 4000); // with the VATInvoice at 5 %
            var list = XDocument.Parse(r.Printed).Root;
            // Reads TongDT and TongThue of one rate element. Amounts come formatted with a dot as
            // the thousands separator.
            Func<string, string[]> totals = n => new[] { (string)list.Element(n).Attribute("TongDT"), (string)list.Element(n).Attribute("TongThue") };
            Assert.Equal(new[] { "1.000", "0" }, totals("HD0VAT"));
            Assert.Equal(new[] { "2.000", "0" }, totals("VAT0"));
            // 4000 is the 3000 XAdES invoice plus the 1000 of the other pattern; 200 is their VAT,
            // 150 + 50.
            Assert.Equal(new[] { "4.000", "200" }, totals("VAT5"));
            Assert.Equal(new[] { "3.000", "300" }, totals("VAT10"));
            Assert.Equal(6, list.Descendants("Item").Count());
        }

        [Fact]
        public void UnusedRangeOfAnEarlierQuarterIsCarriedOverWhole()
        {
            var com = Setup.CreateCompany();
            // A range with no invoices, started 400 days ago, so it belongs to an earlier quarter.
            MoveRangesBack(com, 400);
            var r = Reports.Quarter(com.id, Quarter, DateTime.Now.Year);

            foreach (var usage in new[] { r.Usage, r.UsageByArisingDate })
            {
                var u = Reports.ReadUsage(usage).Single(x => x.kHieuMauHDon == Setup.XadesPattern);
                // Nothing was used, so both the opening stock and the closing stock are the whole
                // range 1..50.
                Assert.Equal(new[] { "0000001", "0000050" }, new[] { u.soTonDauKy_tuSo, u.soTonDauKy_denSo });
                Assert.Equal(new[] { "0000001", "0000050" }, new[] { u.tonCuoiKy_tuSo, u.tonCuoiKy_denSo });
                Assert.Equal(50, u.tonCuoiKy_soLuong);
            }
            // the next quarter reads this file back for its opening numbers
            var read = (IList<ServiceImp.Report>)typeof(ReportService).GetMethod("DeserializeReport", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new ReportService(), new object[] { r.Usage });
            // The closing ranges read back must match the ones written, in the same order.
            Assert.Equal(Reports.ReadUsage(r.Usage).Select(u => u.tonCuoiKy_tuSo + "-" + u.tonCuoiKy_denSo), read.Select(u => u.tonCuoiKy_tuSo + "-" + u.tonCuoiKy_denSo));
        }

        [Fact]
        public void MonthReportOpensASecondRangeOfASerialAtItsOwnNumbers()
        {
            var com = Setup.CreateCompany();
            var invs = new[] { NewInvoice(com, 10, 1000), NewInvoice(com, 10, 2000) };
            int col; string msg;
            Launcher.Instance.Launch(Setup.XadesPattern, Setup.XadesSerial, invs, out col, out msg);
            Assert.True(invs.All(i => i.Status == InvoiceStatus.SignedInv), msg);
            var svc = InvServiceFactory.GetService(Setup.XadesPattern, com.id);
            foreach (var inv in invs)
            {
                // Both invoices are moved 40 days back, so the current month has no use.
                inv.PublishDate = inv.ArisingDate = DateTime.Now.AddDays(-40); // last month
                svc.Update(inv);
            }
            svc.CommitChanges();
            var srv = IoC.Resolve<IPublishInvoiceService>();
            var first = srv.Query.Single(p => p.RegisterTemplate.ComId == com.id && p.InvSerial == Setup.XadesSerial);
            // A second range 51..100 under the same publish and registration. CurrentNo 50 sits
            // just below its FromNo, so none of it is used.
            srv.CreateNew(new PublishInvoice
            {
                PublishID = first.PublishID, RegisterID = first.RegisterID, RegisterName = first.RegisterName, FromNo = 51, ToNo = 100, Quantity = 50,
                CurrentNo = 50, InvSerial = Setup.XadesSerial, Status = (int)InvoiceStatusUse.UsePublished, StartDate = DateTime.Now, PubTemp = new List<PublishTemp>()
            });
            srv.CommitChanges();
            // Both ranges now start 60 days back, so each one opens the current month as carried
            // over.
            MoveRangesBack(com, 60);
            var rows = Reports.ReadUsage(Reports.Month(com.id, DateTime.Now.Month, DateTime.Now.Year).Usage).Where(u => u.kHieuHDon == Setup.XadesSerial).ToList();

            // The first range opens at 3 because 1 and 2 were used last month. The second opens at
            // its own 51 rather than continuing the first.
            Assert.Equal(new[] { "0000003-0000050", "0000051-0000100" }, rows.Select(u => u.soTonDauKy_tuSo + "-" + u.soTonDauKy_denSo));
            Assert.All(rows, u => Assert.Equal(0, u.tongSoSuDung_cong));
            Assert.Equal(new[] { "0000003-0000050", "0000051-0000100" }, rows.Select(u => u.tonCuoiKy_tuSo + "-" + u.tonCuoiKy_denSo));
        }

        [Fact]
        public void QuarterWithoutInvoicesGivesEmptyReports()
        {
            var com = Setup.CreateCompany();
            NewRequest();
            // The first quarter of last year, before this company was made, so no invoices or
            // ranges fall in it.
            var r = Reports.Quarter(com.id, 1, DateTime.Now.Year - 1);

            Assert.Empty(Reports.ReadUsage(r.Usage));
            // Every rate group is present, but at zero revenue and zero VAT.
            Assert.All(Reports.SalesTotals(r.SalesFile).Values, v => Assert.Equal(new[] { 0m, 0m }, v));
            Assert.Empty(XDocument.Parse(r.Printed).Descendants("Item"));
            Assert.All(r.Details.Values, d => Assert.Empty(XDocument.Parse(d).Descendants("Item")));
        }

        [Fact]
        public void UsageOfAnOldMonthIsReadBackFromItsFile()
        {
            var com = Setup.CreateCompany();
            NewRequest();
            // Both calls ask for January of last year. Their usage XML must match once both are
            // normalised by XDocument.
            var first = Reports.Month(com.id, 1, DateTime.Now.Year - 1).Usage;
            var again = Reports.Month(com.id, 1, DateTime.Now.Year - 1).Usage;

            Assert.Equal(XDocument.Parse(first).ToString(), XDocument.Parse(again).ToString());
        }

        [Fact]
        public void StatementEntryWritesSignedRevenueTaxAndNote()
        {
            var xml = new StringWriter();
            // Serializes one adjust-reduce entry so that its element names and signs can be
            // checked.
            new System.Xml.Serialization.XmlSerializer(typeof(InvStatement)).Serialize(xml, new InvStatement { tyle = InvoiceType.ForAdjustReduce, Grossvalue = 1000, VATAmount = 100 });
            var e = XElement.Parse(xml.ToString());
            // Revenue and VAT are written negated, 1000 → -1000 and 100 → -100, with a fixed note
            // for this type.
            Assert.Equal(new[] { "-1000", "-100", "Điều chỉnh sai sót giảm" }, new[] { "doanhThuChuaThueGTGT", "thueGTGT", "ghiChu" }.Select(n => (string)e.Element(n)).ToArray());
            // The property is written under its report name only, not as Grossvalue.
            Assert.Null(e.Element("Grossvalue"));
        }
    }
}
