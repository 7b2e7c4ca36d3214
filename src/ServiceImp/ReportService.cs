/*
 * Builds one company's XML reports for an e-invoice service. The usage summaries (Report,
 * ReportUserMonth, ReportByArisingDate) cover each published invoice number block per quarter or
 * month. Each of them reads its own earlier file under the application base directory and returns
 * that file when it was written after the period ended. Otherwise it seeds opening ranges from the
 * previous period's file, rebuilds one row per publication from invoice queries, and saves the
 * result through SerializeReport. ReportMonth and ReportQuarter collect per-pattern statement
 * rows, split them by VAT rate and write a declaration file in SerializeReportDetail, returning
 * its path. ReportDetail and ReportLaunch filter and page invoices and build their XML in memory,
 * so the saved files are the only state shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using EInvoice.Core.IService;
using EInvoice.Core.Domain;
using FX.Data;
using FX.Core;
using FX.Utils;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using log4net;
using System.Xml.Linq;

namespace EInvoice.Core.ServiceImp
{
    /// <summary>
    /// Holds no per-call state beyond the number format field and the logger; every public method
    /// resolves its services through FX.Core.IoC or InvServiceFactory on each call, and all report
    /// files live under Report/ in the application base directory.
    /// </summary>
    public class ReportService : IReportService
    {
        /// <summary>
        /// Used as a custom numeric format where each 0 is a digit place, so numbers get leading
        /// zeros up to seven digits, e.g. 42 becomes 0000042, while longer numbers keep all their
        /// digits.
        /// </summary>
        private string MAX_NO_LENGTH = "0000000";
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ReportService));
        /// <summary>
        /// Builds the quarterly usage summary by PublishDate for company comId, returns it as XML
        /// and saves it as Report/THSD/{quarter}_{year}_{comId}.xml. currentquater must be at least
        /// quarter; earlier quarters may be served from the saved file, and opening ranges come
        /// from the previous quarter's file when a row there matches.
        /// </summary>
        public string Report(int comId, int quarter, int year, int currentquater)
        {
            DateTime FirstDate = new DateTime();
            DateTime LastDate = new DateTime();
            string Period = "";
            // Quarter bounds are whole days: LastDate is midnight at the start of the quarter's
            // last day, which is why later filters use LastDate.AddDays(1) as an exclusive upper
            // bound. A quarter outside 1 to 4 leaves both dates at DateTime's default value and
            // Period empty.
            if (quarter == 1)
            {
                Period = "Quý I";
                FirstDate = DateTime.ParseExact("01/01/" + year, "dd/MM/yyyy", null);
                LastDate = DateTime.ParseExact("31/03/" + year, "dd/MM/yyyy", null);
            }
            else if (quarter == 2)
            {
                Period = "Quý II";
                FirstDate = DateTime.ParseExact("01/04/" + year, "dd/MM/yyyy", null);
                LastDate = DateTime.ParseExact("30/06/" + year, "dd/MM/yyyy", null);
            }
            else if (quarter == 3)
            {
                Period = "Quý III";
                FirstDate = DateTime.ParseExact("01/07/" + year, "dd/MM/yyyy", null);
                LastDate = DateTime.ParseExact("30/09/" + year, "dd/MM/yyyy", null);
            }
            else if (quarter == 4)
            {
                Period = "Quý IV";
                FirstDate = DateTime.ParseExact("01/10/" + year, "dd/MM/yyyy", null);
                LastDate = DateTime.ParseExact("31/12/" + year, "dd/MM/yyyy", null);
            }
            string result = string.Empty;
            // The same name is read as cache here and overwritten at the end, e.g. quarter 2 of
            // company 7 maps to Report/THSD/2_<year>_7.xml under the base directory.
            string pathfile = AppDomain.CurrentDomain.BaseDirectory + string.Format("Report/THSD/{0}_{1}_{2}.xml", quarter, year, comId);
            // The exception is raised before any file is read or written.
            if (quarter > currentquater)
            {
                throw new Exception("sai tham so truyen vao. currentquater phai >= quater");
            }
            // Only past quarters may use the cache; the current quarter is always rebuilt and its
            // file overwritten.
            if (quarter < currentquater)
            {
                XmlDocument doc = new XmlDocument();
                // A null XmlResolver stops XmlDocument from fetching external DTDs or entities
                // while the file loads.
                doc.XmlResolver = null;
                try
                {
                    doc.Load(pathfile);
                    // The first ngayBCao element holds the date SerializeReport stamped when it
                    // wrote the file; if the element is missing, reading InnerText throws and the
                    // catch below rethrows.
                    string ngayBCao = doc.GetElementsByTagName("ngayBCao")[0].InnerText;
                    if (ngayBCao.Contains("/"))
                    {
                        // A dd/MM/yyyy value is reordered part by part into yyyy-MM-dd, so both
                        // stored forms reach ParseExact in a single format.
                        string[] parts = ngayBCao.Split('/');
                        ngayBCao = parts[2] + "-" + parts[1] + "-" + parts[0];
                    }
                    DateTime dt = DateTime.ParseExact(ngayBCao, "yyyy-MM-dd", null);
                    // The saved file is returned only when it was written after the quarter's last
                    // day. ngayBCao has no time part, so a file stamped on the last day itself
                    // equals LastDate and is rebuilt.
                    if (dt > LastDate)
                    {
                        return doc.OuterXml;
                    }
                }
                catch (Exception ex)
                {
                    // A missing file just means there is no cache and the report is rebuilt. Every
                    // other error, including a parse failure or a missing Report/THSD directory
                    // (DirectoryNotFoundException is not a FileNotFoundException), is rethrown.
                    if (!(ex is FileNotFoundException))
                        throw ex;
                }
            }

            string preFileConfig = "";
            // The previous period wraps across years: quarter 1 of year Y reads quarter 4 of year
            // Y-1, and any other quarter reads quarter-1 of the same year.
            if (quarter > 1)
                preFileConfig = string.Format("Report/THSD/{0}_{1}_{2}.xml", quarter - 1, year, comId);
            else
                preFileConfig = string.Format("Report/THSD/{0}_{1}_{2}.xml", 4, year - 1, comId);
            preFileConfig = AppDomain.CurrentDomain.BaseDirectory + preFileConfig;
            IList<Report> preReports = new List<Report>();
            // Any failure to load or parse the previous file is swallowed and leaves preReports
            // empty, so every row then computes its opening range from invoice queries.
            try
            {
                XmlDocument prexml = new XmlDocument();
                prexml.XmlResolver = null;
                string outerXml = "";
                prexml.Load(preFileConfig);
                outerXml = prexml.OuterXml;
                preReports = DeserializeReport(outerXml);
            }
            catch
            {
            }
            // Selects the company's publications that are not deleted, started on or before the
            // quarter's last day, and are either below StoppedPub or ended on or after the
            // quarter's first day. These status tests depend on the numeric order of the
            // EInvoiceStatus values.
            IQueryable<PublishInvoice> pubQuery = FX.Core.IoC.Resolve<IPublishInvoiceService>().Query
                                                                                               .Where(pub => pub.Status != EInvoiceStatus.DeletedPub
                                                                                                            && pub.RegisterTemplate.ComId == comId
                                                                                                            && pub.StartDate <= LastDate
                                                                                                            && (pub.Status < EInvoiceStatus.StoppedPub
                                                                                                                    || (pub.Status >= EInvoiceStatus.StoppedPub && pub.EndDate >= FirstDate)))
                                                                                               .OrderBy(pub => pub.RegisterTemplate.InvPattern)
                                                                                               .OrderBy(pub => pub.InvSerial)
                                                                                               .OrderBy(pub => pub.FromNo);
            // Loaded once; each publication below then runs its own invoice queries through the
            // service that InvServiceFactory returns for its pattern.
            List<PublishInvoice> allPubInvoices = pubQuery.ToList();
            IList<Report> Reports = new List<Report>();
            foreach (var item in allPubInvoices)
            {
                var service = InvServiceFactory.GetService(item.RegisterTemplate.InvPattern, comId);
                var report = new Report();
                report.tenHDon = item.RegisterTemplate.InvoiceTemp.InvCateName;
                report.kHieuMauHDon = item.RegisterTemplate.InvPattern;
                report.kHieuHDon = item.InvSerial;
                // Drops the last four characters of the pattern, e.g. an eleven-character pattern
                // keeps its first seven; a pattern shorter than four characters makes Remove throw
                // ArgumentOutOfRangeException.
                report.maHoaDon = item.RegisterTemplate.InvPattern.Remove(item.RegisterTemplate.InvPattern.Length - 4, 4);
                // A previous row matches on pattern, serial and a closing range that ends at this
                // block's ToNo. SingleOrDefault gives null when nothing matches but throws when
                // two previous rows match, and that exception is not caught here.
                var preReport = preReports.Where(r => r.kHieuMauHDon == item.RegisterTemplate.InvPattern
                                                     && r.kHieuHDon == item.InvSerial
                                                     && r.mtonCuoiKy_denSo == item.ToNo).SingleOrDefault();
                // A block whose StartDate falls from FirstDate up to, but not including, midnight
                // after the last day has no opening range; its whole FromNo..ToNo with Quantity
                // goes into the mmuaTrongKy fields instead.
                if (item.StartDate >= FirstDate && item.StartDate < LastDate.AddDays(1))
                {
                    report.mSoTonDauKy_tuSo = 0;
                    report.mSoTonDauKy_denSo = 0;
                    report.soTonMuaTrKy_tongSo = item.Quantity;
                    report.mmuaTrongKy_tuSo = item.FromNo;
                    report.mmuaTrongKy_denSo = item.ToNo;
                }
                else
                {
                    decimal fromNoDauKy = 0;
                    decimal ToNoDauKy = 0;
                    // Without a previous row, the opening range ends at ToNo and starts one past
                    // the highest number in this block already published before FirstDate.
                    if (preReport == null)
                    {
                        ToNoDauKy = item.ToNo;
                        var query = service.GetQuery<IInvoice>()
                                        .Where(inv => inv.ComID == comId
                                                    && inv.Pattern == item.RegisterTemplate.InvPattern
                                                    && inv.Serial == item.InvSerial
                                                    && inv.PublishDate < FirstDate
                                                    && inv.No <= item.ToNo
                                                    && inv.No >= item.FromNo)
                                        .Select(inv => inv.No);
                        try
                        {
                            fromNoDauKy = query.Max();
                        }
                        catch // do ko co hd nao
                        {
                        }
                        // Worked case: block 1..100 with numbers up to 50 published before the
                        // quarter gives 51..100. When none were published, Max throws, fromNoDauKy
                        // stays 0 and the block's FromNo is used. A highest number of exactly 0 is
                        // handled the same way.
                        if (fromNoDauKy == 0)
                            fromNoDauKy = item.FromNo;
                        else fromNoDauKy = fromNoDauKy + 1;
                    }
                    else
                    {
                        // A matching previous row hands its closing range over as this quarter's
                        // opening range, and no invoice query is made.
                        fromNoDauKy = preReport.mtonCuoiKy_tuSo;
                        ToNoDauKy = preReport.mtonCuoiKy_denSo;
                    }
                    report.mSoTonDauKy_tuSo = fromNoDauKy;
                    report.mSoTonDauKy_denSo = ToNoDauKy;
                    // The count is inclusive: 51..100 gives 100 - 51 + 1 = 50.
                    report.soTonMuaTrKy_tongSo = report.mSoTonDauKy_denSo - report.mSoTonDauKy_tuSo + 1;
                    report.mmuaTrongKy_tuSo = 0;
                    report.mmuaTrongKy_denSo = 0;
                }
                // The used range starts at the opening start, or at the block's FromNo when the
                // block began this quarter and its opening start is 0.
                report.mtongSoSuDung_tuSo = report.mSoTonDauKy_tuSo != 0 ? report.mSoTonDauKy_tuSo : report.mmuaTrongKy_tuSo;
                // Chooses between the used and unused branches. A block whose opening start equals
                // CurrentNo + 1 goes to the unused branch unless it is StoppedPub, and
                // CreatedStock always does. Blocks started this quarter have opening start 0, so
                // they reach the used branch unless CurrentNo is -1 or the status is CreatedStock.
                if (((report.mSoTonDauKy_tuSo != (item.CurrentNo + 1)) || item.Status == EInvoiceStatus.StoppedPub)
                    && (item.Status != EInvoiceStatus.CreatedStock))
                {
                    // This branch handles blocks whose EndDate is outside the quarter; a block
                    // that ended inside the quarter is counted as fully used in the else branch.
                    if (!(item.EndDate >= FirstDate && item.EndDate < LastDate.AddDays(1)))
                    {
                        report.huy_soLuong = 0;
                        report.huy_so = "";
                        // LastDate >= DateTime.Now holds only until the quarter's last day begins.
                        // Until then the used range ends at the live CurrentNo; from the last day
                        // on, it ends at the highest number published inside the quarter within
                        // the block.
                        if (LastDate >= DateTime.Now)
                            report.mtongSoSuDung_denSo = item.CurrentNo;
                        else
                        {
                            var query2 = service.GetQuery<IInvoice>()
                                         .Where(inv => inv.ComID == comId
                                                    && inv.Pattern == item.RegisterTemplate.InvPattern
                                                    && inv.Serial == item.InvSerial
                                                    && inv.PublishDate >= FirstDate
                                                    && inv.PublishDate < LastDate.AddDays(1)
                                                    && inv.No >= item.FromNo
                                                    && inv.No <= item.ToNo)
                                        .Select(inv => inv.No);
                            try
                            {
                                report.mtongSoSuDung_denSo = query2.Max();
                            }
                            catch
                            {
                                // Max throws when no invoice matches, and 0 then marks a quarter
                                // with nothing published.
                                report.mtongSoSuDung_denSo = 0;
                            }
                            // With nothing published this quarter, the whole remaining range
                            // carries over as the closing range and all usage totals are zero. The
                            // goto skips the replaced/canceled count below, so the xoaBo fields
                            // and soDaSDung keep the Report's defaults.
                            if (report.mtongSoSuDung_denSo == 0)
                            {
                                report.mtonCuoiKy_tuSo = (report.mSoTonDauKy_tuSo == 0) ? report.mmuaTrongKy_tuSo : report.mSoTonDauKy_tuSo;
                                report.mtonCuoiKy_denSo = item.ToNo;
                                report.tonCuoiKy_soLuong = report.soTonMuaTrKy_tongSo;
                                report.mtongSoSuDung_tuSo = 0;
                                report.mtongSoSuDung_denSo = 0;
                                report.tongSoSuDung_cong = 0;
                                goto addReport;
                            }
                        }
                        // Worked case: used 51..80 gives 80 - 51 + 1 = 30, and the closing range
                        // is 81..ToNo, e.g. 81..100 with 20 numbers.
                        report.tongSoSuDung_cong = report.mtongSoSuDung_denSo - report.mtongSoSuDung_tuSo + 1;
                        report.mtonCuoiKy_tuSo = report.mtongSoSuDung_denSo + 1;
                        report.mtonCuoiKy_denSo = item.ToNo;
                        report.tonCuoiKy_soLuong = report.mtonCuoiKy_denSo - report.mtonCuoiKy_tuSo + 1;
                    }
                    else // trong ki
                    {
                        // A block that ended inside the quarter counts its whole opening or
                        // purchased range as used and has no closing range.
                        report.mtongSoSuDung_denSo = item.ToNo;
                        report.tongSoSuDung_cong = report.soTonMuaTrKy_tongSo;
                        report.mtonCuoiKy_tuSo = 0;
                        report.mtonCuoiKy_denSo = 0;
                        report.tonCuoiKy_soLuong = 0;
                        var cancelService = FX.Core.IoC.Resolve<IInvCancelDetailsService>();
                        // Looks up a cancellation record for this block by pattern, serial, ToNo
                        // and company; when one exists, its quantity and its From and To numbers,
                        // padded to seven digits, fill huy_soLuong and huy_so.
                        var cancelInv = cancelService.GetCancelByPatternSerialComID(item.RegisterTemplate.InvPattern, item.InvSerial, item.ToNo, comId);
                        if (cancelInv != null)
                        {
                            report.huy_soLuong = cancelInv.Quantity;
                            report.huy_so = cancelInv.FromNo.ToString(MAX_NO_LENGTH) + " - "
                                          + cancelInv.ToNo.ToString(MAX_NO_LENGTH);
                        }
                    }
                    // Counts the replaced or canceled invoices published inside the quarter within
                    // this block; this runs for every used block except those that took the goto
                    // above.
                    var querys = service.IQuery<IInvoice>()
                                 .Where(inv => inv.ComID == comId
                                            && inv.Pattern == item.RegisterTemplate.InvPattern
                                            && inv.Serial == item.InvSerial
                                            && (inv.Status == InvoiceStatus.ReplacedInv || inv.Status == InvoiceStatus.CanceledInv)
                                            && inv.PublishDate >= FirstDate
                                            && inv.PublishDate < LastDate.AddDays(1)
                                            && inv.No >= item.FromNo
                                            && inv.No <= item.ToNo);
                    var nos = querys.Select(x => x.No).ToArray();
                    report.xoaBo_soLuong = nos == null ? 0 : nos.Count();
                    // The text stored in xoaBo_so is built from the collected numbers by
                    // Utils.getNoDescription.
                    report.xoaBo_so = nos == null ? "" : Utils.getNoDescription(nos);
                    // Worked case: 30 used, 2 replaced or canceled and 0 in a cancellation record
                    // give soDaSDung 28.
                    report.soDaSDung = report.tongSoSuDung_cong - report.xoaBo_soLuong - report.huy_soLuong;
                }
                else // chưa sử dụng
                {
                    // Unused blocks carry their opening range over as the closing range, or their
                    // purchased range when the block started this quarter, and keep the same
                    // count.
                    report.mtonCuoiKy_tuSo = report.mSoTonDauKy_tuSo == 0 ? report.mmuaTrongKy_tuSo : report.mSoTonDauKy_tuSo;
                    report.mtonCuoiKy_denSo = report.mSoTonDauKy_denSo == 0 ? report.mmuaTrongKy_denSo : report.mSoTonDauKy_denSo;
                    report.tonCuoiKy_soLuong = report.soTonMuaTrKy_tongSo;
                    report.mtongSoSuDung_tuSo = 0;
                    report.mtongSoSuDung_denSo = 0;
                    report.tongSoSuDung_cong = 0;
                }
            addReport:
                Reports.Add(report);
            }
            // The XML is reparsed and saved over this quarter's file. Later calls read that copy
            // both as cache and as the next quarter's previous file. XmlDocument.Save throws if
            // the Report/THSD directory does not exist.
            result = SerializeReport(Reports);
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(result);
            xmlDoc.Save(pathfile);
            return result;

        }
        /// <summary>
        /// Wraps all rows in a CTieuTKhaiChinh root. Each Report is serialized on its own, without
        /// declaration or namespace attributes, and the fragments are joined inside HoaDon. Rows
        /// get IDs ID_1, ID_2 and so on in list order, replacing any earlier ID. The three totals
        /// are sums over all rows, and ngayBCao is today's date, which the cache checks compare
        /// with the period end.
        /// </summary>
        private string SerializeReport(IList<Report> lstReport)
        {
            string XML = "";
            try
            {
                decimal soTonMuaTrKy_tongSo = 0; decimal tongSoSuDung_cong = 0; decimal tonCuoiKy_soLuong = 0;
                int i = 1;
                foreach (var Report in lstReport)
                {
                    Report.ID = string.Format("ID_{0}", i);
                    soTonMuaTrKy_tongSo = soTonMuaTrKy_tongSo + Report.soTonMuaTrKy_tongSo;
                    tongSoSuDung_cong = tongSoSuDung_cong + Report.tongSoSuDung_cong;
                    tonCuoiKy_soLuong = tonCuoiKy_soLuong + Report.tonCuoiKy_soLuong;
                    var itemXml = new StringBuilder();
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.OmitXmlDeclaration = true;
                    XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                    // Mapping the empty prefix to an empty namespace stops XmlSerializer from
                    // adding its default xsi and xsd declarations to each fragment.
                    ns.Add("", "");
                    XmlWriter writer = XmlWriter.Create(itemXml, settings);
                    XmlSerializer serializer = new XmlSerializer(typeof(Report));
                    serializer.Serialize(writer, Report, ns);
                    XML = XML + itemXml.ToString();
                    i++;
                }
                XmlDocument KhaiThue = new XmlDocument();
                XmlNode docNode = KhaiThue.CreateXmlDeclaration("1.0", "UTF-8", null);
                KhaiThue.AppendChild(docNode);
                XmlNode CtietTK = null;

                CtietTK = KhaiThue.CreateElement("CTieuTKhaiChinh");
                KhaiThue.AppendChild(CtietTK);

                XmlNode kyBCaoCuoi = KhaiThue.CreateElement("kyBCaoCuoi");
                kyBCaoCuoi.InnerText = "0";
                CtietTK.AppendChild(kyBCaoCuoi);

                XmlNode chuyenDiaDiem = KhaiThue.CreateElement("chuyenDiaDiem");
                chuyenDiaDiem.InnerText = "0";
                CtietTK.AppendChild(chuyenDiaDiem);

                XmlNode ngayDauKyBC = KhaiThue.CreateElement("ngayDauKyBC");
                ngayDauKyBC.InnerText = "";
                CtietTK.AppendChild(ngayDauKyBC);

                XmlNode ngayCuoiKyBC = KhaiThue.CreateElement("ngayCuoiKyBC");
                ngayCuoiKyBC.InnerText = "";
                CtietTK.AppendChild(ngayCuoiKyBC);

                XmlNode hoadon = KhaiThue.CreateElement("HoaDon");
                // Setting InnerXml parses the joined fragments as child elements of HoaDon, which
                // DeserializeReport later reads back.
                hoadon.InnerXml = XML;
                CtietTK.AppendChild(hoadon);

                XmlNode tongCongSoTonDKy = KhaiThue.CreateElement("tongCongSoTonDKy");
                // tongCongSoTonDKy holds the sum of soTonMuaTrKy_tongSo over all rows.
                tongCongSoTonDKy.InnerText = soTonMuaTrKy_tongSo.ToString();
                CtietTK.AppendChild(tongCongSoTonDKy);

                XmlNode tongCongSDung = KhaiThue.CreateElement("tongCongSDung");
                tongCongSDung.InnerText = tongSoSuDung_cong.ToString();
                CtietTK.AppendChild(tongCongSDung);

                XmlNode tongCongSoTonCKy = KhaiThue.CreateElement("tongCongSoTonCKy");
                tongCongSoTonCKy.InnerText = tonCuoiKy_soLuong.ToString();
                CtietTK.AppendChild(tongCongSoTonCKy);

                XmlNode nguoiLapBieu = KhaiThue.CreateElement("nguoiLapBieu");
                nguoiLapBieu.InnerText = "";
                CtietTK.AppendChild(nguoiLapBieu);

                XmlNode nguoiDaiDien = KhaiThue.CreateElement("nguoiDaiDien");
                nguoiDaiDien.InnerText = "";
                CtietTK.AppendChild(nguoiDaiDien);

                XmlNode ngayBCao = KhaiThue.CreateElement("ngayBCao");
                // This date is what the cache checks in Report, ReportUserMonth and
                // ReportByArisingDate parse with the yyyy-MM-dd format.
                ngayBCao.InnerText = DateTime.Now.ToString("yyyy-MM-dd");
                CtietTK.AppendChild(ngayBCao);

                return KhaiThue.InnerXml;
            }
            catch (Exception err)
            {
                XML = err.Message;
                throw err;
            }
        }
        /// <summary>
        /// Reads back a file produced by SerializeReport. Only HoaDon children named ChiTiet are
        /// read, each into a Report by XmlSerializer, and any other child is skipped. A missing
        /// HoaDon element makes the Elements call throw, and every caller swallows that into an
        /// empty list.
        /// </summary>
        private IList<Report> DeserializeReport(string XML)
        {
            IList<Report> lstReport = new List<Report>();
            XElement rest = XElement.Parse(XML);
            XElement CTieuTKhaiChinh = rest; // SerializeReport writes CTieuTKhaiChinh as the root
            XElement HoaDons = CTieuTKhaiChinh.Element("HoaDon");
            var tempHoaDon = HoaDons.Elements("ChiTiet").Select(c => c).ToList();
            foreach (var hoadon in tempHoaDon)
            {
                StringReader stringReader = new StringReader(hoadon.ToString());
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(Report));
                Report objectXML = (Report)xmlSerializer.Deserialize(stringReader);
                lstReport.Add(objectXML);
            }
            return lstReport;
        }
        /// <summary>
        /// Monthly usage summary by PublishDate, returned as XML and saved as
        /// Report/THSD_MONTH/{month}_{year}_{comId}.xml. It applies Report's per-publication rules
        /// to one calendar month, with a narrower cache window and a different closing rule for
        /// unused blocks.
        /// </summary>
        public string ReportUserMonth(int comId, int month, int year, int currentMonth)
        {
            DateTime FirstDate = new DateTime(year, month, 1);
            // Adding a month and subtracting a day lands on the month's last day at midnight for
            // any month length, including February in leap years.
            DateTime LastDate = FirstDate.AddMonths(1).AddDays(-1);
            string result = string.Empty;
            string pathfile = AppDomain.CurrentDomain.BaseDirectory + string.Format("Report/THSD_MONTH/{0}_{1}_{2}.xml", month, year, comId);
            if (month > currentMonth)
            {
                throw new Exception("sai tham so truyen vao. curentMonth phai >= month");
            }
            // Only months at least three before currentMonth may come from the file: with
            // currentMonth 5, months 1 and 2 can be cached while 3, 4 and 5 are always rebuilt.
            // ngayBCao must already be in yyyy-MM-dd form here, since no reordering is done.
            if (month < currentMonth - 2)
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                try
                {
                    doc.Load(pathfile);
                    string ngayBCao = doc.GetElementsByTagName("ngayBCao")[0].InnerText;
                    DateTime dt = DateTime.ParseExact(ngayBCao, "yyyy-MM-dd", null);
                    if (dt > LastDate)
                    {
                        return doc.OuterXml;
                    }
                }
                catch (Exception ex)
                {
                    if (!(ex is FileNotFoundException))
                        throw ex;
                }
            }

            string preFileConfig = "";
            // Month 1 reads month 12 of the previous year; any other month reads month-1 of the
            // same year.
            if (month > 1)
                preFileConfig = string.Format("Report/THSD_MONTH/{0}_{1}_{2}.xml", month - 1, year, comId);
            else
                preFileConfig = string.Format("Report/THSD_MONTH/{0}_{1}_{2}.xml", 12, year - 1, comId);
            preFileConfig = AppDomain.CurrentDomain.BaseDirectory + preFileConfig;
            IList<Report> preReports = new List<Report>();
            // Failures while loading the previous month's file are swallowed, so every row then
            // falls back to invoice queries for its opening range.
            try
            {
                XmlDocument prexml = new XmlDocument();
                prexml.XmlResolver = null;
                string outerXml = "";
                prexml.Load(preFileConfig);
                outerXml = prexml.OuterXml;
                preReports = DeserializeReport(outerXml);
            }
            catch
            {
            }
            IQueryable<PublishInvoice> pubQuery = FX.Core.IoC.Resolve<IPublishInvoiceService>().Query
                                                                                               .Where(pub => pub.Status != EInvoiceStatus.DeletedPub
                                                                                                            && pub.RegisterTemplate.ComId == comId
                                                                                                            && pub.StartDate <= LastDate
                                                                                                            && (pub.Status < EInvoiceStatus.StoppedPub
                                                                                                                    || (pub.Status >= EInvoiceStatus.StoppedPub && pub.EndDate >= FirstDate)))
                                                                                               .OrderBy(pub => pub.RegisterTemplate.InvPattern)
                                                                                               .OrderBy(pub => pub.InvSerial)
                                                                                               .OrderBy(pub => pub.FromNo);
            List<PublishInvoice> allPubInvoices = pubQuery.ToList();
            IList<Report> Reports = new List<Report>();
            foreach (var item in allPubInvoices)
            {
                var service = InvServiceFactory.GetService(item.RegisterTemplate.InvPattern, comId);
                var report = new Report();
                report.tenHDon = item.RegisterTemplate.InvoiceTemp.InvCateName;
                report.kHieuMauHDon = item.RegisterTemplate.InvPattern;
                report.kHieuHDon = item.InvSerial;
                report.maHoaDon = item.RegisterTemplate.InvPattern.Remove(item.RegisterTemplate.InvPattern.Length - 4, 4);
                var preReport = preReports.Where(r => r.kHieuMauHDon == item.RegisterTemplate.InvPattern
                                                     && r.kHieuHDon == item.InvSerial
                                                     && r.mtonCuoiKy_denSo == item.ToNo).SingleOrDefault();
                if (item.StartDate >= FirstDate && item.StartDate < LastDate.AddDays(1))
                {
                    report.mSoTonDauKy_tuSo = 0;
                    report.mSoTonDauKy_denSo = 0;
                    report.soTonMuaTrKy_tongSo = item.Quantity;
                    report.mmuaTrongKy_tuSo = item.FromNo;
                    report.mmuaTrongKy_denSo = item.ToNo;
                }
                else
                {
                    decimal fromNoDauKy = 0;
                    decimal ToNoDauKy = 0;
                    // Without a matching previous row, the opening range is rebuilt from the
                    // highest number published before the month started.
                    if (preReport == null)
                    {
                        ToNoDauKy = item.ToNo;
                        var query = service.GetQuery<IInvoice>()
                                        .Where(inv => inv.ComID == comId
                                                    && inv.Pattern == item.RegisterTemplate.InvPattern
                                                    && inv.Serial == item.InvSerial
                                                    && inv.PublishDate < FirstDate
                                                    && inv.No <= item.ToNo
                                                    && inv.No >= item.FromNo)
                                        .Select(inv => inv.No);
                        try
                        {
                            fromNoDauKy = query.Max();
                        }
                        catch // do ko co hd nao
                        {
                        }
                        if (fromNoDauKy == 0)
                            fromNoDauKy = item.FromNo;
                        else fromNoDauKy = fromNoDauKy + 1;
                    }
                    else
                    {
                        fromNoDauKy = preReport.mtonCuoiKy_tuSo;
                        ToNoDauKy = preReport.mtonCuoiKy_denSo;
                    }
                    report.mSoTonDauKy_tuSo = fromNoDauKy;
                    report.mSoTonDauKy_denSo = ToNoDauKy;
                    report.soTonMuaTrKy_tongSo = report.mSoTonDauKy_denSo - report.mSoTonDauKy_tuSo + 1;
                    report.mmuaTrongKy_tuSo = 0;
                    report.mmuaTrongKy_denSo = 0;
                }
                report.mtongSoSuDung_tuSo = report.mSoTonDauKy_tuSo != 0 ? report.mSoTonDauKy_tuSo : report.mmuaTrongKy_tuSo;
                if (((report.mSoTonDauKy_tuSo != (item.CurrentNo + 1)) || item.Status == EInvoiceStatus.StoppedPub)
                    && (item.Status != EInvoiceStatus.CreatedStock))
                {
                    if (!(item.EndDate >= FirstDate && item.EndDate < LastDate.AddDays(1)))
                    {
                        report.huy_soLuong = 0;
                        report.huy_so = "";
                        // The current month uses the live CurrentNo; a month whose last day has
                        // begun uses only invoices published within it.
                        if (LastDate >= DateTime.Now)
                            report.mtongSoSuDung_denSo = item.CurrentNo;
                        else
                        {
                            var query2 = service.GetQuery<IInvoice>()
                                         .Where(inv => inv.ComID == comId
                                                    && inv.Pattern == item.RegisterTemplate.InvPattern
                                                    && inv.Serial == item.InvSerial
                                                    && inv.PublishDate >= FirstDate
                                                    && inv.PublishDate < LastDate.AddDays(1)
                                                    && inv.No >= item.FromNo
                                                    && inv.No <= item.ToNo)
                                        .Select(inv => inv.No);
                            try
                            {
                                report.mtongSoSuDung_denSo = query2.Max();
                            }
                            catch
                            {
                                report.mtongSoSuDung_denSo = 0;
                            }
                            // With nothing published this month, the whole remaining range becomes
                            // the closing range and the goto skips the replaced/canceled count.
                            if (report.mtongSoSuDung_denSo == 0)
                            {
                                report.mtonCuoiKy_tuSo = (report.mSoTonDauKy_tuSo == 0) ? report.mmuaTrongKy_tuSo : report.mSoTonDauKy_tuSo;
                                report.mtonCuoiKy_denSo = item.ToNo;
                                report.tonCuoiKy_soLuong = report.soTonMuaTrKy_tongSo;
                                report.mtongSoSuDung_tuSo = 0;
                                report.mtongSoSuDung_denSo = 0;
                                report.tongSoSuDung_cong = 0;
                                goto addReport;
                            }
                        }
                        report.tongSoSuDung_cong = report.mtongSoSuDung_denSo - report.mtongSoSuDung_tuSo + 1;
                        report.mtonCuoiKy_tuSo = report.mtongSoSuDung_denSo + 1;
                        report.mtonCuoiKy_denSo = item.ToNo;
                        report.tonCuoiKy_soLuong = report.mtonCuoiKy_denSo - report.mtonCuoiKy_tuSo + 1;
                    }
                    else // trong ki
                    {
                        report.mtongSoSuDung_denSo = item.ToNo;
                        report.tongSoSuDung_cong = report.soTonMuaTrKy_tongSo;
                        report.mtonCuoiKy_tuSo = 0;
                        report.mtonCuoiKy_denSo = 0;
                        report.tonCuoiKy_soLuong = 0;
                        var cancelService = FX.Core.IoC.Resolve<IInvCancelDetailsService>();
                        var cancelInv = cancelService.GetCancelByPatternSerialComID(item.RegisterTemplate.InvPattern, item.InvSerial, item.ToNo, comId);
                        if (cancelInv != null)
                        {
                            report.huy_soLuong = cancelInv.Quantity;
                            report.huy_so = cancelInv.FromNo.ToString(MAX_NO_LENGTH) + " - "
                                          + cancelInv.ToNo.ToString(MAX_NO_LENGTH);
                        }
                    }
                    var querys = service.IQuery<IInvoice>()
                                 .Where(inv => inv.ComID == comId
                                            && inv.Pattern == item.RegisterTemplate.InvPattern
                                            && inv.Serial == item.InvSerial
                                            && (inv.Status == InvoiceStatus.ReplacedInv || inv.Status == InvoiceStatus.CanceledInv)
                                            && inv.PublishDate >= FirstDate
                                            && inv.PublishDate < LastDate.AddDays(1)
                                            && inv.No >= item.FromNo
                                            && inv.No <= item.ToNo);
                    var nos = querys.Select(x => x.No).ToArray();
                    report.xoaBo_soLuong = nos == null ? 0 : nos.Count();
                    report.xoaBo_so = nos == null ? "" : Utils.getNoDescription(nos);
                    report.soDaSDung = report.tongSoSuDung_cong - report.xoaBo_soLuong - report.huy_soLuong;
                }
                else // chưa sử dụng
                {
                    // Unused blocks copy the opening range as their closing range, with no
                    // purchased-range fallback, so a block started this month and left unused gets
                    // closing 0..0 while still reporting its Quantity as the count.
                    report.mtonCuoiKy_tuSo = report.mSoTonDauKy_tuSo;
                    report.mtonCuoiKy_denSo = report.mSoTonDauKy_denSo;
                    report.tonCuoiKy_soLuong = report.soTonMuaTrKy_tongSo;
                    report.mtongSoSuDung_tuSo = 0;
                    report.mtongSoSuDung_denSo = 0;
                    report.tongSoSuDung_cong = 0;
                }
            addReport:
                Reports.Add(report);
            }
            // The saved THSD_MONTH file is what the next month reads as its previous file.
            result = SerializeReport(Reports);
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(result);
            xmlDoc.Save(pathfile);
            return result;
      
        }
        /// <summary>
        /// Builds the monthly VAT declaration file Report/DETAIL_MONTH/{month}_{year}_{comId}.xml
        /// and returns its path rather than its contents. Months at least three before curentMonth
        /// reuse an existing file created after the month's last day; otherwise the file is
        /// regenerated from every invoice pattern the company has published.
        /// </summary>
        public string ReportMonth(int comId, int month, int year, int curentMonth)
        {
            DateTime FirstDate = new DateTime(year, month, 1);
            DateTime LastDate = FirstDate.AddMonths(1).AddDays(-1);
            string pathfile = AppDomain.CurrentDomain.BaseDirectory + string.Format("Report/DETAIL_MONTH/{0}_{1}_{2}.xml", month, year, comId);
            if (month > curentMonth)
            {
                throw new Exception("sai tham so truyen vao. curentMonth phai >= month");
            }
            // The cache check reads the file's creation time. LastDate is midnight at the start of
            // the last day, so a file created at any time on that day already counts as newer. Any
            // error in the check is ignored and leads to regeneration.
            if (month < curentMonth - 2)
            {
                try
                {
                    var curentFile = string.Empty;
                    if (File.Exists(pathfile))
                    {
                        var created = File.GetCreationTime(pathfile);
                        if (created > LastDate)
                        {
                            return pathfile; //tương đương path file
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }
            // File.CreateText would overwrite an existing file in place; deleting it first makes a
            // new file, whose creation time the cache check reads later.
            if (File.Exists(pathfile)) File.Delete(pathfile);
            var pubService = FX.Core.IoC.Resolve<IPublishInvoiceService>();
            // Collects the distinct patterns of the company's publications with status above
            // DeletedPub; each pattern gets its own invoice service from InvServiceFactory.
            var pubInvoicePattern = pubService.Query.Where(pub => pub.RegisterTemplate.ComId == comId
                                                              && pub.Status > EInvoiceStatus.DeletedPub)
                                                             .Select(pub => pub.RegisterTemplate.InvPattern)
                                                             .Distinct()
                                                             .ToList();
            List<InvStatement> inv0VAT = new List<InvStatement>();
            List<InvStatement> invVAT0 = new List<InvStatement>();
            List<InvStatement> invVAT5 = new List<InvStatement>();
            List<InvStatement> invVAT10 = new List<InvStatement>();
            List<InvStatement> invVAT = new List<InvStatement>();
            foreach (var pub in pubInvoicePattern)
            {
                var service = InvServiceFactory.GetService(pub, comId);
                // GetReportDetail must return a list here, because a null result makes the Where
                // below throw ArgumentNullException.
                var lstReportDetail = service.GetReportDetail(comId, pub, year, month);
                // Rows are split into four groups by VatRate: negative, 0, 5 and 10, and rows with
                // any other rate are left out. Each pattern's rows are sorted by soHoaDon and then
                // appended after the previous pattern's, so each list is ordered only within
                // pattern blocks.
                var lstInv0VAT = lstReportDetail.Where(item => item.VatRate < 0);
                if (lstInv0VAT != null && lstInv0VAT.Count() > 0)
                    inv0VAT.AddRange(lstInv0VAT.OrderBy(item => item.soHoaDon));
                var lstInvVAT0 = lstReportDetail.Where(item => item.VatRate == 0);
                if (lstInvVAT0 != null && lstInvVAT0.Count() > 0)
                    invVAT0.AddRange(lstInvVAT0.OrderBy(item => item.soHoaDon));
                var lstInvVAT5 = lstReportDetail.Where(item => item.VatRate == 5);
                if (lstInvVAT5 != null && lstInvVAT5.Count() > 0)
                    invVAT5.AddRange(lstInvVAT5.OrderBy(item => item.soHoaDon));
                var lstInvVAT10 = lstReportDetail.Where(item => item.VatRate == 10);
                if (lstInvVAT10 != null && lstInvVAT10.Count() > 0)
                    invVAT10.AddRange(lstInvVAT10.OrderBy(item => item.soHoaDon));
            }
            return SerializeReportDetail(inv0VAT, invVAT0, invVAT5, invVAT10, pathfile, FirstDate, LastDate, comId);
        }
        /// <summary>
        /// Writes the declaration XML line by line to pathfile and returns that path. Header fields
        /// come from the company found by Getbykey(comId); TaxCode and Phone are written as raw
        /// text, Name and Address inside CDATA. The appendix has one section per VAT group, each
        /// listing its rows and totals, followed by a grand total.
        /// </summary>
        private string SerializeReportDetail(IList<InvStatement> Inv0VAT, IList<InvStatement> InvVAT0, IList<InvStatement> InvVAT5, IList<InvStatement> InvVAT10, string pathfile, DateTime FirstDate, DateTime LastDate, int comId)
        {
            string fromdate = FirstDate.ToString("dd/MM/yyyy");
            string todate = LastDate.ToString("dd/MM/yyyy");
            var cpnService = FX.Core.IoC.Resolve<ICompanyService>();
            var cpn = cpnService.Getbykey(comId);
            // File.CreateText writes UTF-8 without a byte order mark, matching the declaration
            // line; the using block disposes the writer and closes the file even if a write
            // throws.
            using (TextWriter tw = File.CreateText(pathfile))
            {
                tw.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                tw.WriteLine("<HSoThueDTu>");
                tw.WriteLine("<HSoKhaiThue>");
                tw.WriteLine("<TTinChung>");
                tw.WriteLine("<TTinDVu>");
                tw.WriteLine("<maDVu></maDVu>");
                tw.WriteLine("<tenDVu></tenDVu>");
                tw.WriteLine("<pbanDVu></pbanDVu>");
                tw.WriteLine("<ttinNhaCCapDVu></ttinNhaCCapDVu>");
                tw.WriteLine("</TTinDVu>");
                tw.WriteLine("<TTinTKhaiThue>");
                tw.WriteLine("<TKhaiThue>");
                tw.WriteLine("<maTKhai></maTKhai>");
                tw.WriteLine("<tenTKhai></tenTKhai>");
                tw.WriteLine("<moTaBMau>(Ban hành kèm theo Thông tư số 119/2014/TT-BTC ngày 25/8/2014 của Bộ Tài chính)</moTaBMau>");
                tw.WriteLine("<pbanTKhaiXML>2.0.7</pbanTKhaiXML>");
                tw.WriteLine("<loaiTKhai>C</loaiTKhai>");
                tw.WriteLine("<soLan>0</soLan>");
                tw.WriteLine("<KyKKhaiThue>");

                int nam = FirstDate.Year;
                string thang = null;
                // A period spanning more than one month is written as quarterly (Q) with the
                // quarter number taken from FirstDate's month, e.g. a start in month 7 gives
                // 03/year. A single month is written as M with a two-digit month, e.g. 04/year.
                if (FirstDate.Month != LastDate.Month)
                {
                    string quy = String.Empty;
                    if (FirstDate.Month <= 3)
                        quy = "01";
                    else if (FirstDate.Month <= 6)
                        quy = "02";
                    else if (FirstDate.Month <= 9)
                        quy = "03";
                    else quy = "04";
                    tw.WriteLine("<kieuKy>Q</kieuKy>");
                    tw.WriteLine("<kyKKhai>" + quy + "/" + nam + "</kyKKhai>");
                }
                else
                {
                    thang = FirstDate.Month.ToString("00");
                    tw.WriteLine("<kieuKy>M</kieuKy>");
                    tw.WriteLine("<kyKKhai>" + thang + "/" + nam + "</kyKKhai>");
                }
                tw.WriteLine("<kyKKhaiTuNgay>" + fromdate + "</kyKKhaiTuNgay>");
                tw.WriteLine("<kyKKhaiDenNgay>" + todate + "</kyKKhaiDenNgay>");
                // In the quarterly case thang stays null, and concatenating null produces empty
                // kyKKhaiTuThang and kyKKhaiDenThang elements.
                tw.WriteLine("<kyKKhaiTuThang>" + thang + "</kyKKhaiTuThang>");
                tw.WriteLine("<kyKKhaiDenThang>" + thang + "</kyKKhaiDenThang>");
                tw.WriteLine("</KyKKhaiThue>");
                tw.WriteLine("<maCQTNoiNop></maCQTNoiNop>");
                tw.WriteLine("<tenCQTNoiNop></tenCQTNoiNop>");
                tw.WriteLine("<ngayLapTKhai>" + DateTime.Now.ToString("yyyy-MM-dd") + "</ngayLapTKhai>");
                tw.WriteLine("<GiaHan>");
                tw.WriteLine("<maLyDoGiaHan></maLyDoGiaHan>");
                tw.WriteLine("<lyDoGiaHan></lyDoGiaHan>");
                tw.WriteLine("</GiaHan>");
                tw.WriteLine("<nguoiKy></nguoiKy>");
                tw.WriteLine("<ngayKy></ngayKy>");
                tw.WriteLine("<nganhNgheKD></nganhNgheKD>");
                tw.WriteLine("</TKhaiThue>");
                tw.WriteLine("<NNT>");
                tw.WriteLine("<mst>" + cpn.TaxCode + "</mst>");
                tw.WriteLine("<tenNNT><![CDATA[" + cpn.Name + "]]></tenNNT>");
                tw.WriteLine("<dchiNNT><![CDATA[" + cpn.Address + "]]></dchiNNT>");
                tw.WriteLine("<phuongXa></phuongXa>");
                tw.WriteLine("<maHuyenNNT></maHuyenNNT>");
                tw.WriteLine("<tenHuyenNNT></tenHuyenNNT>");
                tw.WriteLine("<maTinhNNT></maTinhNNT>");
                tw.WriteLine("<tenTinhNNT></tenTinhNNT>");
                tw.WriteLine("<dthoaiNNT>" + cpn.Phone + "</dthoaiNNT>");
                tw.WriteLine("<faxNNT></faxNNT>");
                tw.WriteLine("<emailNNT></emailNNT>");
                tw.WriteLine("\t</NNT>");
                tw.WriteLine("</TTinTKhaiThue>");
                tw.WriteLine("</TTinChung>");
                tw.WriteLine(" <CTieuTKhaiChinh>");
                tw.WriteLine("<tieuMucHachToan></tieuMucHachToan>");
                tw.WriteLine("<ct21></ct21>");
                tw.WriteLine("<ct22></ct22>");
                tw.WriteLine("<GiaTriVaThueGTGTHHDVMuaVao>");
                tw.WriteLine("<ct23></ct23>");
                tw.WriteLine("<ct24></ct24>");
                tw.WriteLine("</GiaTriVaThueGTGTHHDVMuaVao>");
                tw.WriteLine("<ct25></ct25>");
                tw.WriteLine("<ct26></ct26>");
                tw.WriteLine("<HHDVBRaChiuThueGTGT>");
                tw.WriteLine("\t<ct27></ct27>");
                tw.WriteLine("\t<ct28></ct28>");
                tw.WriteLine("</HHDVBRaChiuThueGTGT>");
                tw.WriteLine("<ct29></ct29>");
                tw.WriteLine("<HHDVBRaChiuTSuat5>");
                tw.WriteLine("\t<ct30></ct30>");
                tw.WriteLine("\t<ct31></ct31>");
                tw.WriteLine("</HHDVBRaChiuTSuat5>");
                tw.WriteLine("<HHDVBRaChiuTSuat10>");
                tw.WriteLine("\t<ct32></ct32>");
                tw.WriteLine("\t<ct33></ct33>");
                tw.WriteLine("\t</HHDVBRaChiuTSuat10>");
                tw.WriteLine("\t<TongDThuVaThueGTGTHHDVBRa>");
                tw.WriteLine("\t\t<ct34></ct34>");
                tw.WriteLine("\t\t<ct35></ct35>");
                tw.WriteLine("\t</TongDThuVaThueGTGTHHDVBRa>");
                tw.WriteLine("\t<ct36></ct36>");
                tw.WriteLine("\t<ct37></ct37>");
                tw.WriteLine("\t<ct38></ct38>");
                tw.WriteLine("\t<ct39></ct39>");
                tw.WriteLine("\t<ct40a></ct40a>");
                tw.WriteLine("\t<ct40b></ct40b>");
                tw.WriteLine("\t<ct40></ct40>");
                tw.WriteLine("\t<ct41></ct41>");
                tw.WriteLine("\t<ct42></ct42>");
                tw.WriteLine("\t<ct43></ct43>");
                tw.WriteLine("</CTieuTKhaiChinh>");

                tw.WriteLine("<PLuc>");
                tw.WriteLine("<PL01_1_GTGT>");
                tw.WriteLine("<HHDVKChiuThue>");
                tw.WriteLine("<ChiTietHHDVKChiuThue>");
                // tong sums untaxed revenue over all four groups and thuePhaiDong sums tax over
                // the 0, 5 and 10 percent groups. tongtemp and thuetemp hold one group's totals
                // and are reset before the next group.
                decimal tong = 0;
                decimal thuePhaiDong = 0;
                decimal tongtemp = 0;
                int i = 1;
                // The negative-rate group adds only revenue; each row's thueGTGT is written but
                // not summed.
                if (Inv0VAT.Count > 0)
                {
                    foreach (var inv in Inv0VAT)
                    {
                        tongtemp += inv.doanhThuChuaThueGTGT;
                        // WriteLine with a format string fills the placeholders through the
                        // writer's format provider, so decimal amounts follow the current culture.
                        // Newlines are stripped from the buyer name and note, and soHoaDon is
                        // padded to seven digits, e.g. 42 as 0000042.
                        tw.WriteLine("<HDonBRa id=\"ID_{0}\"><kyHieuMauHDon></kyHieuMauHDon><kyHieuHDon></kyHieuHDon><soHDon>{1}</soHDon><ngayPHanh>{2}</ngayPHanh><tenNMUA><![CDATA[{3}]]></tenNMUA><mstNMUA>{4}</mstNMUA><matHang></matHang><dsoBanChuaThue>{5}</dsoBanChuaThue><thueGTGT>{6}</thueGTGT><ghiChu><![CDATA[{7}]]></ghiChu></HDonBRa>"
                                           , i,
                                           inv.soHoaDon.ToString("0000000"),
                                           inv.ngayLapHD,
                                           (inv.tenNguoiMua == null) ? "" : inv.tenNguoiMua.Replace("\n", ""),
                                           inv.masoThueNguoiMua,
                                           inv.doanhThuChuaThueGTGT,
                                           inv.thueGTGT,
                                           (inv.ghiChu == null) ? "" : inv.ghiChu.Replace("\n", ""));
                        i++;
                    }
                }
                tw.WriteLine("</ChiTietHHDVKChiuThue>");
                tw.WriteLine("<tongDThuBRaKChiuThue>{0}</tongDThuBRaKChiuThue>", tongtemp);
                tw.WriteLine("</HHDVKChiuThue>");
                tong = tong + tongtemp;
                tongtemp = 0;
                decimal thuetemp = 0;
                tw.WriteLine("<HHDVThue0>");
                tw.WriteLine("<ChiTietHHDVThue0>");
                // Row IDs restart at 1 in every group, so an ID is unique only within its group.
                i = 1;
                if (InvVAT0.Count > 0)
                {
                    foreach (var inv in InvVAT0)
                    {
                        tongtemp += inv.doanhThuChuaThueGTGT;
                        thuetemp += inv.thueGTGT;
                        tw.WriteLine("<HDonBRa id=\"ID_{0}\"><kyHieuMauHDon></kyHieuMauHDon><kyHieuHDon></kyHieuHDon><soHDon>{1}</soHDon><ngayPHanh>{2}</ngayPHanh><tenNMUA><![CDATA[{3}]]></tenNMUA><mstNMUA>{4}</mstNMUA><matHang></matHang><dsoBanChuaThue>{5}</dsoBanChuaThue><thueGTGT>{6}</thueGTGT><ghiChu><![CDATA[{7}]]></ghiChu></HDonBRa>"
                                       , i,
                                       inv.soHoaDon.ToString("0000000"),
                                       inv.ngayLapHD,
                                       (inv.tenNguoiMua == null) ? "" : inv.tenNguoiMua.Replace("\n", ""),
                                       inv.masoThueNguoiMua,
                                       inv.doanhThuChuaThueGTGT,
                                       inv.thueGTGT,
                                       inv.ghiChu);
                        i++;
                    }
                }
                tw.WriteLine("</ChiTietHHDVThue0>");
                tw.WriteLine("<tongDThuBRaThue0>{0}</tongDThuBRaThue0><tongThueBRaThue0>{1}</tongThueBRaThue0>", tongtemp, thuetemp);
                tw.WriteLine("</HHDVThue0>");
                tong = tong + tongtemp;
                thuePhaiDong = thuePhaiDong + thuetemp;
                tongtemp = 0;
                thuetemp = 0;
                tw.WriteLine("<HHDVThue5>");
                tw.WriteLine("<ChiTietHHDVThue5>");
                i = 1;
                if (InvVAT5.Count > 0)
                {
                    foreach (var inv in InvVAT5)
                    {
                        tongtemp += inv.doanhThuChuaThueGTGT;
                        thuetemp += inv.thueGTGT;
                        tw.WriteLine("<HDonBRa id=\"ID_{0}\"><kyHieuMauHDon></kyHieuMauHDon><kyHieuHDon></kyHieuHDon><soHDon>{1}</soHDon><ngayPHanh>{2}</ngayPHanh><tenNMUA><![CDATA[{3}]]></tenNMUA><mstNMUA>{4}</mstNMUA><matHang></matHang><dsoBanChuaThue>{5}</dsoBanChuaThue><thueGTGT>{6}</thueGTGT><ghiChu><![CDATA[{7}]]></ghiChu></HDonBRa>"
                                       , i,
                                       inv.soHoaDon.ToString("0000000"),
                                       inv.ngayLapHD,
                                       (inv.tenNguoiMua == null) ? "" : inv.tenNguoiMua.Replace("\n", ""),
                                       inv.masoThueNguoiMua,
                                       inv.doanhThuChuaThueGTGT,
                                       inv.thueGTGT,
                                       inv.ghiChu);
                        i++;
                    }
                }
                tw.WriteLine("</ChiTietHHDVThue5>");
                tw.WriteLine("<tongDThuBRaThue5>{0}</tongDThuBRaThue5><tongThueBRaThue5>{1}</tongThueBRaThue5>", tongtemp, thuetemp);
                tw.WriteLine("</HHDVThue5>");
                tong = tong + tongtemp;
                thuePhaiDong = thuePhaiDong + thuetemp;
                tw.WriteLine("<HHDVThue10>");
                tw.WriteLine("<ChiTietHHDVThue10>");
                tongtemp = 0;
                thuetemp = 0;
                i = 1;
                if (InvVAT10.Count > 0)
                {
                    foreach (var inv in InvVAT10)
                    {
                        tongtemp += inv.doanhThuChuaThueGTGT;
                        thuetemp += inv.thueGTGT;
                        tw.WriteLine("<HDonBRa id=\"ID_{0}\"><kyHieuMauHDon></kyHieuMauHDon><kyHieuHDon></kyHieuHDon><soHDon>{1}</soHDon><ngayPHanh>{2}</ngayPHanh><tenNMUA><![CDATA[{3}]]></tenNMUA><mstNMUA>{4}</mstNMUA><matHang></matHang><dsoBanChuaThue>{5}</dsoBanChuaThue><thueGTGT>{6}</thueGTGT><ghiChu><![CDATA[{7}]]></ghiChu></HDonBRa>"
                                       , i,
                                       inv.soHoaDon.ToString("0000000"),
                                       inv.ngayLapHD,
                                       (inv.tenNguoiMua == null) ? "" : inv.tenNguoiMua.Replace("\n", ""),
                                       inv.masoThueNguoiMua,
                                       inv.doanhThuChuaThueGTGT,
                                       inv.thueGTGT,
                                       inv.ghiChu);
                        i++;
                    }
                }
                tw.WriteLine("</ChiTietHHDVThue10>");
                tw.WriteLine("<tongDThuBRaThue10>{0}</tongDThuBRaThue10><tongThueBRaThue10>{1}</tongThueBRaThue10>", tongtemp, thuetemp);
                tw.WriteLine("</HHDVThue10>");
                tong = tong + tongtemp;
                thuePhaiDong = thuePhaiDong + thuetemp;
                // tongDThuBRaChiuThue is always written as 0. Worked case: revenues 100, 200, 300
                // and 400 in the four groups give tongDThuBRa 1000, and taxes 0, 15 and 40 give
                // tongThueBRa 55.
                tw.WriteLine("<tongDThuBRa>{0}</tongDThuBRa><tongDThuBRaChiuThue>0</tongDThuBRaChiuThue><tongThueBRa>{1}</tongThueBRa>", tong, thuePhaiDong);
                tw.WriteLine("</PL01_1_GTGT>");
                tw.WriteLine("</PLuc>");
                tw.WriteLine("</HSoKhaiThue>");
                tw.WriteLine("</HSoThueDTu>");
            }
            return pathfile;
        }
        /// <summary>
        /// Quarterly VAT declaration saved as Report/DETAIL_QUARTER/{quarter}_{year}_{comId}.xml;
        /// returns the path. It follows ReportMonth but uses GetReportDetailQuarter and a cache for
        /// every earlier quarter. Its period spans three months, which makes SerializeReportDetail
        /// write a Q period.
        /// </summary>
        public string ReportQuarter(int comId, int quarter, int year, int curentquarter)
        {
            DateTime FirstDate = new DateTime();
            DateTime LastDate = new DateTime();
            if (quarter == 1)
            {
                FirstDate = DateTime.ParseExact("01/01/" + year, "dd/MM/yyyy", null);
                LastDate = DateTime.ParseExact("31/03/" + year, "dd/MM/yyyy", null);
            }
            else if (quarter == 2)
            {
                FirstDate = DateTime.ParseExact("01/04/" + year, "dd/MM/yyyy", null);
                LastDate = DateTime.ParseExact("30/06/" + year, "dd/MM/yyyy", null);
            }
            else if (quarter == 3)
            {
                FirstDate = DateTime.ParseExact("01/07/" + year, "dd/MM/yyyy", null);
                LastDate = DateTime.ParseExact("30/09/" + year, "dd/MM/yyyy", null);
            }
            else if (quarter == 4)
            {
                FirstDate = DateTime.ParseExact("01/10/" + year, "dd/MM/yyyy", null);
                LastDate = DateTime.ParseExact("31/12/" + year, "dd/MM/yyyy", null);
            }
            string pathfile = AppDomain.CurrentDomain.BaseDirectory + string.Format("Report/DETAIL_QUARTER/{0}_{1}_{2}.xml", quarter, year, comId);
            if (quarter > curentquarter)
            {
                throw new Exception("sai tham so truyen vao. curentMonth phai >= month");
            }
            // Any quarter before curentquarter may be served from an existing file created after
            // the quarter's last day.
            if (quarter < curentquarter)
            {
                try
                {
                    var curentFile = string.Empty;
                    if (File.Exists(pathfile))
                    {
                        var created = File.GetCreationTime(pathfile);
                        if (created > LastDate)
                        {
                            return pathfile; //tương đương path file
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }
            if (File.Exists(pathfile)) File.Delete(pathfile);
            var pubService = FX.Core.IoC.Resolve<IPublishInvoiceService>();
            var pubInvoicePattern = pubService.Query.Where(pub => pub.RegisterTemplate.ComId == comId
                                                              && pub.Status > EInvoiceStatus.DeletedPub)
                                                             .Select(pub => pub.RegisterTemplate.InvPattern)
                                                             .Distinct()
                                                             .ToList();
            List<InvStatement> inv0VAT = new List<InvStatement>();
            List<InvStatement> invVAT0 = new List<InvStatement>();
            List<InvStatement> invVAT5 = new List<InvStatement>();
            List<InvStatement> invVAT10 = new List<InvStatement>();
            List<InvStatement> invVAT = new List<InvStatement>();
            foreach (var pub in pubInvoicePattern)
            {
                var service = InvServiceFactory.GetService(pub, comId);
                var lstReportDetail = service.GetReportDetailQuarter(comId, pub, year, quarter);
                if (lstReportDetail == null) continue; // VATInvoiceService has no quarterly rows
                // Negative-rate rows are appended in the order the service returns them; the other
                // groups are sorted by soHoaDon within each pattern.
                var lstInv0VAT = lstReportDetail.Where(item => item.VatRate < 0);
                if (lstInv0VAT != null && lstInv0VAT.Count() > 0)
                    inv0VAT.AddRange(lstInv0VAT);
                var lstInvVAT0 = lstReportDetail.Where(item => item.VatRate == 0);
                if (lstInvVAT0 != null && lstInvVAT0.Count() > 0)
                    invVAT0.AddRange(lstInvVAT0.OrderBy(item => item.soHoaDon));
                var lstInvVAT5 = lstReportDetail.Where(item => item.VatRate == 5);
                if (lstInvVAT5 != null && lstInvVAT5.Count() > 0)
                    invVAT5.AddRange(lstInvVAT5.OrderBy(item => item.soHoaDon));
                var lstInvVAT10 = lstReportDetail.Where(item => item.VatRate == 10);
                if (lstInvVAT10 != null && lstInvVAT10.Count() > 0)
                    invVAT10.AddRange(lstInvVAT10.OrderBy(item => item.soHoaDon));
            }
            return SerializeReportDetail(inv0VAT, invVAT0, invVAT5, invVAT10, pathfile, FirstDate, LastDate, comId);
        }
        /// <summary>
        /// Returns one page of issued invoices for a pattern as XML from CreateXmlReportDetail and
        /// sets totalRecords through the out parameter. Status 1 keeps invoices that are neither
        /// replaced nor canceled, 3 keeps only those, and any other value applies no status filter.
        /// The date filter applies only when both dates are given and covers whole days, ToDate
        /// included.
        /// </summary>
        public string ReportDetail(int comId, string Pattern, string Serial, int Status, string ImportReport, DateTime? FromDate, DateTime? ToDate, int pageIndex, int pageSize, out int totalRecords)
        {
            var service = InvServiceFactory.GetService(Pattern, comId);
            IList<IInvoice> lstInv = new List<IInvoice>();
            // Projects each invoice into InvSearch with only the columns the XML needs, and
            // CusName falls back to Buyer when it is empty. Assigning this query to
            // IQueryable<IInvoice> below relies on the covariance of IQueryable<T>.
            var query = service.IQuery<IInvoice>()
                               .Where(inv => inv.Pattern == Pattern
                                          && inv.ComID == comId
                                          && inv.Status != InvoiceStatus.NewInv)
                               .Select(inv => new InvSearch
                               {
                                   id = inv.id,
                                   Pattern = inv.Pattern,
                                   Serial = inv.Serial,
                                   Status = inv.Status,
                                   CusName = string.IsNullOrEmpty(inv.CusName) ? inv.Buyer : inv.CusName,
                                   No = inv.No,
                                   ArisingDate = inv.ArisingDate
                               });
            if (!string.IsNullOrEmpty(Serial))
            {
                query = query.Where(inv => inv.Serial == Serial);
            }
            if (Status == 1)// trạng thái sử dụng
            {
                query = query.Where(inv => inv.Status != InvoiceStatus.ReplacedInv && inv.Status != InvoiceStatus.CanceledInv);
            }
            if (Status == 3)// trạng thái xóa bỏ
            {
                query = query.Where(inv => inv.Status == InvoiceStatus.ReplacedInv || inv.Status == InvoiceStatus.CanceledInv);
            }
            if (FromDate.HasValue && ToDate.HasValue)
            {
                query = query.Where(inv => inv.ArisingDate >= FromDate.Value && inv.ArisingDate < ToDate.Value.AddDays(1));
            }
            query = query.OrderBy(inv => inv.Pattern)
                         .OrderBy(inv => inv.Serial)
                         .OrderBy(inv => inv.No);
            IQueryable<IInvoice> result = query;
            // Paging reads ahead to estimate the total. Page 0 of size 10 skips 0 rows and takes
            // 41, so totalRecords is at most 41; page 3 skips 30 and takes 21, so it is at most
            // 51. Only the first pageSize rows are returned, and totalRecords acts as a lower
            // bound showing whether more pages exist.
            if (pageSize > 0)
            {
                var sizeTake = pageIndex <= 1 ? (4 - pageIndex) * pageSize + 1 : (2 * pageSize + 1);
                var lstInvTemp = result.Skip(pageIndex * pageSize)
                                    .Take(sizeTake)
                                    .ToList();
                totalRecords = pageIndex * pageSize + lstInvTemp.Count;
                lstInv = lstInvTemp.Take(pageSize).ToList();
            }
            else if (ImportReport == "1")
            {
                // An unpaged import report reads at most 200001 rows; reaching that count returns
                // the string Error instead of XML, with totalRecords already set to 200001.
                int total = 200001;
                lstInv = result.Take(total).ToList();
                totalRecords = lstInv.Count();
                if (totalRecords == 200001)
                    return "Error";
            }
            else
            {
                // Any other unpaged call loads every matching row.
                lstInv = result.ToList();
                totalRecords = lstInv.Count;
            }
            return CreateXmlReportDetail(lstInv, Status, Pattern, Serial, FromDate, ToDate, pageIndex, pageSize);
        }
        /// <summary>
        /// The header echoes the filters as passed: Status 1 or 3/5 becomes a label, any other
        /// value an empty TT, and missing dates give empty TuNgay or DenNgay. Each invoice becomes
        /// an Item with its number padded to seven digits and a status label for signed, canceled
        /// or replaced, and adjusted invoices, left empty for other statuses. Trang records page
        /// index and size as attributes.
        /// </summary>
        private string CreateXmlReportDetail(IList<IInvoice> lstInv, int Status, string Pattern, string Serial, DateTime? FromDate, DateTime? ToDate, int pageIndex, int pageSize)
        {
            XmlDocument doc = new XmlDocument();
            XmlNode docNode = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc.AppendChild(docNode);

            XmlNode root = doc.CreateElement("TKChiTiet");
            doc.AppendChild(root);

            XmlNode Mau = doc.CreateElement("Mau");
            Mau.InnerText = Pattern;

            XmlNode KyHieu = doc.CreateElement("KyHieu");
            KyHieu.InnerText = Serial;

            string strStatus = "";
            if (Status == 1)
                strStatus = "Hóa đơn sử dụng";
            else if (Status == 3 || Status == 5)
                strStatus = "Hóa đơn xóa bỏ";
            XmlNode TT = doc.CreateElement("TT");
            TT.InnerText = strStatus;

            XmlNode TuNgay = doc.CreateElement("TuNgay");
            if (FromDate.HasValue)
                TuNgay.InnerText = FromDate.Value.ToString("dd/MM/yyyy");

            XmlNode DenNgay = doc.CreateElement("DenNgay");
            if (ToDate.HasValue)
                DenNgay.InnerText = ToDate.Value.ToString("dd/MM/yyyy");

            root.AppendChild(Mau);
            root.AppendChild(KyHieu);
            root.AppendChild(TT);
            root.AppendChild(TuNgay);
            root.AppendChild(DenNgay);

            XmlNode Items = doc.CreateElement("Items");
            foreach (var inv in lstInv)
            {
                XmlNode Item = doc.CreateElement("Item");
                XmlNode Mauu = doc.CreateElement("Mau");
                Mauu.InnerText = inv.Pattern;

                XmlNode KH = doc.CreateElement("KyHieu");
                KH.InnerText = inv.Serial;

                XmlNode So = doc.CreateElement("So");
                So.InnerText = inv.No.ToString("0000000");

                XmlNode TenKH = doc.CreateElement("TenKH");
                TenKH.InnerText = inv.CusName;

                XmlNode NgayPH = doc.CreateElement("NgayPH");
                NgayPH.InnerText = inv.ArisingDate.ToString("dd/MM/yyyy");

                XmlNode TTT = doc.CreateElement("TT");
                if (inv.Status == InvoiceStatus.SignedInv)
                {
                    TTT.InnerText = "Hóa đơn đang sử dụng";
                }
                else if (inv.Status == InvoiceStatus.CanceledInv || inv.Status == InvoiceStatus.ReplacedInv)
                {
                    TTT.InnerText = "Hóa đơn xóa bỏ";
                }
                else if (inv.Status == InvoiceStatus.AdjustedInv)
                {
                    TTT.InnerText = "Hóa đơn điều chỉnh";
                }
                Item.AppendChild(Mauu);
                Item.AppendChild(KH);
                Item.AppendChild(So);
                Item.AppendChild(TenKH);
                Item.AppendChild(NgayPH);
                Item.AppendChild(TTT);
                Items.AppendChild(Item);
            }
            root.AppendChild(Items);
            XmlNode Trang = doc.CreateElement("Trang");
            XmlAttribute attrPage = doc.CreateAttribute("Trang");
            attrPage.Value = pageIndex.ToString();
            XmlAttribute attrSize = doc.CreateAttribute("KT");
            attrSize.Value = pageSize.ToString();
            Trang.Attributes.Append(attrPage);
            Trang.Attributes.Append(attrSize);
            root.AppendChild(Trang);
            return doc.InnerXml;
        }
        /// <summary>
        /// Lists created and published invoices for a pattern. Serial is matched exactly, InvNo
        /// exactly when above 0, CreateBy and PublishBy as substrings, and PublishDate as one whole
        /// day. Paging, the 200001-row import limit and totalRecords behave as in ReportDetail, and
        /// the XML comes from CreateXmlReportLaunch.
        /// </summary>
        public string ReportLaunch(int comId, string Pattern, string Serial, decimal InvNo, string CreateBy, string PublishBy, DateTime? PublishDate, string ImportReport, int pageIndex, int pageSize, out int totalRecords)
        {
            var service = InvServiceFactory.GetService(Pattern, comId);
            IList<IInvoice> lstInv = new List<IInvoice>();
            var query = service.IQuery<IInvoice>()
                               .Where(inv => inv.Pattern == Pattern
                                          && inv.ComID == comId
                                          && inv.Status != InvoiceStatus.NewInv)
                               .Select(inv => new InvSearch
                               {
                                   id = inv.id,
                                   No = inv.No,
                                   Pattern = inv.Pattern,
                                   Serial = inv.Serial,
                                   CreateDate = inv.CreateDate,
                                   CreateBy = inv.CreateBy,
                                   PublishDate = inv.PublishDate,
                                   PublishBy = inv.PublishBy
                               });
            if (!string.IsNullOrEmpty(Serial))
            {
                query = query.Where(inv => inv.Serial == Serial);
            }
            var No = Convert.ToDecimal(InvNo);
            if (InvNo > 0)
            {
                query = query.Where(inv => inv.No == InvNo);
            }
            if (!string.IsNullOrWhiteSpace(CreateBy))
                query = query.Where(inv => inv.CreateBy.Contains(CreateBy));
            if (!string.IsNullOrWhiteSpace(PublishBy))
                query = query.Where(inv => inv.PublishBy.Contains(PublishBy));
            // The window runs from PublishDate to one day later, so a date at midnight covers
            // exactly that calendar day.
            if (PublishDate != null)
                query = query.Where(inv => inv.PublishDate >= PublishDate.Value && inv.PublishDate < PublishDate.Value.AddDays(1));
            query = query.OrderBy(inv => inv.Pattern)
                         .OrderBy(inv => inv.Serial)
                         .OrderBy(inv => inv.No);
            IQueryable<IInvoice> result = query;
            if (pageSize > 0)
            {
                int sizeTake = pageIndex <= 1 ? (4 - pageIndex) * pageSize + 1 : (2 * pageSize + 1);
                var lstInvTemp = result.Skip(pageIndex * pageSize).Take(sizeTake).ToList();
                totalRecords = pageIndex * pageSize + lstInvTemp.Count;
                lstInv = lstInvTemp.Take(pageSize).ToList();
            }
            else if (ImportReport == "1")
            {
                int total = 200001;
                lstInv = result.Take(total).ToList();
                totalRecords = lstInv.Count();
                if (totalRecords == 200001)
                    return "Error";
            }
            else
            {
                lstInv = result.ToList();
                totalRecords = lstInv.Count;
            }
            return CreateXmlReportLaunch(lstInv, Pattern, Serial, CreateBy, PublishBy, PublishDate, pageIndex, pageSize);
        }
        /// <summary>
        /// Builds a TKTao_PH document: a header echoing the filters, one Item per invoice with its
        /// number padded to seven digits, creation and publish dates as dd/MM/yyyy with the names
        /// stored for each, and a Trang element holding page index and size.
        /// </summary>
        private string CreateXmlReportLaunch(IList<IInvoice> lstInv, string Pattern, string Serial, string CreateBy, string PublishBy, DateTime? PublishDate, int pageIndex, int pageSize)
        {
            XmlDocument doc = new XmlDocument();
            XmlNode docNode = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc.AppendChild(docNode);

            XmlNode root = doc.CreateElement("TKTao_PH");
            doc.AppendChild(root);

            XmlNode Mau = doc.CreateElement("Mau");
            Mau.InnerText = Pattern;

            XmlNode KyHieu = doc.CreateElement("KyHieu");
            KyHieu.InnerText = Serial;

            XmlNode NguoiTao = doc.CreateElement("NguoiTao");
            NguoiTao.InnerText = CreateBy;


            XmlNode NguoiPH = doc.CreateElement("NguoiPH");
            NguoiPH.InnerText = PublishBy;

            XmlNode NgayPH = doc.CreateElement("NgayPH");
            if (PublishDate.HasValue)
                NgayPH.InnerText = PublishDate.Value.ToString("dd/MM/yyyy");

            root.AppendChild(Mau);
            root.AppendChild(KyHieu);
            root.AppendChild(NguoiTao);
            root.AppendChild(NguoiPH);
            root.AppendChild(NgayPH);

            XmlNode Items = doc.CreateElement("Items");
            foreach (var inv in lstInv)
            {
                XmlNode Item = doc.CreateElement("Item");
                XmlNode So = doc.CreateElement("So");
                So.InnerText = inv.No.ToString("0000000");

                XmlNode Mauu = doc.CreateElement("Mau");
                Mauu.InnerText = inv.Pattern;

                XmlNode KH = doc.CreateElement("KyHieu");
                KH.InnerText = inv.Serial;

                XmlNode NgayTao = doc.CreateElement("NgayTao");
                NgayTao.InnerText = inv.CreateDate.ToString("dd/MM/yyyy");

                XmlNode NguoiTaoo = doc.CreateElement("NguoiTao");
                NguoiTaoo.InnerText = inv.CreateBy;

                XmlNode NPH = doc.CreateElement("NgayPH");
                NPH.InnerText = inv.PublishDate.ToString("dd/MM/yyyy");

                XmlNode NegPH = doc.CreateElement("NguoiPH");
                NegPH.InnerText = inv.PublishBy;

                Item.AppendChild(So);
                Item.AppendChild(Mauu);
                Item.AppendChild(KH);
                Item.AppendChild(NgayTao);
                Item.AppendChild(NguoiTaoo);
                Item.AppendChild(NPH);
                Item.AppendChild(NegPH);
                Items.AppendChild(Item);
            }
            root.AppendChild(Items);
            XmlNode Trang = doc.CreateElement("Trang");
            XmlAttribute attrPage = doc.CreateAttribute("Trang");
            attrPage.Value = pageIndex.ToString();
            XmlAttribute attrSize = doc.CreateAttribute("KT");
            attrSize.Value = pageSize.ToString();
            Trang.Attributes.Append(attrPage);
            Trang.Attributes.Append(attrSize);
            root.AppendChild(Trang);
            return doc.InnerXml;
        }

        /// <summary>
        /// Computes an invoice's signed amount from its products. Reducing adjustments count
        /// negatively, information-only adjustments as 0, and anything else as the sum of product
        /// Amounts. Replaced or canceled invoices always give 0, whatever their type. The cast to
        /// InvoiceBase throws InvalidCastException for other IInvoice implementations.
        /// </summary>
        private decimal TinhInvAmount(IInvoice Inv)
        {
            decimal result = 0;
            if (((InvoiceBase)Inv).Type == InvoiceType.ForAdjustReduce)
            {
                result = -Inv.Products.Sum(p => p.Amount);
            }
            else if (((InvoiceBase)Inv).Type == InvoiceType.ForAdjustInfo)
            {
                result = 0;
            }
            else
            {
                result = Inv.Products.Sum(p => p.Amount);
            }
            if (Inv.Status == InvoiceStatus.ReplacedInv || Inv.Status == InvoiceStatus.CanceledInv)
            {
                result = 0;
            }
            return result;
        }
        /// <summary>
        /// Applies the same sign rules to one product's Total, with type and status passed in. For
        /// example, Total 500 gives -500 on a reducing adjustment, 0 on an information adjustment
        /// or a canceled invoice, and 500 otherwise.
        /// </summary>
        private decimal TinhInvAmount(IProductInv iProd, InvoiceType type, InvoiceStatus status)
        {
            decimal result = 0;
            if (type == InvoiceType.ForAdjustReduce)
            {
                result = -iProd.Total;
            }
            else if (type == InvoiceType.ForAdjustInfo)
            {
                result = 0;
            }
            else
            {
                result = iProd.Total;
            }
            if (status == InvoiceStatus.ReplacedInv || status == InvoiceStatus.CanceledInv)
            {
                result = 0;
            }
            return result;
        }
        /// <summary>
        /// Applies the same rules to a product's VATAmount, so a reducing adjustment with VATAmount
        /// 50 yields -50.
        /// </summary>
        private decimal TinhVATAmount(IProductInv iProd, InvoiceType type, InvoiceStatus status)
        {
            decimal result = 0;
            if (type == InvoiceType.ForAdjustReduce)
            {
                result = -iProd.VATAmount;
            }
            else if (type == InvoiceType.ForAdjustInfo)
            {
                result = 0;
            }
            else
            {
                result = iProd.VATAmount;
            }
            if (status == InvoiceStatus.ReplacedInv || status == InvoiceStatus.CanceledInv)
            {
                result = 0;
            }
            return result;
        }
        /// <summary>
        /// Builds a ghichu element for an invoice. Adjustment types get their name from
        /// Utils.GetNameInvoiceType and other types get empty text. A replaced or canceled status
        /// overrides any of these with the canceled label, because that check runs last.
        /// </summary>
        private XmlNode ghichu(IInvoice Inv, XmlDocument xmlDoc)
        {
            XmlNode node = xmlDoc.CreateElement("ghichu");
            if (((InvoiceBase)Inv).Type == InvoiceType.ForAdjustReduce)
            {
                node.InnerText = Utils.GetNameInvoiceType(InvoiceType.ForAdjustReduce);
            }
            else if (((InvoiceBase)Inv).Type == InvoiceType.ForAdjustInfo)
            {
                node.InnerText = Utils.GetNameInvoiceType(InvoiceType.ForAdjustInfo);
            }
            else if (((InvoiceBase)Inv).Type == InvoiceType.ForAdjustAccrete)
            {
                node.InnerText = Utils.GetNameInvoiceType(InvoiceType.ForAdjustAccrete);
            }
            else
            {
                node.InnerText = "";
            }
            if (Inv.Status == InvoiceStatus.ReplacedInv || Inv.Status == InvoiceStatus.CanceledInv)
            {
                node.InnerText = "Đã hủy";
            }
            return node;

        }
        /// <summary>
        /// Rounds to a whole number and groups its digits in threes separated by dots. Math.Round
        /// without a mode rounds halves to even, so 2.5 becomes 2.
        /// </summary>
        private string FormatAmount(decimal amount)
        {
            amount = Math.Round(amount);
            var returnAmount = "";
            // Worked case 1234567: remainders 567 and 234 are prepended as 567. and then 234.567.,
            // leaving 1. The result 1.234.567. then loses its trailing dot. The C# remainder keeps
            // the dividend's sign, so for -1234 the remainder is -234, Math.Abs pads it, and the
            // sign stays on the leading part: -1.234.
            while (amount >= 1000 || amount <= -1000)
            {
                decimal mod = amount % 1000;
                // The 000 format keeps inner groups at three digits, e.g. a remainder of 5 is
                // written 005.
                string sMod = Math.Abs(mod).ToString("000");
                returnAmount = sMod + "." + returnAmount;
                amount = (amount - mod) / 1000;
            }
            // Rounded values from -999 to 999 never enter the loop and are written as plain
            // numbers.
            if (returnAmount.Equals(""))
            {
                returnAmount = amount.ToString();
            }
            else
            {
                returnAmount = amount.ToString() + "." + returnAmount;
                returnAmount = returnAmount.Remove(returnAmount.Length - 1, 1);
            }
            return returnAmount;
        }
        /// <summary>
        /// Quarterly usage summary keyed on ArisingDate instead of PublishDate, saved as
        /// Report/THSD_ARI/{quarter}_{year}_{comId}.xml. Its per-publication rules match Report,
        /// including the purchased-range fallback for unused blocks. The opening-range query, the
        /// usage maximum and the replaced/canceled count all filter on ArisingDate.
        /// </summary>
        public string ReportByArisingDate(int comId, int quarter, int year,int currentquater)
        {
            DateTime FirstDate = new DateTime();
            DateTime LastDate = new DateTime();
            string Period = "";
            if (quarter == 1)
            {
                Period = "Quý I";
                FirstDate = DateTime.ParseExact("01/01/" + year, "dd/MM/yyyy", null);
                LastDate = DateTime.ParseExact("31/03/" + year, "dd/MM/yyyy", null);
            }
            else if (quarter == 2)
            {
                Period = "Quý II";
                FirstDate = DateTime.ParseExact("01/04/" + year, "dd/MM/yyyy", null);
                LastDate = DateTime.ParseExact("30/06/" + year, "dd/MM/yyyy", null);
            }
            else if (quarter == 3)
            {
                Period = "Quý III";
                FirstDate = DateTime.ParseExact("01/07/" + year, "dd/MM/yyyy", null);
                LastDate = DateTime.ParseExact("30/09/" + year, "dd/MM/yyyy", null);
            }
            else if (quarter == 4)
            {
                Period = "Quý IV";
                FirstDate = DateTime.ParseExact("01/10/" + year, "dd/MM/yyyy", null);
                LastDate = DateTime.ParseExact("31/12/" + year, "dd/MM/yyyy", null);
            }
            string result = string.Empty;
            string pathfile = AppDomain.CurrentDomain.BaseDirectory + string.Format("Report/THSD_ARI/{0}_{1}_{2}.xml", quarter, year, comId);
            if (quarter > currentquater)
            {
                throw new Exception("sai tham so truyen vao. currentquater phai >= quater");
            }
            // Only quarters at least three before currentquater use the cache, e.g. currentquater
            // 4 allows quarter 1 only. ngayBCao must be in yyyy-MM-dd form, as no reordering is
            // done.
            if (quarter < currentquater - 2)
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                try
                {
                    doc.Load(pathfile);
                    string ngayBCao = doc.GetElementsByTagName("ngayBCao")[0].InnerText;
                    DateTime dt = DateTime.ParseExact(ngayBCao, "yyyy-MM-dd", null);
                    if (dt > LastDate)
                    {
                        return doc.OuterXml;
                    }
                }
                catch (Exception ex)
                {
                    if (!(ex is FileNotFoundException))
                        throw ex;
                }
            }

            string preFileConfig = "";
            // The previous period is read from THSD_ARI, so this summary chains only with its own
            // earlier files and never with THSD.
            if (quarter > 1)
                preFileConfig = string.Format("Report/THSD_ARI/{0}_{1}_{2}.xml", quarter - 1, year, comId);
            else
                preFileConfig = string.Format("Report/THSD_ARI/{0}_{1}_{2}.xml", 4, year - 1, comId);
            preFileConfig = AppDomain.CurrentDomain.BaseDirectory + preFileConfig;
            IList<Report> preReports = new List<Report>();
            try
            {
                XmlDocument prexml = new XmlDocument();
                prexml.XmlResolver = null;
                string outerXml = "";
                prexml.Load(preFileConfig);
                outerXml = prexml.OuterXml;
                preReports = DeserializeReport(outerXml);
            }
            catch
            {
            }
            IQueryable<PublishInvoice> pubQuery = FX.Core.IoC.Resolve<IPublishInvoiceService>().Query
                                                                                               .Where(pub => pub.Status != EInvoiceStatus.DeletedPub
                                                                                                            && pub.RegisterTemplate.ComId == comId
                                                                                                            && pub.StartDate <= LastDate
                                                                                                            && (pub.Status < EInvoiceStatus.StoppedPub
                                                                                                                    || (pub.Status >= EInvoiceStatus.StoppedPub && pub.EndDate >= FirstDate)))
                                                                                               .OrderBy(pub => pub.RegisterTemplate.InvPattern)
                                                                                               .OrderBy(pub => pub.InvSerial)
                                                                                               .OrderBy(pub => pub.FromNo);
            List<PublishInvoice> allPubInvoices = pubQuery.ToList();
            IList<Report> Reports = new List<Report>();
            foreach (var item in allPubInvoices)
            {
                var service = InvServiceFactory.GetService(item.RegisterTemplate.InvPattern, comId);
                var report = new Report();
                report.tenHDon = item.RegisterTemplate.InvoiceTemp.InvCateName;
                report.kHieuMauHDon = item.RegisterTemplate.InvPattern;
                report.kHieuHDon = item.InvSerial;
                report.maHoaDon = item.RegisterTemplate.InvPattern.Remove(item.RegisterTemplate.InvPattern.Length - 4, 4);
                var preReport = preReports.Where(r => r.kHieuMauHDon == item.RegisterTemplate.InvPattern
                                                     && r.kHieuHDon == item.InvSerial
                                                     && r.mtonCuoiKy_denSo == item.ToNo).SingleOrDefault();
                if (item.StartDate >= FirstDate && item.StartDate < LastDate.AddDays(1))
                {
                    report.mSoTonDauKy_tuSo = 0;
                    report.mSoTonDauKy_denSo = 0;
                    report.soTonMuaTrKy_tongSo = item.Quantity;
                    report.mmuaTrongKy_tuSo = item.FromNo;
                    report.mmuaTrongKy_denSo = item.ToNo;
                }
                else
                {
                    decimal fromNoDauKy = 0;
                    decimal ToNoDauKy = 0;
                    if (preReport == null)
                    {
                        ToNoDauKy = item.ToNo;
                        // The opening start becomes one past the highest number in the block whose
                        // ArisingDate is before the quarter.
                        var query = service.GetQuery<IInvoice>()
                                        .Where(inv => inv.ComID == comId
                                                    && inv.Pattern == item.RegisterTemplate.InvPattern
                                                    && inv.Serial == item.InvSerial
                                                    && inv.ArisingDate < FirstDate
                                                    && inv.No <= item.ToNo
                                                    && inv.No >= item.FromNo)
                                        .Select(inv => inv.No);
                        try
                        {
                            fromNoDauKy = query.Max();
                        }
                        catch // do ko co hd nao
                        {
                        }
                        if (fromNoDauKy == 0)
                            fromNoDauKy = item.FromNo;
                        else fromNoDauKy = fromNoDauKy + 1;
                    }
                    else
                    {
                        fromNoDauKy = preReport.mtonCuoiKy_tuSo;
                        ToNoDauKy = preReport.mtonCuoiKy_denSo;
                    }
                    report.mSoTonDauKy_tuSo = fromNoDauKy;
                    report.mSoTonDauKy_denSo = ToNoDauKy;
                    report.soTonMuaTrKy_tongSo = report.mSoTonDauKy_denSo - report.mSoTonDauKy_tuSo + 1;
                    report.mmuaTrongKy_tuSo = 0;
                    report.mmuaTrongKy_denSo = 0;
                }
                report.mtongSoSuDung_tuSo = report.mSoTonDauKy_tuSo != 0 ? report.mSoTonDauKy_tuSo : report.mmuaTrongKy_tuSo;
                if (((report.mSoTonDauKy_tuSo != (item.CurrentNo + 1)) || item.Status == EInvoiceStatus.StoppedPub)
                    && (item.Status != EInvoiceStatus.CreatedStock))
                {
                    if (!(item.EndDate >= FirstDate && item.EndDate < LastDate.AddDays(1)))
                    {
                        report.huy_soLuong = 0;
                        report.huy_so = "";
                        // The current quarter takes the live CurrentNo; once the last day has
                        // begun, the highest number arising inside the quarter within the block is
                        // used.
                        if (LastDate >= DateTime.Now)
                            report.mtongSoSuDung_denSo = item.CurrentNo;
                        else
                        {
                            var query2 = service.GetQuery<IInvoice>()
                                         .Where(inv => inv.ComID == comId
                                                    && inv.Pattern == item.RegisterTemplate.InvPattern
                                                    && inv.Serial == item.InvSerial
                                                    && inv.ArisingDate >= FirstDate
                                                    && inv.ArisingDate < LastDate.AddDays(1)
                                                    && inv.No <= item.ToNo
                                                    && inv.No >= item.FromNo)
                                        .Select(inv => inv.No);
                            try
                            {
                                report.mtongSoSuDung_denSo = query2.Max();
                            }
                            catch
                            {
                                report.mtongSoSuDung_denSo = 0;
                            }
                            if (report.mtongSoSuDung_denSo == 0)
                            {
                                report.mtonCuoiKy_tuSo = (report.mSoTonDauKy_tuSo == 0) ? report.mmuaTrongKy_tuSo : report.mSoTonDauKy_tuSo;
                                report.mtonCuoiKy_denSo = item.ToNo;
                                report.tonCuoiKy_soLuong = report.soTonMuaTrKy_tongSo;
                                report.mtongSoSuDung_tuSo = 0;
                                report.mtongSoSuDung_denSo = 0;
                                report.tongSoSuDung_cong = 0;
                                goto addReport;
                            }
                        }
                        report.tongSoSuDung_cong = report.mtongSoSuDung_denSo - report.mtongSoSuDung_tuSo + 1;
                        report.mtonCuoiKy_tuSo = report.mtongSoSuDung_denSo + 1;
                        report.mtonCuoiKy_denSo = item.ToNo;
                        report.tonCuoiKy_soLuong = report.mtonCuoiKy_denSo - report.mtonCuoiKy_tuSo + 1;
                    }
                    else // trong ki
                    {
                        report.mtongSoSuDung_denSo = item.ToNo;
                        report.tongSoSuDung_cong = report.soTonMuaTrKy_tongSo;
                        report.mtonCuoiKy_tuSo = 0;
                        report.mtonCuoiKy_denSo = 0;
                        report.tonCuoiKy_soLuong = 0;
                        var cancelService = FX.Core.IoC.Resolve<IInvCancelDetailsService>();
                        var cancelInv = cancelService.GetCancelByPatternSerialComID(item.RegisterTemplate.InvPattern, item.InvSerial, item.ToNo,comId);
                        if (cancelInv != null)
                        {
                            report.huy_soLuong = cancelInv.Quantity;
                            report.huy_so = cancelInv.FromNo.ToString(MAX_NO_LENGTH) + " - "
                                          + cancelInv.ToNo.ToString(MAX_NO_LENGTH);
                        }
                    }
                    var querys = service.IQuery<IInvoice>()
                                 .Where(inv => inv.ComID == comId
                                            && inv.Pattern == item.RegisterTemplate.InvPattern
                                            && inv.Serial == item.InvSerial
                                            && (inv.Status == InvoiceStatus.ReplacedInv || inv.Status == InvoiceStatus.CanceledInv)
                                            && inv.ArisingDate >= FirstDate
                                            && inv.ArisingDate < LastDate.AddDays(1)
                                            && inv.No >= item.FromNo
                                            && inv.No <= item.ToNo);
                    var nos = querys.Select(x => x.No).ToArray();
                    report.xoaBo_soLuong = nos == null ? 0 : nos.Count();
                    report.xoaBo_so = nos == null ? "" : Utils.getNoDescription(nos);
                    report.soDaSDung = report.tongSoSuDung_cong - report.xoaBo_soLuong - report.huy_soLuong;
                }
                else // chưa sử dụng
                {
                    report.mtonCuoiKy_tuSo = report.mSoTonDauKy_tuSo == 0 ? report.mmuaTrongKy_tuSo : report.mSoTonDauKy_tuSo;
                    report.mtonCuoiKy_denSo = report.mSoTonDauKy_denSo == 0 ? report.mmuaTrongKy_denSo : report.mSoTonDauKy_denSo;
                    report.tonCuoiKy_soLuong = report.soTonMuaTrKy_tongSo;
                    report.mtongSoSuDung_tuSo = 0;
                    report.mtongSoSuDung_denSo = 0;
                    report.tongSoSuDung_cong = 0;
                }
            addReport:
                Reports.Add(report);
            }
            // Overwrites this quarter's THSD_ARI file with the rebuilt summary, which the next
            // quarter then reads as its previous file.
            result = SerializeReport(Reports);
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(result);
            xmlDoc.Save(pathfile);
            return result;

        }
    }
}
