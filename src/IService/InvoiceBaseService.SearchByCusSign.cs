/*
 * Pages through a company's non-deleted invoices of one pattern, narrowed by the
 * customer-signature states passed in. The invoice query is projected to InvSearch rows, and
 * optional serial, publish-date and signature filters are stacked onto it. The rows are then
 * ordered, counted for totalRecords and cut to one page. Everything stays a deferred query until
 * Count and ToList run it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EInvoice.Core.Domain;
using FX.Core;
using FX.Data;

namespace EInvoice.Core.IService
{
    public abstract partial class InvoiceBaseService<I> : BaseService<I, int>, IInvoiceService
   where I : IInvoice
    {

        public virtual IList<IInvoice> SearchByCusSign(int ComId, string Pattern, string Serial, DateTime? FromDate, DateTime? ToDate, int pageIndex, int pageSize, out int totalRecords, params cusSignStatus[] cusSign)
        {
            var lstSearch = Query.Where(inv => inv.ComID == ComId && inv.Pattern == Pattern
      && inv.Status != Core.Domain.InvoiceStatus.Deleted).
      Select(IInv => new Core.Domain.InvSearch
      {
          id = IInv.id,
          InvCateID = IInv.InvCateID,
          Pattern = IInv.Pattern,
          Serial = IInv.Serial,
          CreateDate = IInv.CreateDate,
          ComID = IInv.ComID,
          Status = IInv.Status,
          Type = IInv.Type,
          CusName = IInv.CusName,
          CusCode = IInv.CusCode,
          CusTaxCode = IInv.CusTaxCode,
          Fkey = IInv.Fkey,
          No = IInv.No,
          PublishDate = IInv.PublishDate,
          PaymentMethod = IInv.PaymentMethod,
          PaymentStatus = IInv.PaymentStatus,
          Converted = IInv.Converted,
          CusSignStatus = IInv.CusSignStatus,
          CreateBy = IInv.CreateBy,
          Buyer = IInv.Buyer,
          PublishBy = IInv.PublishBy,
      }
      );

            // A blank or whitespace-only serial means no serial filter.
            if (!string.IsNullOrWhiteSpace(Serial))
            {
                lstSearch = lstSearch.Where(inv => inv.Serial == Serial);

            }
            if (FromDate.HasValue)
                lstSearch = lstSearch.Where(inv => inv.PublishDate >= FromDate.Value);
            // The upper bound is one day past ToDate and exclusive, so a ToDate at midnight still
            // takes in invoices published at any time on that day.
            if (ToDate.HasValue)
                lstSearch = lstSearch.Where(inv => inv.PublishDate < ToDate.Value.AddDays(1));
            // An empty cusSign array leaves the signature filter off; a null array passed
            // explicitly would throw at Length.
            if (cusSign.Length > 0)
                lstSearch = lstSearch.Where(inv => cusSign.Contains(inv.CusSignStatus));

            // Invoices with No 0 sort first and the rest by No descending: Nos 0, 5 and 12 come
            // out as 0, 12, 5.
            lstSearch = lstSearch.OrderBy(inv => inv.No == 0 ? 0 : 1).
             ThenByDescending(inv => inv.No);
            // This is the exact count of all matching rows, taken before paging.
            totalRecords = lstSearch.Count();

            IQueryable<IInvoice> query = lstSearch;

            // pageIndex is zero-based, so pageIndex 2 with pageSize 10 skips 20 rows. A pageSize
            // of zero or less returns every row.
            if (pageSize > 0)
                return query.Skip(pageIndex * pageSize).Take(pageSize).ToList();
            else
                return query.ToList();
        }
    }
}
