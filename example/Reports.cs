/*
 * Builds a company's quarterly or monthly reports and summarises them on the console. Run parses
 * the command arguments and calls Quarter or Month, which get the report service from Service()
 * and put the returned XML strings and sales-file path into a Result. Run then writes those
 * strings to files and reads the usage XML back through ReadUsage. It totals the sales file
 * through SalesTotals. Each entry point gets the report service through Service(), so the folders
 * under Report/ exist before any report is made.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using EInvoice.Core;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using FX.Core;
using UsageRow = EInvoice.Core.ServiceImp.Report;

namespace EInvoice.Example
{
    /// <summary>
    /// The web app's report pages. For a quarter: the usage report of the number ranges (IReportService.Report,
    /// and by arising date), its printed form (ReportUtils.WriteReport), the sales detail by VAT rate (ReportQuarter)
    /// and the invoice listings of each pattern (ReportDetail, ReportLaunch). For a month: the usage report
    /// (ReportUserMonth), the sales detail (ReportMonth) and the sales list by VAT rate (ReportUtils.WriteHtml).
    /// ReportService keeps its files in the folders under Report/ beside the program, as the web site has them.
    /// </summary>
    public static class Reports
    {
        /// <summary>
        /// Service() creates each of these folders under Report/ on every call.
        /// </summary>
        public static readonly string[] Folders = { "THSD", "THSD_ARI", "THSD_MONTH", "DETAIL_MONTH", "DETAIL_QUARTER" };

        /// <summary>
        /// Usage, UsageByArisingDate and Printed hold document text, while SalesFile holds a path
        /// that SalesTotals loads; only Quarter sets UsageByArisingDate.
        /// </summary>
        public class Result
        {
            public string Usage, UsageByArisingDate, Printed, SalesFile;
            /// <summary>
            /// Both dictionaries are keyed by invoice pattern, one entry per distinct pattern that
            /// Patterns returns.
            /// </summary>
            public Dictionary<string, string> Details = new Dictionary<string, string>(), Launches = new Dictionary<string, string>();
        }

        /// <summary>`report QUARTER YEAR [COMID]` and `report-month MONTH YEAR [COMID]`: writes the reports under reports/ and prints their totals.</summary>
        public static int Run(string[] args, bool quarter)
        {
            int period = int.Parse(args[1]), year = int.Parse(args[2]);
            // Without a COMID argument the largest company id in the store is used.
            int comId = args.Length > 3 ? int.Parse(args[3]) : IoC.Resolve<ICompanyService>().Query.Max(c => c.id);
            var r = quarter ? Quarter(comId, period, year) : Month(comId, period, year);
            // For example, quarter 2 of 2024 for company 7 gives "Q2-2024-7", and month 6 gives
            // "M6-2024-7".
            string name = (quarter ? "Q" : "M") + period + "-" + year + "-" + comId;
            Directory.CreateDirectory("reports");
            File.WriteAllText("reports/usage-" + name + ".xml", r.Usage);
            File.WriteAllText("reports/printed-" + name + ".xml", r.Printed);
            // Month leaves this null, so no arising-date file is written for a month.
            if (r.UsageByArisingDate != null) File.WriteAllText("reports/usage-arising-" + name + ".xml", r.UsageByArisingDate);
            // Patterns such as "01GTKT0/001" contain a slash, which would otherwise be read as a
            // folder under reports/; here it becomes "01GTKT0001".
            foreach (var d in r.Details) File.WriteAllText("reports/detail-" + d.Key.Replace("/", "") + "-" + name + ".xml", d.Value);
            foreach (var d in r.Launches) File.WriteAllText("reports/launch-" + d.Key.Replace("/", "") + "-" + name + ".xml", d.Value);
            foreach (var u in ReadUsage(r.Usage))
                Console.WriteLine("{0} {1}: used {2:0}, cancelled invoices {3:0} ({4}), cancelled numbers {5:0} ({6}), left {7:0}", u.kHieuMauHDon, u.kHieuHDon, u.tongSoSuDung_cong, u.xoaBo_soLuong, u.xoaBo_so, u.huy_soLuong, u.huy_so, u.tonCuoiKy_soLuong);
            var sales = SalesTotals(r.SalesFile);
            foreach (var t in sales)
                Console.WriteLine("{0}: revenue {1:0}, VAT {2:0}", t.Key, t.Value[0], t.Value[1]);
            // Adds revenue and VAT over all four sections; "no VAT" contributes revenue only.
            decimal total = sales.Values.Sum(v => v[0] + v[1]);
            // The cast to long drops any fractional part before the amount is converted to words.
            Console.WriteLine("total {0:0}: {1}", total, NumberToLeter.DocTienBangChu((long)total));
            Console.WriteLine("written: reports/*-" + name + ".xml, " + r.SalesFile);
            return 0;
        }

        public static Result Quarter(int comId, int quarter, int year)
        {
            var svc = Service();
            // Counts quarters from January of the report year to the current quarter; in May 2025,
            // year 2024 gives 1*4 + 7/3 = 6.
            int current = (DateTime.Now.Year - year) * 4 + (DateTime.Now.Month + 2) / 3;
            var r = new Result
            {
                Usage = svc.Report(comId, quarter, year, current),
                UsageByArisingDate = svc.ReportByArisingDate(comId, quarter, year, current),
                SalesFile = svc.ReportQuarter(comId, quarter, year, current)
            };
            var com = IoC.Resolve<ICompanyService>().Getbykey(comId);
            // The printed form is built from the rows parsed back out of the usage XML rather than
            // from the service's objects.
            r.Printed = ReportUtils.WriteReport(quarter, year, ReadUsage(r.Usage).Select(Printable).ToList(), com);
            // Quarter 2 gives 1 April to 30 June: three months on from 1 April is 1 July, minus
            // one day. A quarter outside 1..4 makes the DateTime constructor throw.
            DateTime from = new DateTime(year, quarter * 3 - 2, 1), to = from.AddMonths(3).AddDays(-1);
            foreach (var pattern in Patterns(comId))
            {
                int total;
                // Details are limited to the quarter's dates, while the launch listing below is
                // given no dates.
                r.Details[pattern] = svc.ReportDetail(comId, pattern, null, 0, null, from, to, 0, 0, out total);
                r.Launches[pattern] = svc.ReportLaunch(comId, pattern, null, 0, null, null, null, null, 0, 0, out total);
            }
            return r;
        }

        public static Result Month(int comId, int month, int year)
        {
            var svc = Service();
            // Counts months from January of the report year; in June 2025, year 2024 gives 12 + 6
            // = 18.
            int current = (DateTime.Now.Year - year) * 12 + DateTime.Now.Month;
            var r = new Result
            {
                Usage = svc.ReportUserMonth(comId, month, year, current),
                SalesFile = svc.ReportMonth(comId, month, year, current)
            };
            // the invoices of the month by VAT rate, as the sales detail sorts them: no VAT (< 0), 0, 5, 10
            var byRate = new Dictionary<float, List<IInvoice>> { { -1, new List<IInvoice>() }, { 0, new List<IInvoice>() }, { 5, new List<IInvoice>() }, { 10, new List<IInvoice>() } };
            foreach (var pattern in Patterns(comId))
            {
                var invSrv = InvServiceFactory.GetService(pattern, comId);
                // Every negative rate is grouped under -1. Groups with any rate other than -1, 0,
                // 5 or 10 fail ContainsKey and are dropped.
                foreach (var g in invSrv.GetReportDetail(comId, pattern, year, month).GroupBy(s => s.VatRate < 0 ? -1 : s.VatRate))
                    if (byRate.ContainsKey(g.Key))
                        byRate[g.Key].AddRange(invSrv.GetByID(comId, g.Select(s => int.Parse(s.ID)).ToArray()).OrderBy(i => i.No));
            }
            var com = IoC.Resolve<ICompanyService>().Getbykey(comId);
            // Each list is sorted by No within one pattern's group, then appended pattern after
            // pattern, so a list is not ordered across patterns.
            r.Printed = ReportUtils.WriteHtml(month, year, byRate[-1], byRate[0], byRate[5], byRate[10], com);
            return r;
        }

        /// <summary>The rows (ChiTiet) of a usage report.</summary>
        public static List<UsageRow> ReadUsage(string xml)
        {
            var ser = new XmlSerializer(typeof(UsageRow));
            // Each ChiTiet element, at any depth, is deserialized on its own; a report with no
            // ChiTiet gives an empty list.
            return XDocument.Parse(xml).Descendants("ChiTiet").Select(e => (UsageRow)ser.Deserialize(e.CreateReader())).ToList();
        }

        /// <summary>Revenue and VAT of the sales detail file by section (HHDVKChiuThue, HHDVThue0, HHDVThue5, HHDVThue10).</summary>
        public static Dictionary<string, decimal[]> SalesTotals(string salesFile)
        {
            // Single throws unless the file holds exactly one PL01_1_GTGT element.
            var pl = XDocument.Load(salesFile).Descendants("PL01_1_GTGT").Single();
            // A missing total reads as 0, and a repeated one throws. Values are parsed with the
            // invariant culture, so "1234.5" uses a dot.
            Func<string, decimal> num = n => pl.Descendants(n).Select(e => decimal.Parse(e.Value, CultureInfo.InvariantCulture)).SingleOrDefault();
            return new Dictionary<string, decimal[]>
            {
                { "no VAT", new[] { num("tongDThuBRaKChiuThue"), 0m } },
                { "VAT 0%", new[] { num("tongDThuBRaThue0"), num("tongThueBRaThue0") } },
                { "VAT 5%", new[] { num("tongDThuBRaThue5"), num("tongThueBRaThue5") } },
                { "VAT 10%", new[] { num("tongDThuBRaThue10"), num("tongThueBRaThue10") } },
            };
        }

        /// <summary>
        /// Quarter and Month call this before any report method, so the folders the service writes
        /// into exist.
        /// </summary>
        private static IReportService Service()
        {
            // the service joins its paths to BaseDirectory as they come (a test host gives it without the closing slash)
            foreach (var f in Folders) Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "Report/" + f);
            return IoC.Resolve<IReportService>();
        }

        private static List<string> Patterns(int comId)
        {
            // Distinct makes a pattern registered several times for the company get reported once.
            return IoC.Resolve<IRegisterTempService>().Query.Where(r => r.ComId == comId).Select(r => r.InvPattern).Distinct().ToList();
        }

        /// <summary>
        /// Maps a parsed usage row to the Report shape that WriteReport prints, with counts
        /// formatted without decimals (12 becomes "12").
        /// </summary>
        private static Report Printable(UsageRow u)
        {
            return new Report
            {
                RegName = u.tenHDon, InvPattern = u.kHieuMauHDon, InvSerial = u.kHieuHDon,
                TPS_Tong = u.soTonMuaTrKy_tongSo.ToString("0"), Ton_Tu = u.soTonDauKy_tuSo, Ton_Den = u.soTonDauKy_denSo,
                PS_Tu = u.muaTrongKy_tuSo, PS_Den = u.muaTrongKy_denSo,
                DDTong_Tu = u.tongSoSuDung_tuSo, DDTong_Den = u.tongSoSuDung_denSo, DD_Tong = u.tongSoSuDung_cong.ToString("0"),
                CT_Dung = u.soDaSDung.ToString("0"), CTXoa_SoLuong = u.xoaBo_soLuong.ToString("0"), CTXoa_So = u.xoaBo_so,
                CTHuy_SoLuong = u.huy_soLuong.ToString("0"), CTHuy_So = u.huy_so,
                TCK_Tu = u.tonCuoiKy_tuSo, TCK_Den = u.tonCuoiKy_denSo, TCK_Tong = u.tonCuoiKy_soLuong.ToString("0")
            };
        }
    }
}
