/*
 * Lists a company's invoices of one pattern as zero-based pages, optionally narrowed by serial,
 * creation date and a set of statuses. The arguments are first copied into locals that the query
 * lambdas capture, and the filters are then stacked on the projected InvSearch query. totalRecords
 * is an exact Count of the filtered rows. The page is read from an ordering that puts unnumbered
 * invoices first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using EInvoice.Core.Domain;

using FX.Data;
namespace EInvoice.Core.IService
{
    public abstract partial class InvoiceBaseService<I> : BaseService<I,int>, IInvoiceService where I : IInvoice
    {
        public virtual IList<IInvoice> SearchInvoice(int ComId, string Pattern, string Serial, DateTime? FromDate, DateTime? ToDate, int pageIndex, int pageSize, out int totalRecords,params InvoiceStatus[] Status)
        {
            #region DataService Version
            // The lambdas below close over these copies rather than over the parameters.
            var ParamComId = ComId;
            var ParamPattern = Pattern;
            var ParamSerial = Serial;
            var ParamFromDate = FromDate;
            var ParamToDate = ToDate;
            var ParamStatus = Status;

            var query = Query.Where(inv => inv.ComID == ParamComId
                                                             && inv.Pattern == ParamPattern)
                            .Select(inv => new InvSearch()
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
                                PublishBy = inv.PublishBy
                            });

            if (!string.IsNullOrWhiteSpace(ParamSerial))
                query = query.Where(inv => inv.Serial == ParamSerial);
            // This search filters on CreateDate; the upper bound is exclusive and one day after
            // ToDate, so all of that day is included.
            if (ParamFromDate.HasValue)
                query = query.Where(inv => inv.CreateDate >= ParamFromDate.Value);
            if (ParamToDate.HasValue)
                query = query.Where(inv => inv.CreateDate < ParamToDate.Value.AddDays(1));
            // Passing no statuses means any status, so nothing is excluded by status here.
            if (ParamStatus.Length > 0)
                query = query.Where(inv => ParamStatus.Contains(inv.Status));

            // The count is taken before ordering, since ordering does not change the number of
            // rows.
            totalRecords = query.Count();

            // Rows with No 0 go first, then the rest by No descending.
            var resultQuery = query.OrderBy(inv => inv.No == 0 ? 0 : 1).ThenByDescending(inv => inv.No);

            // A pageSize of zero or less returns all matching rows.
            if (pageSize > 0)
                return resultQuery.Skip(pageIndex * pageSize).Take(pageSize).ToList<IInvoice>();
            else
                return resultQuery.ToList<IInvoice>();
            #endregion
        }
    }
}
