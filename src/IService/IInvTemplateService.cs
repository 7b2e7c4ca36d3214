/*
 * Template queries: all active templates paged, a search by name and category, templates of one
 * category, a lookup by any of several comma-separated patterns, and a lookup by pattern within a
 * company.
 */
using System.Collections.Generic;
using FX.Data;
using EInvoice.Core.Domain;

namespace EInvoice.Core.IService
{
    public interface IInvTemplateService : IBaseService<InvTemplate, int>
    {
        IList<InvTemplate> GetAllInvTemp(int PageIndex, int PageSize, out int totalRecords);
        IList<InvTemplate> SearchInvTemp(string temName, int catID, int PageIndex, int PageSize, out int totalRecords);
        IList<InvTemplate> GetTempOfCate(int cateId);
        InvTemplate GetByName(string name);
        InvTemplate GetByPattern(string pattern, int comid);
    }
}
