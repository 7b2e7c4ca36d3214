/*
 * Reads invoice template registrations for a company through the inherited Query. Each method
 * builds its own filter on company id plus pattern, pattern order or template name, and runs it at
 * once. Nothing is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using FX.Data;
using FX.Core;
using FX.Utils.MvcPaging;

namespace EInvoice.Core.ServiceImp
{
    public class RegisterTempService : BaseService<RegisterTemp, int>, IRegisterTempService
    {
        public RegisterTempService(String sessionFactoryConfigPath) : base(sessionFactoryConfigPath) { }

        /// <summary>
        /// First throws when no registration matches the pattern and company, so callers get an
        /// exception rather than null.
        /// </summary>
        public string SeachNameInv(string pattern, int ComId)
        {
            return Query.Where(i => i.InvPattern == pattern
                                                && i.ComId == ComId)
                                     .Select(i => i.NameInvoice).First();
        }

        /// <summary>
        /// This is not limited by company: every registration whose linked template has this name
        /// is returned.
        /// </summary>
        public IList<RegisterTemp> GetRegOfInvTemp(string tempName)
        {
            return Query.Where(itp => itp.InvoiceTemp.TemplateName == tempName
                                            ).ToList();
        }

        public decimal GetMaxPatternOrder(int cateId, int ComId)
        {
            // The count check returns 0 when the company has no registrations in the category,
            // where Max over an empty set would fail. With orders 1, 2 and 5 the result is 5.
            return Query.Where(rt => rt.InvCateID == cateId && rt.ComId == ComId)
                               .Select(rt => rt.PatternOrder).Count() == 0 ? 0
                               : Query.Where(rt => rt.InvCateID == cateId && rt.ComId == ComId)
                               .Select(rt => rt.PatternOrder).Max();
        }

        public RegisterTemp GetReg(int ComId, decimal pOrder, string pattern)
        {
            // This matches any pattern containing the argument followed by a slash, so "AB"
            // matches both "AB/001" and "XAB/002". The first such row is returned, or null if none
            // matches.
            if (Query.Where(r => r.ComId == ComId && r.PatternOrder == pOrder
                                && r.InvPattern.Contains(pattern + "/")).Count() != 0)
            {
                return Query.Where(r => r.ComId == ComId && r.PatternOrder == pOrder
                                && r.InvPattern.Contains(pattern + "/")).FirstOrDefault();
            }
            else return null;
        }

        public IPagedList<RegisterTemp> GetRegPageList(int ComId,int pageSize,int currentPageIndex)
        {
            // Ids are sorted in descending order, so page contents move as new registrations are
            // added.
            return Query.Where(rt=>rt.ComId==ComId)
                                            .OrderByDescending(i => i.Id)
                                            .ToPagedList(currentPageIndex, pageSize);
        }

        public RegisterTemp GetbyPattern(string invPattern,int comId)
        {
            return Query.FirstOrDefault(tp => tp.InvPattern == invPattern && tp.ComId == comId);
        }
    }
}
