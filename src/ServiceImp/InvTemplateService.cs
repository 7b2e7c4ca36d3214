/*
 * Query service for InvTemplate built on BaseService's Query. It supports paged listing, filtering
 * by name and category as either a loaded page or a composable IQueryable, lookup by category or
 * by name, and finding the template a company registered for an invoice pattern through
 * IRegisterTempService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using FX.Data;
using EInvoice.Core;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using FX.Core;

namespace EInvoice.Core.ServiceImp
{
    public class InvTemplateService : BaseService<InvTemplate, int>, EInvoice.Core.IService.IInvTemplateService
    {
        public InvTemplateService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        {
        }

        public IList<InvTemplate> GetAllInvTemp(int PageIndex, int PageSize, out int totalRecords)
        {
            var pre = from it in Query
                      select it;
            totalRecords = pre.Count();
            // Paging is zero-based, so PageIndex 2 with PageSize 10 skips 20 rows. No ordering is
            // applied here.
            return pre.Skip(PageIndex * PageSize).Take(PageSize).ToList();
        }

        public IList<InvTemplate> SearchInvTemp(string temName, int catID,int PageIndex, int PageSize, out int totalRecords)
        {
            var query1 = Query;
            if (!string.IsNullOrEmpty(temName))
            {
                // Name matching is a case-insensitive substring test. A catID of 0 means any
                // category.
                query1 = query1.Where(t => t.TemplateName.ToUpper().Contains(temName.ToUpper().Trim()));
            }
            if (catID != 0) 
            {
                query1 = query1.Where(c => c.InvCateID == catID);
            }
            totalRecords = query1.Count();
            // totalRecords counts matches before paging. A PageSize of 0 or less returns every
            // match, newest Id first.
            if (PageSize > 0) return query1.OrderByDescending(i => i.Id).Skip(PageIndex * PageSize).Take(PageSize).ToList();
            else return query1.OrderByDescending(i => i.Id).ToList();
        }

        public IQueryable<InvTemplate> SearchLQ(string temName, int catID)
        {
            if (catID == 0)
            {
                if (string.IsNullOrEmpty(temName))
                    return Query.OrderByDescending(i => i.Id);
                else return Query.Where(it => it.TemplateName.ToUpper().Contains(temName.ToUpper().Trim())).OrderByDescending(i => i.Id); ;
            }
            else
                return Query.Where(it => (it.TemplateName.ToUpper().Contains((temName ?? "").ToUpper().Trim()) && it.InvCateID == catID)).OrderByDescending(i => i.Id); ;
        }

        public IList<InvTemplate> GetTempOfCate(int cateId)
        {
            return Query.Where(temp => temp.InvCateID == cateId).ToList();
        }

        public InvTemplate GetByName(string name)
        {
            var qr = Query.Where(item => item.TemplateName.ToUpper() == name.ToUpper());
            
            // Matching ignores case. If two names differ only by case, SingleOrDefault throws.
            return qr.SingleOrDefault();
        }

        public InvTemplate GetByPattern(string pattern, int comid)
        {
            IRegisterTempService registerTempService = IoC.Resolve<IRegisterTempService>();
            var qr = registerTempService.Query.Where(item => item.ComId == comid && item.InvPattern == pattern);

            // No registration returns null. More than one registration of the pattern for the
            // company makes SingleOrDefault throw.
            var ent = qr.SingleOrDefault();

            return ent == null ? null : ent.InvoiceTemp;
        }
    }
}
