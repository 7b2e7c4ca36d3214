/*
 * Config records per company: a paged listing with its total count, and deletion of every record
 * for a company.
 */
using System.Collections.Generic;
using FX.Data;
using EInvoice.Core.Domain;

namespace EInvoice.Core.IService
{
    public interface IConfigService : IBaseService<Config, int>
    {
        IList<Config> SearchAll(int comid, int pageIndex, int pageSize, out int totalRecords);
        bool Delete(int comId);
    }
}
