/*
 * Config records per company. SearchAll counts and then pages a QueryOver in the database. Delete
 * removes each of a company's Config rows through the base entity Delete and commits once at the
 * end, turning any exception into false.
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
    public class ConfigService : BaseService<Config,int>, IConfigService 
    {
        public ConfigService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        { }
        public IList<Config> SearchAll(int comid, int pageIndex, int pageSize, out int totalRecords)
        {
            IQueryOver<Config, Config> qo = this.Session.QueryOver<Config>();
            qo.Where(p => p.ComID == comid);

            // RowCount runs a separate count query before paging, so totalRecords is the unpaged
            // total; a pageSize of 0 or less returns every row.
            totalRecords = qo.RowCount();
            if (pageSize > 0)
                return qo.Skip(pageIndex * pageSize).Take(pageSize).List<Config>();
            else
                return qo.List<Config>();
        }

        /// <summary>
        /// This int overload is distinct from the base Delete taking an entity, which the loop
        /// below calls for each row.
        /// </summary>
        public bool Delete(int comId)
        {

            try
            {
                IList<Config> lstTransDetails = this.Query.Where(p => p.ComID == comId).ToList();
                foreach (Config transDetails in lstTransDetails)
                {
                    // A false from the base Delete ends the method before CommitChanges is
                    // reached.
                    if (!this.Delete(transDetails))
                        return false;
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
