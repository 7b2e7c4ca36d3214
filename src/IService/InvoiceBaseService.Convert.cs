/*
 * Lists invoices by their Converted flag and renders an invoice as a converted copy.
 * SearchByConvertStatus filters one company's invoices of a pattern, leaving out new, replaced and
 * cancelled ones, and pages them by invoice number, highest first. ConvertForVerify and
 * ConvertForStore build the same small XML fragment and pass it, with the stored invoice data, to
 * the pattern's viewer to get HTML. The fragment holds a heading from company config or a default,
 * the converter name and today's date. Only ConvertForVerify checks and sets Converted, so it
 * works once per invoice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.XPath;
using EInvoice.Core.Domain;
using EInvoice.Core.Launching;
using FX.Core;
using FX.Data;
using FX.Utils;
using EInvoice.Core.Viewer;
using System.Data;
using log4net;

namespace EInvoice.Core.IService
{
    public abstract partial class InvoiceBaseService<I>:BaseService<I,int>,IInvoiceService where I : IInvoice
    {
        /// <summary>
        /// Optional filters apply only when given: a blank Serial, cusName, Buyer or cusCode, or a
        /// null date, leaves that filter off. pageIndex is zero-based, since page 0 skips nothing,
        /// and a pageSize of 0 or less returns every match.
        /// </summary>
        public virtual IList<IInvoice> SearchByConvertStatus(int ComId, string Pattern, string Serial, bool Converted, DateTime? FromDate, DateTime? ToDate, string cusName, string Buyer, string cusCode, int pageIndex, int pageSize, out int totalRecords)
        {
            var result = from inv in this.Query
                         where inv.ComID == ComId 
                          && inv.Pattern == Pattern
                          && inv.Status != InvoiceStatus.NewInv
                          && inv.Status != InvoiceStatus.ReplacedInv
                          && inv.Status != InvoiceStatus.CanceledInv
                          && inv.Converted == Converted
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
                             Buyer = inv.Buyer,
                             PublishBy = inv.PublishBy
                         };
            if (!String.IsNullOrWhiteSpace(Serial))
                result = result.Where(inv => inv.Serial == Serial);

            if (FromDate.HasValue)
                result = result.Where(inv => inv.PublishDate >= FromDate.Value);
            // Adding a day and comparing with < makes ToDate inclusive: a ToDate at midnight keeps
            // invoices published at any time on that day.
            if (ToDate.HasValue)
                result = result.Where(inv => inv.PublishDate < ToDate.Value.AddDays(1));
            // Both sides are lowered, so the customer-name match ignores case and may hit anywhere
            // in the name; cusCode below must match exactly.
            if (!String.IsNullOrWhiteSpace(cusName))
                result = result.Where(inv => inv.CusName.ToLower().Contains(cusName.ToLower()));
            if (!String.IsNullOrWhiteSpace(Buyer))
                result = result.Where(inv => inv.Buyer.ToLower().Contains(Buyer.ToLower()));
            if (!String.IsNullOrWhiteSpace(cusCode))
                result = result.Where(inv => inv.CusCode.Equals(cusCode));

            // A fixed order by invoice number gives Skip and Take the same meaning from one page
            // request to the next.
            result = result.OrderByDescending(inv => inv.No);

            IQueryable<IInvoice> invoices = result;

            if (pageSize > 0)
            {
                // Reads ahead to estimate totalRecords without a count query: page 0 fetches 4
                // pages plus one row, page 1 fetches 3 plus one, and later pages fetch 2 plus one.
                // With pageSize 10 and pageIndex 2 it skips 20 and takes up to 21; if all 21 come
                // back, totalRecords is 41. Past the end nothing is fetched, and totalRecords is
                // just pageIndex * pageSize.
                int lookAheadPages = pageIndex <= 1 ? 4 - pageIndex : 2;
                List<IInvoice> fetched = invoices.Skip(pageIndex * pageSize).Take(pageSize * lookAheadPages + 1).ToList();
                totalRecords = pageIndex * pageSize + fetched.Count;
                return fetched.Take(pageSize).ToList();
            }
            else
            {
                List<IInvoice> all = invoices.ToList();
                totalRecords = all.Count;
                return all;
            }
        }


        /// <summary>
        /// Returns the viewer's HTML, or an empty string with ErrorMessage set when the invoice was
        /// already converted.
        /// </summary>
        public string ConvertForVerify(IInvoice inv, string converter, out string ErrorMessage)
        {
            ErrorMessage = "";
            Company com = ((EInvoiceContext)FXContext.Current).CurrentCompany;
            string convert = com.Config.Keys.Contains("ConvertForVerify") ? com.Config["ConvertForVerify"] : "HÓA ĐƠN CHUYỂN ĐỔI TỪ HÓA ĐƠN ĐIỆN TỬ";
            var sb = new System.Text.StringBuilder();
            sb.Append("<convert>" + convert + "</convert>");
            sb.Append("<ConvertBy>" + converter + "</ConvertBy>");
            sb.Append("<ConvertDate>" + DateTime.Now.ToString("dd/MM/yyyy") + "</ConvertDate>");

            if (inv.Converted)
            {
                ErrorMessage = "Hóa đơn đã được chuyển đổi rồi, bạn chỉ được chuyển đổi một lần duy nhất.";
                return string.Empty;
            }
            else
            {
                // The flag is saved and committed before rendering. If that fails, ErrorMessage
                // carries the exception text, yet the HTML is still produced and returned, so
                // callers need to check ErrorMessage as well as the result.
                try
                {
                    inv.Converted = true;
                    Save(inv);
                    CommitChanges();
                }
                catch (Exception ex)
                {
                    ErrorMessage = ex.Message;
                    log.Error(ex.Message, ex);
                }
                // The stored invoice bytes are rendered by the viewer chosen for this pattern and
                // company, with the conversion fragment passed alongside.
                IRepositoryINV repo = IoC.Resolve<IRepositoryINV>();
                IViewer viewer = InvServiceFactory.GetViewer(inv.Pattern, com.id);
                byte[] arrData = repo.GetData(inv);
                return viewer.GetHtml(arrData, sb.ToString());
            }
        }

        /// <summary>
        /// Renders the same converted copy without reading or changing Converted and without
        /// saving, so it can be called any number of times; ErrorMessage is always left empty.
        /// </summary>
        public string ConvertForStore(IInvoice inv, string converter, out string ErrorMessage)
        {
            ErrorMessage = "";
            Company com = ((EInvoiceContext)FXContext.Current).CurrentCompany;
            string convert = com.Config.Keys.Contains("ConvertForStore") ? com.Config["ConvertForStore"] : "HÓA ĐƠN CHUYỂN ĐỔI TỪ HÓA ĐƠN ĐIỆN TỬ";
            var sb = new System.Text.StringBuilder();
            sb.Append("<convert>" + convert + "</convert>");
            // The converter name is wrapped in CDATA so that characters such as < or & stay plain
            // text inside the fragment.
            sb.Append("<ConvertBy><![CDATA[" + converter + "]]></ConvertBy>");
            sb.Append("<ConvertDate>" + DateTime.Now.ToString("dd/MM/yyyy") + "</ConvertDate>");
            
            IRepositoryINV repo = IoC.Resolve<IRepositoryINV>();
            IViewer viewer = InvServiceFactory.GetViewer(inv.Pattern, com.id);
            byte[] arrData = repo.GetData(inv);
            return viewer.GetHtml(arrData, sb.ToString());                        
        }
    }
}
