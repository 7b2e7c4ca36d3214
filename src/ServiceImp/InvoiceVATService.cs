/*
 * Builds VAT statement rows for one company and invoice pattern, either for one calendar month or
 * for a three-month quarter of a year. Both methods query invoices through the base service's
 * GetQuery and drop canceled ones. They turn each match into an InvStatement, with the date as
 * day/month/year text and the customer name falling back to Buyer when CusName is null or empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using EInvoice.Core.Domain;
using FX.Data;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Collections;
using nhcriteria = NHibernate.Criterion;

namespace EInvoice.Core.ServiceImp
{
    public class InvoiceVATService : EInvoice.Core.IService.InvoiceBaseService<InvoiceVAT>
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(InvoiceVATService));

        public InvoiceVATService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        { 
        }

        public override IList<InvStatement> GetReportDetail(int comId, string parttern, int year, int month)
        {
            IQueryable<InvStatement> data;
            // Month and year are both matched, so the same month in another year is excluded.
            data = from item in GetQuery<InvoiceVAT>()
                   where item.ComID == comId
                   && item.Pattern == parttern
                   && item.ArisingDate.Month == month
                   && item.ArisingDate.Year == year
                   && item.Status != InvoiceStatus.Canceled
                   select new InvStatement()
                   {
                       ID = item.id.ToString(),
                       status = item.Status,
                       tyle = item.Type,
                       soHoaDon = item.No,
                       ngayLapHD = item.ArisingDate.ToString("dd/MM/yyyy"),
                       tenNguoiMua = string.IsNullOrEmpty(item.CusName)? item.Buyer : item.CusName,
                       masoThueNguoiMua = item.CusTaxCode,
                       VATAmount = item.VATAmount,
                       Grossvalue = item.Total,
                       VatRate = item.VATRate
                   };
            // The query runs only here and returns an empty list when nothing matches.
            return data.ToList();
        }

        public override IList<InvStatement> GetReportDetailQuarter(int comId, string parttern, int year, int quarter)
        {
            // Quarter 2 gives fromMonth 4 and toMonth 6, and quarter 4 gives 10 to 12. The quarter
            // is not range-checked: quarter 0 gives months -2 to 0, so no invoice matches.
            int fromMonth = (quarter - 1) * 3 + 1, toMonth = quarter * 3;
            return (from item in GetQuery<InvoiceVAT>()
                    where item.ComID == comId
                    && item.Pattern == parttern
                    && item.ArisingDate.Month >= fromMonth && item.ArisingDate.Month <= toMonth
                    && item.ArisingDate.Year == year
                    && item.Status != InvoiceStatus.Canceled
                    select new InvStatement()
                    {
                        ID = item.id.ToString(),
                        status = item.Status,
                        tyle = item.Type,
                        soHoaDon = item.No,
                        ngayLapHD = item.ArisingDate.ToString("dd/MM/yyyy"),
                        tenNguoiMua = string.IsNullOrEmpty(item.CusName) ? item.Buyer : item.CusName,
                        masoThueNguoiMua = item.CusTaxCode,
                        VATAmount = item.VATAmount,
                        Grossvalue = item.Total,
                        VatRate = item.VATRate
                    }).ToList();
        }
    }
}
