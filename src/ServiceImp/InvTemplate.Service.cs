/*
 * InvTemplate queries over the base LINQ Query. The listing and the search keep only Status 0,
 * count before paging, and return everything when PageSize is 0 or less. GetTempOfCate keeps every
 * status except 1. GetByName and GetByPattern return the first match, or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FX.Data;
using NHibernate.Cfg;
using NHibernate;
using EInvoice.Core.IService;
using EInvoice.Core.Domain;
using FX.Context;

namespace EInvoice.Core.ServiceImp
{
    public class InvTemplateService : BaseService<InvTemplate, int>, IInvTemplateService
    {
        public InvTemplateService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        { }

        public IList<InvTemplate> GetAllInvTemp(int PageIndex, int PageSize, out int totalRecords)
        {
            var Query = this.Query.Where(p => p.Status == 0);

            totalRecords = Query.Count();

            if (PageSize > 0)
                return Query.Skip(PageIndex * PageSize).Take(PageSize).ToList<InvTemplate>();
            else
                return Query.ToList<InvTemplate>();
        }
        public IList<InvTemplate> SearchInvTemp(string temName, int catID, int PageIndex, int PageSize,out int totalRecords)
        {
            var Query = this.Query.Where(p => p.Status == 0);
            // Name.Contains is a substring match, so a short temName matches every name that
            // contains it; a catID of -1 means every category.
            if (!string.IsNullOrEmpty(temName))
                Query = Query.Where(p => p.Name.Contains(temName));
            if (catID != -1)
                Query = Query.Where(p => p.InvCateID == catID);

            totalRecords = Query.Count();

            if (PageSize > 0)
                return Query.Skip(PageIndex * PageSize).Take(PageSize).ToList<InvTemplate>();
            else
                return Query.ToList<InvTemplate>();
        }

        public IList<InvTemplate> GetTempOfCate(int cateId)
        {
            // Status != 1 also keeps statuses other than 0, unlike the two listings above.
            var Query = this.Query.Where(p => p.InvCateID == cateId && p.Status != 1);

            return Query.ToList<InvTemplate>();

        }

        public InvTemplate GetByName(string name) 
        {
            IQueryOver<InvTemplate, InvTemplate> qo = this.Session.QueryOver<InvTemplate>();
            // The trimmed name is split on commas, so "A,B" returns a template whose Pattern is A
            // or B; without ordering, the database decides which match comes first.
            qo.WhereRestrictionOn(m => m.Pattern).IsIn(name.Trim().Split(','));
            return qo.List().FirstOrDefault();
        }

        public InvTemplate GetByPattern(string pattern, int comid)
        {
            // Both pattern and company must match exactly; null is returned when none does.
            var Query = this.Query.Where(p => p.Pattern == pattern && p.ComID == comid);

            return Query.FirstOrDefault();
        }
    }

}
