/*
 * Extends the Int32-keyed base service for Products with two paged queries per company, each
 * returning a total count through an out parameter.
 */
using EInvoice.Core.Domain;
using FX.Data;
using System;
using System.Collections.Generic;

namespace EInvoice.Core.IService
{
    public interface IProductsService:IBaseService<Products, Int32>
    {
        IList<Products> GetAllProduct(int company, int pageIndex, int pageSize, out int totalRecords);
        IList<Products> SearchByNameCode(string ProName, string Code, int company, int pageIndex, int pageSize, out int totalRecord);
    }
}
