/*
 * Pages NavigateLink records by name, using the Query that BaseService supplies as the starting
 * queryable.
 */
using System;
using EInvoice.Core.Domain;
using FX.Data;
using EInvoice.Core.IService;
using System.Linq;
using System.Collections.Generic;
using FX.Utils;


namespace EInvoice.Core.ServiceImp
{
    public class NavigateLinkService : BaseService<NavigateLink, Guid>, INavigateLinkService
    {
        public NavigateLinkService(string sessionFactoryConfigPath) : base(sessionFactoryConfigPath) { }

        /// <summary>
        /// pageIndex is zero-based, so pageIndex 2 with pageSize 10 skips 20 rows and returns rows
        /// 21 to 30 in name order.
        /// </summary>
        public IList<NavigateLink> GetbyName(string name, int pageIndex, int pageSize, out int totalRecord)
        {
            // A null, empty or whitespace name matches every record. In both branches, totalRecord
            // counts all matches before paging.
            if (!string.IsNullOrWhiteSpace(name))
            {
                var rs = Query.Where(p => p.Name.Contains(name));
                totalRecord = rs.Count();
                rs = rs.OrderBy(p => p.Name);
                return rs.Skip(pageIndex * pageSize).Take(pageSize).ToList();
            }
            else
            {
                totalRecord = Query.Count();
                return Query.OrderBy(p => p.Name).Skip(pageIndex * pageSize).Take(pageSize).ToList();
            }
        }

        #region Inherited Copy methods
        #endregion // Inherited Copy Methods
    }
}
