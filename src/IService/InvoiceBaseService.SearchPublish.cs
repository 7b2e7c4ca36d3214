/*
 * Searches invoices of one company and pattern, leaving out Canceled, Adjusted and Replaced ones.
 * The query is built in query syntax: a projection to InvSearch, then one where clause per
 * non-empty argument (serial, publish-date range, status, customer name, customer code, tax code,
 * buyer), then ordering by No descending. With paging, it reads ahead a few pages and reports an
 * estimated totalRecords. Without paging, it loads every row and reports the exact number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic;
using EInvoice.Core.Domain;
using FX.Utils;
using log4net;
namespace EInvoice.Core.IService
{
    public abstract partial class InvoiceBaseService<I> : FX.Data.BaseService<I, int>, EInvoice.Core.IService.IInvoiceService
        where I : EInvoice.Core.Domain.IInvoice
    {
        #region IInvoiceService// Members


        public virtual IList<IInvoice> SearchPublish(int ComId, string Pattern, string Serial, DateTime? FromDate, DateTime? ToDate, InvoiceStatus Status, string CusName, string Buyer,
            string CusCode, string TaxCode, int pageIndex, int pageSize, out int totalRecords)
        {
            var inv_qry = from inv in Query
                          where inv.ComID == ComId
                          && inv.Pattern == Pattern
                          && inv.Status != InvoiceStatus.Canceled
                          && inv.Status != InvoiceStatus.Adjusted
                          && inv.Status != InvoiceStatus.Replaced
                          select new InvSearch
                          {
                              id = inv.id,
                              InvCateID = inv.InvCateID,
                              Pattern = inv.Pattern,
                              Serial = inv.Serial,
                              CreateDate = inv.CreateDate,
                              ComID = inv.ComID,
                              Status = inv.Status,
                              Type = inv.Type,
                              CusName = inv.CusName,
                              CusCode = inv.CusCode,
                              CusTaxCode = inv.CusTaxCode,
                              Fkey = inv.Fkey,
                              No = inv.No,
                              PublishDate = inv.PublishDate,
                              PaymentMethod = inv.PaymentMethod,
                              PaymentStatus = inv.PaymentStatus,
                              Converted = inv.Converted,
                              CusSignStatus = inv.CusSignStatus,
                              CreateBy = inv.CreateBy,
                              PublishBy = inv.PublishBy,
                              Buyer = inv.Buyer
                          };
            // Each optional filter wraps the previous query, so all of them are combined with AND.
            if (!string.IsNullOrWhiteSpace(Serial))
            {
                inv_qry = from inv in inv_qry
                          where inv.Serial == Serial
                          select inv;
            }
            // Dates are matched on PublishDate, with ToDate pushed one day later and excluded.
            if (FromDate.HasValue)
                inv_qry = from inv in inv_qry
                          where inv.PublishDate >= FromDate.Value
                          select inv;
            if (ToDate.HasValue)
                inv_qry = from inv in inv_qry
                          where inv.PublishDate < ToDate.Value.AddDays(1)
                          select inv;
            // A negative Status turns this filter off. A status among the three excluded above can
            // never match, so it yields no rows.
            if (Status >= 0)
                inv_qry = from inv in inv_qry
                          where inv.Status == Status
                          select inv;
            // Name and buyer match as case-insensitive substrings, while customer code and tax
            // code must be equal.
            if (!string.IsNullOrWhiteSpace(CusName))
                inv_qry = from inv in inv_qry
                          where inv.CusName.ToUpper().Contains(CusName.ToUpper())
                          select inv;
            if (!string.IsNullOrWhiteSpace(CusCode))
                inv_qry = from inv in inv_qry
                          where inv.CusCode.Equals(CusCode)
                          select inv;
            if (!string.IsNullOrWhiteSpace(TaxCode))
                inv_qry = from inv in inv_qry
                          where inv.CusTaxCode.Equals(TaxCode)
                          select inv;
            if (!string.IsNullOrWhiteSpace(Buyer))
                inv_qry = from inv in inv_qry
                          where inv.Buyer.ToUpper().Contains(Buyer.ToUpper())
                          select inv;
            // Rows are ordered by No descending only, so invoices with No 0 come after the
            // numbered ones.
            inv_qry = from inv in inv_qry
                      orderby inv.No descending
                      select inv;
            IQueryable<IInvoice> _inv_qry = inv_qry;
            if (pageSize > 0)
            {
                // The look-ahead multiplier is 4 at pageIndex 0, 3 at pageIndex 1 and 2 after
                // that.
                int mult = pageIndex <= 1 ? (4 - pageIndex) : 2;
                // This fetches the page, the look-ahead pages and one extra row: pageSize 10 at
                // pageIndex 3 skips 30 rows and takes up to 21.
                var lstPage = _inv_qry.Skip(pageIndex * pageSize).Take(pageSize * mult + 1).ToList<IInvoice>();
                // The total is estimated as skipped rows plus fetched rows: at pageIndex 3 with 21
                // rows fetched it reports 51, which is six pages of 10.
                totalRecords = pageIndex * pageSize + lstPage.Count;
                // Only the requested page is returned; the extra rows served only for the
                // estimate.
                return lstPage.Take(pageSize).ToList<IInvoice>();
            }
            else
            {
                // Without paging, the exact count comes from the loaded list.
                var lst = _inv_qry.ToList<IInvoice>();
                totalRecords = lst.Count;
                return lst;
            }
        }

        #endregion
    }
}
