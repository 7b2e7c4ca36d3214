// Stands in for the FX framework's IBaseService<T,ID> (outside code that cannot be had): the
// data access contract every entity service offers.
using System.Collections.Generic;
using System.Linq;
using NHibernate;

namespace FX.Data
{
    /// <summary>
    /// Declares what an entity data service offers: its NHibernate session and query, lookups,
    /// saves, deletes, SQL and HQL queries, transactions and paging.
    /// </summary>
    public interface IBaseService<T, ID>
    {
        bool isStateFull { get; set; }
        ISession Session { get; }
        IQueryable<T> Query { get; }
        ISessionFactory GetSessionFactory();

        T Get(ID id);
        T Getbykey(ID id);
        List<T> GetAll();
        T CreateNew(T entity);
        T Save(T entity);
        T Update(T entity);
        T Delete(T entity);
        T Delete(ID id);

        List<T> GetbySQLQuery(string Query, params SQLParam[] _params);
        List<T> GetbyHQuery(string Query, params SQLParam[] _params);
        object ExcuteNonQuery(string query, bool isHQL = false, params SQLParam[] _params);
        R ExecuteScalar<R>(string Query, bool isHQL, params SQLParam[] _params);

        void CommitChanges();
        void BindSession(object entity);
        void UnbindSession(object entity);
        void BeginTran();
        void CommitTran();
        void RolbackTran();
        void SetFetchPage(int from, int maxResult);
        void ResetFetchPage();
    }
}
