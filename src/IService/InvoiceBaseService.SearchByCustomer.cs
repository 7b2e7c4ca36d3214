/*
 * Searches a company's invoices of one pattern by customer details, with every status included
 * unless one is asked for. Each non-empty argument adds a filter to the projected InvSearch query:
 * serial, creation-date range, status, invoice type, case-insensitive substrings of customer name
 * and buyer, and exact customer code and tax code. Rows are ordered by No descending. They are
 * either returned whole with an exact count or cut to a page with a look-ahead estimate of
 * totalRecords.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using EInvoice.Core.Domain;
using NHibernate.Criterion;
using FX.Data;
using System.Data.SqlClient;

namespace EInvoice.Core.IService
{
    public abstract partial class InvoiceBaseService<I> : BaseService<I, int>, IInvoiceService where I : IInvoice
    {
        public virtual IList<IInvoice> SearchByCustomer(int ComId, string Pattern, string Serial, DateTime? FromDate, DateTime? ToDate, InvoiceStatus Status, string CusName, string Buyer, string CusCode, string TaxCode,InvoiceType typeInvoice, int pageIndex, int pageSize, out int totalRecords)
        {
            IQueryable<InvSearch> lstSearch = Query.Where(inv => inv.ComID == ComId && inv.Pattern == Pattern).
                Select(inv => new InvSearch()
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
                    Buyer = inv.Buyer,
                    PublishBy = inv.PublishBy,
                    Amount = inv.Amount,
                    ArisingDate = inv.ArisingDate
                });
            if (!string.IsNullOrWhiteSpace(Serial))
                lstSearch = lstSearch.Where(inv => inv.Serial == Serial);
            // This search filters on CreateDate; the upper bound is one day past ToDate and
            // exclusive.
            if (FromDate.HasValue)
                lstSearch = lstSearch.Where(inv => inv.CreateDate >= FromDate.Value);
            if (ToDate.HasValue)
                lstSearch = lstSearch.Where(inv => inv.CreateDate < ToDate.Value.AddDays(1));
            // A negative Status skips the status filter; any other value must match exactly. The
            // same rule holds for typeInvoice below.
            if (Status >= 0)
                lstSearch = lstSearch.Where(inv => inv.Status == Status);
            if (typeInvoice >= 0)
                lstSearch = lstSearch.Where(inv => inv.Type == typeInvoice);
            // Both sides are upper-cased, which gives a case-insensitive substring match.
            if (!string.IsNullOrWhiteSpace(CusName))
                lstSearch = lstSearch.Where(inv => inv.CusName.ToUpper().Contains(CusName.ToUpper()));
            if (!string.IsNullOrWhiteSpace(Buyer))
                lstSearch = lstSearch.Where(inv => inv.Buyer.ToUpper().Contains(Buyer.ToUpper()));
            // Customer code and tax code must match exactly, unlike the name fields.
            if (!string.IsNullOrWhiteSpace(CusCode))
                lstSearch = lstSearch.Where(inv => inv.CusCode == CusCode);
            if (!string.IsNullOrWhiteSpace(TaxCode))
                lstSearch = lstSearch.Where(inv => inv.CusTaxCode == TaxCode);
            // Rows are ordered by No descending only, so rows with No 0 come after every positive
            // No rather than first.
            lstSearch = lstSearch.OrderByDescending(inv => inv.No);
            IQueryable<IInvoice> query = lstSearch;
            if (pageSize > 0)
            {
                // The read-ahead is 4 pages beyond pageIndex 0, 3 beyond pageIndex 1 and 2 beyond
                // any later page, plus one extra row.
                int lookAheadPages = 0;
                if (pageIndex <= 1)
                    lookAheadPages = 4 - pageIndex;
                else
                    lookAheadPages = 2;

                var lst = query.Skip(pageIndex * pageSize).Take((pageSize * lookAheadPages) + 1).ToList();
                // This is an estimated total, not an exact count: with pageSize 20 and pageIndex
                // 1, 61 fetched rows give 81.
                totalRecords = (pageIndex * pageSize) + lst.Count;
                return lst.Take(pageSize).ToList();
            }
            // Without paging, the total is the exact number of rows loaded.
            var listresult = query.ToList();
            totalRecords = listresult.Count;
            return listresult;
        }

    }
}
