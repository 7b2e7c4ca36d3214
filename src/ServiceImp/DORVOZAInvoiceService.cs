/*
 * Provides data access for DORVOZAInvoice on top of the shared invoice base service. It finds a
 * signed or adjusted invoice by foreign key, marks invoices paid, sets payment status by id, and
 * produces monthly or quarterly usage-report rows. Payment changes run as raw SQL through
 * ExcuteNonQuery, while lookups and reports use LINQ queries. ConfirmPayment is the only method
 * here that opens its own transaction.
 */
using FX.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using EInvoice.Core.IService;
using EInvoice.Core.Domain;
using NHibernate.Transform;
using System.Data;
using log4net;
using System.Dynamic;

namespace EInvoice.Core.ServiceImp
{
    public class DORVOZAInvoiceService : InvoiceBaseService<DORVOZAInvoice>
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DORVOZAInvoiceService));
        /// <summary>
        /// Upper bound on fkey parameters in one UPDATE statement; ConfirmPayment splits larger
        /// input into chunks of this size.
        /// </summary>
        private const int MAX_SECTION = 1000;

        #region constructor
        public DORVOZAInvoiceService(string sessionFactoryConfigPath) : base(sessionFactoryConfigPath) { }
        #region IInvoiceBase<DORVOZAInvoice> Members

        /// <summary>
        /// Return the Invoice has been signed or adjusted. For confirmpayment.
        /// </summary>
        /// <param name="ComID"></param>
        /// <param name="Fkey"></param>
        /// <returns></returns>
        public override IInvoice GetByFkey(int ComID, string Fkey)
        {
            // Wrapping the key in parentheses makes Contains match a whole bracketed entry. So
            // "A1" matches a stored "(A1)" or "(X9)(A1)" but not "(A12)".
            Fkey = string.Format("({0})", Fkey);
            return this.Query.Where(inv => inv.ComID == ComID && inv.Fkey.Contains(Fkey) && (inv.Status == InvoiceStatus.SignedInv || inv.Status == InvoiceStatus.AdjustedInv)).FirstOrDefault();
        }

        /// <summary>
        /// Returns false for an empty array. Keys are sent in chunks inside one transaction: 2500
        /// keys give updates of 1000, 1000 and 500, with the last chunk shortened where len &lt; i
        /// + maxlen. Any failure rolls back every chunk and returns false.
        /// </summary>
        public override bool ConfirmPayment(string[] fkeys, string noteappends = "")
        {
            if (fkeys.Length <= 0)
                return false;
            int len = fkeys.Length;
            int maxlen = MAX_SECTION;
            int totalsecs = len % maxlen == 0 ? len / maxlen : (len / maxlen) + 1;
            int totallastsel = len % maxlen;
            try
            {
                BeginTran();
                int i = 0;
                while (i < len)
                {
                    if (len < (i + maxlen))
                    {
                        maxlen = len - i;
                    }

                    List<SQLParam> _params = new List<SQLParam>();
                    _params.Add(new SQLParam("_paymentstatus", (int)Payment.Paid));
                    _params.Add(new SQLParam("_note", noteappends));

                    string _strfkeys = "";
                    for (int j = 0; j < maxlen; j++)
                    {
                        // Parameter names restart at _fkey0 for each chunk because a new parameter
                        // list is built for each statement.
                        _strfkeys += ",:_fkey" + j;
                        _params.Add(new SQLParam("_fkey" + j, fkeys[i + j]));
                    }
                    _strfkeys = _strfkeys.TrimStart(new char[] { ',' });

                    // The note is appended to the existing Note with the SQL || operator rather
                    // than replacing it.
                    string _sqlupdate = @"Update DORVOZAInvoice set PAYMENTSTATUS=:_paymentstatus, Note= Note || :_note " +
                                        " where fkey in (" + _strfkeys + ")";

                    ExcuteNonQuery(_sqlupdate, true, _params.ToArray());
                    i += maxlen;
                }
                CommitTran();
                return true;
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                RolbackTran();
                return false;
            }
        }

        /// <summary>
        /// Override update payment
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="_status"></param>
        /// <returns></returns>
        public override bool UpdatePayment(int[] ids, Payment _status, string note)
        {
            // The status is written as its integer value into the SQL text and the ids are joined
            // with commas; only the note is bound as a parameter. Returns true whenever no
            // exception is thrown.
            string sql = "Update DORVOZAInvoice set PAYMENTSTATUS=" + (int)_status + " , Note = Note || :note where id in (" + string.Join(",", ids) + ")";
            ExcuteNonQuery(sql, true, new SQLParam("note", note)); return true;
        }

        public override bool UpdatePayment(int[] ids, Payment _status)
        {
            string sql = "Update DORVOZAInvoice set PAYMENTSTATUS=" + (int)_status + "  where id in (" + string.Join(",", ids) + ")";
            ExcuteNonQuery(sql);
            return true;
        }
        #endregion

        #region Patch Bao Cao tinh hinh su dung HD
        public override IList<InvStatement> GetReportDetail(int comId, string parttern,int year, int month)
        {
             // Produces one row per invoice of the given company and pattern arising in that month
             // and year, skipping invoices still in NewInv status. The date is formatted
             // dd/MM/yyyy.
             var q = from item in GetQuery<DORVOZAInvoice>()
                where item.ComID == comId && item.Pattern == parttern && item.ArisingDate.Month == month && item.ArisingDate.Year == year && item.Status != InvoiceStatus.NewInv
                select new InvStatement()
                {
                    ID = item.id.ToString(),
                    status = item.Status,
                    tyle = item.Type,
                    soHoaDon = item.No,
                    ngayLapHD = item.ArisingDate.ToString("dd/MM/yyyy"),
                    tenNguoiMua = item.CusName,
                    masoThueNguoiMua = item.CusTaxCode,
                    VATAmount = item.VATAmount,
                    Grossvalue = item.Total,
                    VatRate = item.VATRate
                };
            return q.ToList();
        }

        public override IList<InvStatement> GetReportDetailQuarter(int comId, string parttern, int year, int quarter)
        {
            // Quarter 2 gives months 4 to 6; the month range is then applied within the given
            // year.
            int fromMonth = (quarter - 1) * 3 + 1, toMonth = quarter * 3;
            var q = from item in GetQuery<DORVOZAInvoice>()
                where item.ComID == comId && item.Pattern == parttern && item.ArisingDate.Month >= fromMonth && item.ArisingDate.Month <= toMonth && item.ArisingDate.Year == year && item.Status != InvoiceStatus.NewInv
                select new InvStatement()
                {
                    ID = item.id.ToString(),
                    status = item.Status,
                    tyle = item.Type,
                    soHoaDon = item.No,
                    ngayLapHD = item.ArisingDate.ToString("dd/MM/yyyy"),
                    tenNguoiMua = item.CusName,
                    masoThueNguoiMua = item.CusTaxCode,
                    VATAmount = item.VATAmount,
                    Grossvalue = item.Total,
                    VatRate = item.VATRate
                };
            return q.ToList();
        }
        #endregion
        #endregion
    }
}
