/*
 * Pages InvCertify rows in a session opened and disposed inside the call. Company always has to
 * match, pattern only when it is non-empty, and status and type only when they are not minus one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FX.Data;
using NHibernate.Cfg;
using NHibernate;
using NHibernate.Criterion;
using EInvoice.Core.IService;
using EInvoice.Core.Domain;

namespace EInvoice.Core.ServiceImp
{
    public class InvCertifyService : BaseService<InvCertify, int>, IInvCertifyService
    {
        public InvCertifyService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        { }

        public IList<InvCertify> GetCertify(int comid, string pattern, int status,int type, int pageIndex, int pageSize, out int total)
        {
            using (ISession s = this.GetSessionFactory().OpenSession())
            {
                IQueryOver<InvCertify, InvCertify> query = s.QueryOver<InvCertify>().Where(p => p.ComId == comid);
                if (!string.IsNullOrEmpty(pattern))
                    query = query.Where(Expression.Eq("Pattern", pattern));
                if (status != -1)
                    query = query.Where(Expression.Eq("Status", status));
                if (type != -1)
                    query = query.Where(Expression.Eq("Type", type));
                // The row-count criteria is taken before Skip and Take, so total counts every
                // match rather than only the current page.
                ICriteria rowCountCriteria = query.ToRowCountQuery().UnderlyingCriteria;
                // pageIndex is zero-based and paging is applied in SQL.
                IList<InvCertify> result = query.Skip(pageIndex * pageSize).Take(pageSize).List();
                total = rowCountCriteria.SetProjection(Projections.RowCount()).UniqueResult<int>(); ;
                return result;
            }
        }

        public bool DeleteCertify()
        {
            try
            {
                return true;
            }
            catch
            {
                return false;
            }
        }

    }

}
