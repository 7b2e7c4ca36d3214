/*
 * Menu queries per company. The paged listing can be limited to one parent's children, plus the
 * parent itself when isParent is true. GetParent lists top-level menus sorted by name. Delete
 * removes all of a company's menus and commits once, turning any exception into false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FX.Data;
using NHibernate.Cfg;
using NHibernate;
using EInvoice.Core.IService;
using EInvoice.Core.Domain;

namespace EInvoice.Core.ServiceImp
{
    public class MenusService : BaseService<Menu, int>, IMenusService
    {
        public MenusService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        { }

        public IList<Menu> GetbyCompany(int comId,int parentId, int pageIndex, int pageSize,out int totalRecord,bool isParent=false)
        {   
            var query =this.Query.Where(p => p.ComID == comId);
            // A parentId of 0 or less lists every menu of the company; parentId 5 with isParent
            // true returns menu 5 and its direct children.
            if (parentId > 0)
            {
                if (isParent)
                    query = query.Where(p => p.ParentId == parentId || p.Id == parentId);
                else
                    query = query.Where(p => p.ParentId == parentId);
            }
            // Counting before ordering and paging gives the unpaged total; a pageSize of 0 or less
            // returns every menu, ordered by Priority.
            totalRecord = query.Count();

            query = query.OrderBy(p => p.Priority);
            if (pageSize > 0)
                return query.Skip(pageIndex * pageSize).Take(pageSize).ToList<Menu>();
            else
                return query.ToList<Menu>();
        }

        public IList<Menu> GetParent(int comId)
        { 
             // A menu counts as top level when its ParentId is 0 or null.
             return this.Query.Where(p => (p.ParentId == 0||p.ParentId==null)&&p.ComID==comId).OrderBy(p => p.Name).ToList();
        }

        public bool Delete(int comId)
        { 
             try
            {
                IList<Menu> lstMenus = this.Query.Where(p => p.ComID == comId).ToList();
                foreach (Menu menu in lstMenus)
                {
                    // Each menu goes through the base entity Delete, whose return value is not
                    // checked here.
                    this.Delete(menu);
                }
                this.CommitChanges();
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
    }

}
