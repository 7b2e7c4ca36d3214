/*
 * Runs NHibernate LINQ searches over coupon invoices for one company and template pattern. Each
 * search starts from a query limited to ComID and Pattern, then adds optional substring filters on
 * customer name and buyer, exact filters on serial and customer code and a date range whose end day
 * is included. SearchByCustomer also filters on status and tax code, filters on CreateDate and pages
 * with a look-ahead fetch instead of a count query. SearchPayment also filters on payment status,
 * filters on PublishDate and counts exactly. GetByNo and GetListByNo match company, pattern, invoice
 * number and, when given, serial. The report, convert-status, publish and customer-sign overrides
 * return empty lists with a total of zero.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using log4net;

#endregion

namespace EInvoice.Core.ServiceImp
{
    /// <summary>
    /// Hóa đơn Coupon
    /// </summary>
    public class CouponService : InvoiceBaseService<Coupon>
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(CouponService));

        /// <summary>
        /// Khởi tạo đối tượng mới
        /// </summary>
        /// <param name="sessionFactoryConfigPath"> </param>
        public CouponService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        {
        }

        /// <summary>
        /// Lấy danh sách hóa đơn lẻ detail
        /// </summary>
        /// <param name="comId"> </param>
        /// <param name="parttern"> </param>
        /// <param name="year"> </param>
        /// <param name="month"> </param>
        /// <returns> </returns>
        public override IList<InvStatement> GetReportDetail(int comId, string parttern, int year, int month)
        {
            // Returns a new empty list for any arguments, so coupon callers never get statement
            // detail rows.
            return new List<InvStatement>();

        }

        public override IList<InvStatement> GetReportDetailQuarter(int comId, string parttern, int year, int quarter)
        {
            return new List<InvStatement>();
        }
        /// <summary>
        /// Tìm hóa đơn theo khách hàng gửi mail -- WEB
        /// </summary>
        /// <param name="ComId"></param>
        /// <param name="Pattern"></param>
        /// <param name="Serial"></param>
        /// <param name="FromDate"></param>
        /// <param name="ToDate"></param>
        /// <param name="Status"></param>
        /// <param name="CusName"></param>
        /// <param name="Buyer"></param>
        /// <param name="CusCode"></param>
        /// <param name="TaxCode"></param>
        /// <param name="typeInvoice"></param>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <param name="totalRecords"></param>
        /// <returns></returns>
        public override IList<IInvoice> SearchByCustomer(int ComId, string Pattern, string Serial, DateTime? FromDate, DateTime? ToDate, InvoiceStatus Status, string CusName, string Buyer, string CusCode, string TaxCode, InvoiceType typeInvoice, int pageIndex, int pageSize, out int totalRecords)
        {
            // Sets how many pages to read ahead: pageIndex 0 gives 4, 1 gives 3, and 2 or more
            // gives 2; a negative index grows it, so -1 gives 5.
            int i = pageIndex <= 1 ? 4 - pageIndex : 2;
            // The query lambdas read filter values from this anonymous object's properties rather
            // than from the method parameters directly.
            var CouponModel = new { ComId = ComId, Pattern = Pattern, Serial = Serial, FromDate = FromDate, ToDate = ToDate, Status = Status, CusName = CusName, Buyer = Buyer, CusCode = CusCode, TaxCode = TaxCode };
            // Company and pattern are always required; every later step only narrows this query
            // further.
            var cus = from p in GetQuery<IInvoice>()
                      where p.ComID == CouponModel.ComId && p.Pattern == CouponModel.Pattern
                      select p;
            // A null, empty or whitespace-only name adds no filter; otherwise any CusName
            // containing the text matches.
            if (!string.IsNullOrWhiteSpace(CouponModel.CusName))
                cus = cus.Where(p => p.CusName.Contains(CouponModel.CusName));
            if (!string.IsNullOrWhiteSpace(CouponModel.Buyer))
                cus = cus.Where(p => p.Buyer.Contains(CouponModel.Buyer));
            // Serial must match exactly, unlike the name and buyer substring checks.
            if (!string.IsNullOrWhiteSpace(CouponModel.Serial))
            {
                cus = cus.Where(p => p.Serial == CouponModel.Serial);
            }
            // InvoiceStatus.Null (-1) adds no filter; customer code and tax code match exactly.
            if (CouponModel.Status >= 0)
                cus = cus.Where(p => p.Status == CouponModel.Status);
            if (!string.IsNullOrWhiteSpace(CouponModel.CusCode))
                cus = cus.Where(p => p.CusCode == CouponModel.CusCode);
            if (!string.IsNullOrWhiteSpace(CouponModel.TaxCode))
                cus = cus.Where(p => p.CusTaxCode == CouponModel.TaxCode);
            // FromDate is an inclusive lower bound on CreateDate, compared with its time part as
            // given.
            if (CouponModel.FromDate.HasValue)
                cus = cus.Where(inv => inv.CreateDate >= CouponModel.FromDate);
            // Adding one day and using < keeps every time on the ToDate day: a ToDate at midnight
            // of day D admits rows up to, but not at, midnight of D+1.
            if (CouponModel.ToDate.HasValue)
                cus = cus.Where(inv => inv.CreateDate < CouponModel.ToDate.Value.AddDays(1));
            // A pageSize of zero or less turns paging off and returns every match.
            if (pageSize > 0)
            {
                // Pages are zero-based; this reads the requested page plus i further pages and one
                // extra row. With pageIndex 0 and pageSize 10, it skips 0 and takes up to 41 rows.
                var list = cus.Skip(pageIndex * pageSize).Take(pageSize * i + 1).ToList();
                // The total is the count of rows known to exist, not an exact count: with
                // pageIndex 2, pageSize 10 and 15 rows returned, the total is 35; a full read
                // means more rows lie beyond.
                totalRecords = pageIndex * pageSize + list.Count;
                // Only the first pageSize rows of the look-ahead read go back to the caller.
                return list.Take(pageSize).ToList();
            }
            else
            {
                // Without paging, the total is exact because every match is loaded.
                var list = cus.ToList();
                totalRecords = list.Count;
                return list;
            }
        }
        /// <summary>
        /// Tìm hóa đơn theo MCCQT
        /// </summary>
        /// <param name="ComId"></param>
        /// <param name="Pattern"></param>
        /// <param name="Serial"></param>
        /// <param name="CusName"></param>
        /// <param name="Buyer"></param>
        /// <param name="CusCode"></param>
        /// <param name="FromDate"></param>
        /// <param name="ToDate"></param>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <param name="totalRecords"></param>
        /// <param name="PaymentStatus"></param>
        /// <returns></returns>
        public override IList<IInvoice> SearchPayment(int ComId, string Pattern, string Serial, string CusName,
                                                      string Buyer, string CusCode,
                                                      DateTime? FromDate, DateTime? ToDate, int pageIndex,
                                                      int pageSize, out int totalRecords, params Payment[] PaymentStatus)
        {
            var CouponModel = new { ComId = ComId, Pattern = Pattern, Serial = Serial, CusName = CusName, Buyer = Buyer, CusCode = CusCode, FromDate = FromDate, ToDate = ToDate, PaymentStatus = PaymentStatus };
            var cus = from p in GetQuery<IInvoice>()
                      where p.ComID == CouponModel.ComId && p.Pattern == CouponModel.Pattern
                      select p;
            if (!string.IsNullOrWhiteSpace(CouponModel.CusName))
                cus = cus.Where(p => p.CusName.Contains(CouponModel.CusName));
            if (!string.IsNullOrWhiteSpace(CouponModel.Buyer))
                cus = cus.Where(p => p.Buyer.Contains(CouponModel.Buyer));
            if (!string.IsNullOrWhiteSpace(CouponModel.Serial))
                cus = cus.Where(p => p.Serial == CouponModel.Serial);
            if (!string.IsNullOrWhiteSpace(CouponModel.CusCode))
                cus = cus.Where(p => p.CusCode == CouponModel.CusCode);
            // No payment status given adds no filter; a coupon's payment status is always Unpaid.
            if (CouponModel.PaymentStatus.Length > 0)
                cus = cus.Where(p => CouponModel.PaymentStatus.Contains(p.PaymentStatus));
            // Payment searches filter on PublishDate, not CreateDate; FromDate is inclusive and
            // ToDate covers its whole day, as in SearchByCustomer.
            if (CouponModel.FromDate.HasValue)
                cus = cus.Where(inv => inv.PublishDate >= CouponModel.FromDate);
            if (CouponModel.ToDate.HasValue)
                cus = cus.Where(inv => inv.PublishDate < CouponModel.ToDate.Value.AddDays(1));
            // Count runs as its own query before the page is fetched, so the total is exact but
            // needs a second round trip.
            totalRecords = cus.Count();
            // Zero-based page: pageIndex 1 with pageSize 20 skips 20 rows and takes up to 20.
            if (pageSize > 0)
                return cus.Skip(pageIndex * pageSize).Take(pageSize).ToList();
            return cus.ToList();
        }
        /// <summary>
        /// Lấy hóa đơn theo số
        /// </summary>
        /// <param name="ComId"></param>
        /// <param name="Pattern"></param>
        /// <param name="Serial"></param>
        /// <param name="InvNo"></param>
        /// <returns></returns>
        public override IInvoice GetByNo(int ComId, string Pattern, string Serial, Decimal InvNo)
        {
            // Captures the company, pattern, serial and number that the lookup matches on; a null or
            // blank serial matches any serial.
            var CouponModel = new { ComId = ComId , Pattern = Pattern , Serial = Serial , InvNo = InvNo};
            // Queries Query and casts each match to IInvoice; FirstOrDefault gives null when
            // nothing matches and an arbitrary match when several do, since no order is set.
            return (from inv in Query
                   where inv.ComID == CouponModel.ComId && inv.Pattern == CouponModel.Pattern && inv.No == CouponModel.InvNo
                   && (string.IsNullOrWhiteSpace(CouponModel.Serial) || inv.Serial == CouponModel.Serial)
                   select inv).Select(inv => (IInvoice)inv).FirstOrDefault();
        }

        /// <summary>
        /// Lấy danh sách hóa đơn theo số
        /// </summary>
        /// <param name="ComId"></param>
        /// <param name="pattern"></param>
        /// <param name="serial"></param>
        /// <param name="invNo"></param>
        public override IList<IInvoice> GetListByNo(int ComId, string pattern, string serial, decimal invNo)
        {
            var CouponModel = new { ComId = ComId, pattern = pattern, serial = serial, invNo = invNo };
            // Same match as GetByNo, but every coupon with that number under the pattern (and the
            // serial, when given) is kept.
            var query = from inv in Query
                        where inv.ComID == CouponModel.ComId && inv.Pattern == CouponModel.pattern && inv.No == CouponModel.invNo
                        && (string.IsNullOrWhiteSpace(CouponModel.serial) || inv.Serial == CouponModel.serial)
                        select inv;
            // Returns an empty list, not null, when nothing matches.
            return query.Select(inv => (IInvoice)inv).ToList();
        }
        /// <summary>
        /// cac phuong thuc bi sung cua BaseService
        /// </summary>
        /// <param name="ComId"></param>
        /// <param name="Pattern"></param>
        /// <param name="Serial"></param>
        /// <param name="Converted"></param>
        /// <param name="FromDate"></param>
        /// <param name="ToDate"></param>
        /// <param name="cusName"></param>
        /// <param name="buyer"></param>
        /// <param name="cusCode"></param>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <param name="totalRecords"></param>
        /// <returns></returns>
        public override IList<IInvoice> SearchByConvertStatus(int ComId, string Pattern, string Serial, bool Converted, DateTime? FromDate, DateTime? ToDate,
                                                      string cusName, string buyer, string cusCode, int pageIndex, int pageSize, out int totalRecords)
        {
            // Always reports zero records and an empty list, whatever the filters or paging.
            totalRecords = 0;
            return new List<IInvoice>();
        }

        /// <summary>
        /// Search Inv by TaxCode -- xuất kho
        /// </summary>
        /// <param name="ComId"></param>
        /// <param name="Pattern"></param>
        /// <param name="Serial"></param>
        /// <param name="FromDate"></param>
        /// <param name="ToDate"></param>
        /// <param name="Status"></param>
        /// <param name="CusName"></param>
        /// <param name="Buyer"></param>
        /// <param name="CusCode"></param>
        /// <param name="TaxCode"></param>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <param name="totalRecords"></param>
        /// <returns></returns>
        public override IList<IInvoice> SearchPublish(int ComId, string Pattern, string Serial, DateTime? FromDate, DateTime? ToDate, InvoiceStatus Status,
                                                       string CusName, string Buyer, string CusCode, string TaxCode, int pageIndex, int pageSize, out int totalRecords)
        {
            // Returns an empty list with a zero total for every call.
            totalRecords = 0;
            return new List<IInvoice>();
        }

        /// <summary>
        /// Search khách hàng ký thay HĐĐT
        /// </summary>
        /// <param name="statusExport">Xuất excel</param>
        /// <param name="cusSign">Trạng thái ký</param>
        /// <returns></returns>
        public override IList<IInvoice> SearchByCusSign(int ComID, string Pattern, string Serial, DateTime? FromDate, DateTime? ToDate, string statusExport, int pageIndex, int pageSize, out int totalRecords, params cusSignStatus[] cusSign)
        {
            // Returns an empty list with a zero total, whatever the sign statuses passed.
            totalRecords = 0;
            return new List<IInvoice>();
        }
    }
}
