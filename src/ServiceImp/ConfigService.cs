/*
 * Reads and deletes a company's Config rows, using the base service's Query, Delete and
 * CommitChanges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using EInvoice.Core.IService;
using EInvoice.Core.Domain;

namespace EInvoice.Core.ServiceImp
{
    public class ConfigService : FX.Data.BaseService<Config, int>, IConfigService
    {
        public ConfigService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        {
        }

        public IList<Config> SearchAll(int comid, int pageIndex, int pageSize, out int totalRecords)
        {
            var query = Query.Where(s => s.ComID == comid).Select(s => s).OrderByDescending(s => s.ID);

            // The count is taken before paging, so the caller gets the full number of matches.
            // pageIndex is zero-based: index 2 with size 10 skips 20 rows and returns rows 21 to
            // 30, and a size of zero or less returns every match.
            totalRecords = query.Count();

            if (pageSize > 0)
                return query.Skip(pageIndex * pageSize).Take(pageSize).ToList();
            else
                return query.ToList();
        }

        /// <summary>
        /// Xóa cấu hình của khách hàng
        /// </summary>
        /// <param name="comId">Mã khách hàng</param>
        public bool Delete(int comId)
        {
            IList<Config> lst;
            // Deletes each of the company's rows and commits once after the loop. Any exception
            // gives false instead of being thrown, and a company with no rows still gives true.
            try
            {
                lst = Query.Where(p => p.ComID == comId).ToList();
                foreach (Config config in lst)
                {
                    Delete(config);
                }
                CommitChanges();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
