/*
 * This overload of SearchByCusSign adds a statusExport switch and lists a company's invoices of
 * one pattern that are not in the NewInv state. It filters dates on ArisingDate rather than
 * PublishDate and orders rows with No 0 first. It fills totalRecords in one of three ways: a
 * look-ahead estimate when paging, a capped count when statusExport is "1", or the full row count
 * otherwise. When the cap is reached it returns null instead of a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FX.Data;
using EInvoice.Core.Domain;

namespace EInvoice.Core.IService
{
    public abstract partial class InvoiceBaseService<I> : BaseService<I, int>, IInvoiceService where I : IInvoice
    {
        #region SearchInvoice
        public virtual IList<IInvoice> SearchByCusSign(int ComID, string Pattern, string Serial, DateTime? FromDate, DateTime? ToDate, string statusExport, int pageIndex, int pageSize, out int totalRecords, params cusSignStatus[] cusSign)
        {
            var query = from inv in this.Query
                        where inv.ComID == ComID && inv.Pattern == Pattern && inv.Status != InvoiceStatus.NewInv
                        select new InvSearch
                        {
                            id = inv.id,
                            InvCateID=inv.InvCateID,
                            Pattern =inv.Pattern,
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
                            Buyer = inv.Buyer,
                            ArisingDate = inv.ArisingDate

                        };

            if (!String.IsNullOrWhiteSpace(Serial))
            {
                query = query.Where(inv => inv.Serial == Serial);
            }

            if (FromDate.HasValue)
            {
                // Dates are matched on ArisingDate; ToDate is widened by a day and excluded, so
                // the whole ToDate day is kept.
                query = query.Where(inv => inv.ArisingDate >= FromDate.Value);
            }
            if (ToDate.HasValue)
            {
                query = query.Where(inv => inv.ArisingDate < ToDate.Value.AddDays(1));
            }
            if (cusSign.Length > 0)
                query = query.Where(inv => cusSign.Contains(inv.CusSignStatus));

            query = query.OrderBy(inv => inv.No == 0 ? 0 : 1).ThenByDescending(inv => inv.No);


            // Every branch below overwrites this count with a value of its own.
            totalRecords = query.Count();
            IQueryable<IInvoice> q = query;

            //Paging Query
            if (pageSize > 0)
            {
                // This sets how many pages past the current one to read ahead: 4 at pageIndex 0, 3
                // at pageIndex 1 and 2 for any later page.
                var lookAheadPages = (pageIndex <= 1 ? 4 - pageIndex : 2);
                // One row beyond the look-ahead window is fetched so the caller can tell that more
                // rows exist; with pageSize 10 and pageIndex 0 this takes up to 41 rows.
                var result = q.Skip(pageIndex * pageSize).Take(pageSize * lookAheadPages + 1).ToList();
                // totalRecords becomes an estimate, rows skipped plus rows fetched: at pageIndex 2
                // and pageSize 10, 21 fetched rows report 41, without counting the whole result.
                totalRecords = pageIndex * pageSize + result.Count;
                return result.Take(pageSize).ToList();
            }
            else
            {
                // On the export path at most 200000 rows are returned; reading one row more
                // detects when the limit is exceeded.
                if (statusExport == "1")
                {
                    int limitRow = 200001;
                    var result = q.Take(limitRow).ToList();
                    totalRecords = result.Count();
                    // A null result, not an empty list, marks that the limit was exceeded, with
                    // totalRecords left at 200001.
                    if (totalRecords == limitRow) return null;
                    return result;
                }
                else
                {

                    var result = q.ToList();
                    totalRecords = result.Count;
                    return result;
                }
            }
        }

        #endregion
    }
}
