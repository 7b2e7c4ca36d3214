/*
 * Queries one company's products through the base service's Query source and returns them one page
 * at a time, newest Id first. GetAllProduct reports an exact total, while SearchByNameCode reports
 * a total that looks only a few pages ahead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FX.Data;
using EInvoice.Core.Domain;

namespace EInvoice.Core.ServiceImp
{
    public class ProductsService : BaseService<Products, int>, IService.IProductsService
    {
        public ProductsService(string sessionFactoryConfigPath) : base(sessionFactoryConfigPath){ }

        public IList<Products> GetAllProduct(int company, int pageIndex, int pageSize, out int totalRecords)
        {
            var q = from c in base.Query
                    where c.ComID == company
                    orderby c.Id descending
                    select c;
            totalRecords = q.Count();
            // pageIndex is zero-based. For example, pageIndex 2 with pageSize 10 skips 20 rows and
            // takes 10.
            return q.Skip(pageIndex * pageSize).Take(pageSize).ToList() ;
        }

        public IList<Products> SearchByNameCode(string ProName, string code, int company, int pageIndex, int pageSize, out int totalRecord)
        {
            var q = from c in base.Query
                    where c.ComID == company
                    select c;
            // Null or blank filters are ignored. Non-blank filters are trimmed and matched as
            // case-insensitive substrings.
            if (ProName != null && ProName.Trim() != string.Empty)
                q = q.Where(c => c.NameProduct.ToUpper().Contains(ProName.Trim().ToUpper()));
            if (code != null && code.Trim() != string.Empty)
                q = q.Where(c => c.Code.ToUpper().Contains(code.Trim().ToUpper()));

            q = q.OrderByDescending(c => c.Id);
            // Instead of counting every match, this fetches addPage further pages plus one row:
            // four pages at index 0, three at index 1, and two beyond that. With pageIndex 0 and
            // pageSize 10 it takes 41 rows; if all 41 come back, totalRecord is 41 and the list is
            // cut to 10. With pageIndex 3 and 15 rows returned, totalRecord is 45.
            int addPage = 0;
            if (pageSize > 0)
            {
                if (pageIndex <= 1)
                    addPage = 4 - pageIndex;
                else addPage = 2;
                List<Products> list = q.Skip(pageIndex * pageSize).Take(pageSize * addPage + 1).ToList();
                totalRecord = pageIndex * pageSize + list.Count;
                list = list.Take(pageSize).ToList();
                return list;
            }
            else
            {
                // A pageSize of zero or less returns every match with an exact count.
                List<Products> list = q.ToList();
                totalRecord = list.Count;
                return list;
            }
        }
    }
}
