/*
 * This SearchPublish overload takes a set of statuses instead of one, plus a customer name, buyer
 * and customer code but no tax code. It leaves out NewInv, ReplacedInv and CanceledInv invoices
 * and stacks the optional filters on the projected InvSearch query. Rows are ordered by No
 * descending. Paging uses the same look-ahead estimate of totalRecords as the single-status
 * overload.
 */
using EInvoice.Core.Domain;
using FX.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EInvoice.Core.IService
{
    public abstract partial class InvoiceBaseService<I> : BaseService<I, int>, IInvoiceService where I : IInvoice
    {
        public virtual IList<IInvoice> SearchPublish(int ComId, string Pattern, string Serial, DateTime? FromDate, DateTime? ToDate, string cusName, string Buyer, string cusCode, int pageIndex, int pageSize, out int totalRecords, params InvoiceStatus[] Status)
        {
            var qry = Query.Where(inv =>
              inv.ComID == ComId &&
              inv.Pattern == Pattern
              && inv.Status != InvoiceStatus.NewInv
              && inv.Status != InvoiceStatus.ReplacedInv
              && inv.Status != InvoiceStatus.CanceledInv)
              .Select(IInv => new InvSearch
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
                  PublishBy = IInv.PublishBy
              });

            if (!String.IsNullOrWhiteSpace(Serial))
                qry = qry.Where(inv => inv.Serial == Serial);
            // Dates are matched on PublishDate; the upper bound is one day after ToDate and
            // excluded.
            if (FromDate != null)
                qry = qry.Where(inv => inv.PublishDate >= FromDate.Value);
            if (ToDate != null)
                qry = qry.Where(inv => inv.PublishDate < ToDate.Value.AddDays(1));
            // An empty status array means no status filter, and a listed status among the three
            // excluded above matches nothing.
            if (Status.Length > 0)
                qry = qry.Where(inv => Status.Contains(inv.Status));

            if (!String.IsNullOrWhiteSpace(cusName))
                qry = qry.Where(inv => inv.CusName.ToUpper().Contains(cusName.ToUpper()));

            // Buyer is lower-cased on both sides, a case-insensitive substring match like the
            // upper-cased name match above.
            if (!String.IsNullOrWhiteSpace(Buyer))
                qry = qry.Where(inv => inv.Buyer.ToLower().Contains(Buyer.ToLower()));

            // The customer code must match exactly.
            if (!String.IsNullOrWhiteSpace(cusCode))
                qry = qry.Where(inv => inv.CusCode.Equals(cusCode));

            qry = qry.OrderByDescending(inv => inv.No);

            IQueryable<IInvoice> res = qry;
            List<IInvoice> list;
            if (pageSize > 0)
            {
                // The look-ahead is 4 pages at pageIndex 0, 3 at pageIndex 1 and 2 later, with one
                // extra row read on top.
                int lookAheadPages = pageIndex <= 1 ? 4 - pageIndex : 2;

                list = res.Skip(pageIndex * pageSize).Take(pageSize * lookAheadPages + 1).ToList();
                // totalRecords is skipped rows plus fetched rows: pageSize 10, pageIndex 0 and 41
                // fetched rows give 41, which tells the pager that at least five pages exist.
                totalRecords = pageIndex * pageSize + list.Count;

                return list.Take(pageSize).ToList();
            }
            else
            {
                // Without paging, the total is exact.
                list = res.ToList();
                totalRecords = list.Count;
                return list;
            }
        }
    }
}
