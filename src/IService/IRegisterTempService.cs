/*
 * Extends the Int32-keyed base service for RegisterTemp with lookups by pattern, template name and
 * pattern order, plus a paged list.
 */
using EInvoice.Core.Domain;
using FX.Data;
using FX.Utils.MvcPaging;
using System;
using System.Collections.Generic;

namespace EInvoice.Core.IService
{
    public interface IRegisterTempService : IBaseService<RegisterTemp, Int32>
    {
        string SeachNameInv(string pattern, int ComId);
        IList<RegisterTemp> GetRegOfInvTemp(string tempName);
        /// <summary>
        /// Get max Pattern Order by comId
        /// </summary>
        /// <param name="cateId"></param>
        /// <param name="ComId"></param>
        /// <returns></returns>
        decimal GetMaxPatternOrder(int cateId, int ComId);
        /// <summary>
        /// pOrder is a decimal, the same type GetMaxPatternOrder returns.
        /// </summary>
        RegisterTemp GetReg(int ComId, decimal pOrder, string pattern);

        /// <summary>
        /// Takes pageSize before currentPageIndex, the reverse of the paging order in the other
        /// services, and returns an IPagedList.
        /// </summary>
        IPagedList<RegisterTemp> GetRegPageList(int ComId, int pageSize, int currentPageIndex);

        RegisterTemp GetbyPattern(string invPattern, int comId);
    }
}
