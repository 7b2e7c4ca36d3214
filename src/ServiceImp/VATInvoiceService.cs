/*
 * Builds the monthly VAT report rows for one company and invoice pattern. It queries the company's
 * VAT invoices through the inherited query source and turns each matching invoice into an
 * InvStatement row. The quarterly variant returns null, not a list.
 */
namespace EInvoice.Core.ServiceImp
{
    using EInvoice.Core.Domain;
    using EInvoice.Core.IService;
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class VATInvoiceService : InvoiceBaseService<VATInvoice>
    {
        public VATInvoiceService(string sessionFactoryConfigPath) : base(sessionFactoryConfigPath)
        {
        }

        public override IList<InvStatement> GetReportDetail(int comId, string parttern, int year, int month)
        {
            // A match needs the same company, the same pattern and an ArisingDate in the given
            // calendar month and year; invoices with Status 0 are left out. For example, month 3
            // and year 2014 match any invoice dated in March 2014.
            return (from item in this.GetQuery<VATInvoice>()
                    where (item.ComID == comId) && (item.Pattern == parttern) && ((item.ArisingDate.Month == month) && (item.ArisingDate.Year == year)) && (item.Status != InvoiceStatus.NewInv)
                    select new InvStatement { 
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
                    }).ToList<InvStatement>();
        }

        public override IList<InvStatement> GetReportDetailQuarter(int comId, string parttern, int year, int quarter)
        {
            return null;
        }

        private static readonly ILog log = LogManager.GetLogger(typeof(VATInvoiceService));
    }
}
