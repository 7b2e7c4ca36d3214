/*
 * Extends the Int32-keyed base service for Menu with company-scoped paging, parent lookups and a
 * delete taken by company id.
 */
using EInvoice.Core.Domain;
using FX.Data;
using System;
using System.Collections.Generic;

namespace EInvoice.Core.IService
{
    public interface  IMenusService:IBaseService<Menu, Int32>
    {
        IList<Menu> GetbyCompany(int comId, int parentId, int pageIndex, int pageSize, out int totalRecord, bool isParent = false);
        IList<Menu> GetParent(int comId);
        bool Delete(int comId);
    }
}
