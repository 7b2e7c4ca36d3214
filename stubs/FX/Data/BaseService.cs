// Stands in for the FX framework's BaseService<T,ID> (outside code that cannot be had): data access
// for one mapped entity over the NHibernate session that NHibernateSessionManager keeps for the
// configuration file.
using System;
using System.Collections.Generic;
using System.Linq;
using FX.Utils;
using NHibernate;
using NHibernate.Linq;

namespace FX.Data
{
    public class BaseService<T, ID> : IBaseService<T, ID>
    {
        protected readonly string SessionFactoryConfigPath;
        private int? firstResult;
        private int? maxResults;
        private bool stateFull;

        public BaseService(string sessionFactoryConfigPath)
        {
            Check.Require(!string.IsNullOrEmpty(sessionFactoryConfigPath),
                "sessionFactoryConfigPath may not be null nor empty");
            SessionFactoryConfigPath = NHibernateSessionManager.NormalizePath(sessionFactoryConfigPath);
        }

        /// <summary>The open session of this request or thread for the configuration file.</summary>
        public virtual ISession Session
        {
            get
            {
                ISession s = NHibernateSessionManager.Instance.GetSessionFrom(SessionFactoryConfigPath);
                if (stateFull && s.FlushMode != FlushMode.Commit) s.FlushMode = FlushMode.Commit;
                return s;
            }
        }

        /// <summary>
        /// When true the session keeps its changes in memory until CommitChanges or CommitTran
        /// (no flush before each query), for long batches; when false it flushes as NHibernate sees fit.
        /// </summary>
        public virtual bool isStateFull
        {
            get { return stateFull; }
            set
            {
                stateFull = value;
                Session.FlushMode = value ? FlushMode.Commit : FlushMode.Auto;
            }
        }

        public virtual IQueryable<T> Query
        {
            get { return Session.Query<T>(); }
        }

        public virtual ISessionFactory GetSessionFactory()
        {
            return NHibernateSessionManager.Instance.GetSessionFactoryFor(SessionFactoryConfigPath);
        }

        public virtual T Get(ID id)
        {
            return Session.Get<T>(id);
        }

        public virtual T Getbykey(ID id)
        {
            return Session.Get<T>(id);
        }

        public virtual List<T> GetAll()
        {
            ICriteria criteria = Session.CreateCriteria(typeof(T));
            if (firstResult.HasValue) criteria.SetFirstResult(firstResult.Value);
            if (maxResults.HasValue) criteria.SetMaxResults(maxResults.Value);
            return criteria.List<T>().ToList();
        }

        /// <summary>Inserts a new entity.</summary>
        public virtual T CreateNew(T entity)
        {
            Session.Save(entity);
            return entity;
        }

        /// <summary>Inserts a transient entity or updates a persistent one.</summary>
        public virtual T Save(T entity)
        {
            Session.SaveOrUpdate(entity);
            return entity;
        }

        /// <summary>Updates an entity, attaching it to the session when it was loaded elsewhere.</summary>
        public virtual T Update(T entity)
        {
            if (!Session.Contains(entity)) Session.Update(entity);
            return entity;
        }

        public virtual T Delete(T entity)
        {
            Session.Delete(entity);
            return entity;
        }

        public virtual T Delete(ID id)
        {
            T entity = Session.Get<T>(id);
            if (entity != null) Session.Delete(entity);
            return entity;
        }

        /// <summary>Entities of type T loaded by a native SQL query selecting their columns.</summary>
        public virtual List<T> GetbySQLQuery(string Query, params SQLParam[] _params)
        {
            IQuery q = Session.CreateSQLQuery(Query).AddEntity(typeof(T));
            return Page(SQLParam.Bind(q, _params)).List<T>().ToList();
        }

        public virtual List<T> GetbyHQuery(string Query, params SQLParam[] _params)
        {
            IQuery q = Session.CreateQuery(Query);
            return Page(SQLParam.Bind(q, _params)).List<T>().ToList();
        }

        /// <summary>Runs an UPDATE/DELETE/INSERT in HQL or native SQL; returns the number of rows it touched.</summary>
        public virtual object ExcuteNonQuery(string query, bool isHQL = false, params SQLParam[] _params)
        {
            IQuery q = isHQL ? Session.CreateQuery(query) : (IQuery)Session.CreateSQLQuery(query);
            return SQLParam.Bind(q, _params).ExecuteUpdate();
        }

        /// <summary>The single value an HQL or SQL query returns, converted to R (default(R) for no value).</summary>
        public virtual R ExecuteScalar<R>(string Query, bool isHQL, params SQLParam[] _params)
        {
            IQuery q = isHQL ? Session.CreateQuery(Query) : (IQuery)Session.CreateSQLQuery(Query);
            object value = SQLParam.Bind(q, _params).UniqueResult();
            if (value == null || value is DBNull) return default(R);
            if (value is R) return (R)value;
            Type target = Nullable.GetUnderlyingType(typeof(R)) ?? typeof(R);
            if (target.IsEnum) return (R)Enum.ToObject(target, value);
            return (R)Convert.ChangeType(value, target);
        }

        /// <summary>Writes the session's pending changes to the database.</summary>
        public virtual void CommitChanges()
        {
            Session.Flush();
        }

        /// <summary>Attaches an entity loaded by another session (unchanged) to this one.</summary>
        public virtual void BindSession(object entity)
        {
            if (!Session.Contains(entity)) Session.Lock(entity, LockMode.None);
        }

        /// <summary>Detaches an entity from the session.</summary>
        public virtual void UnbindSession(object entity)
        {
            Session.Evict(entity);
        }

        public virtual void BeginTran()
        {
            NHibernateSessionManager.Instance.BeginTransactionOn(SessionFactoryConfigPath);
        }

        public virtual void CommitTran()
        {
            NHibernateSessionManager.Instance.CommitTransactionOn(SessionFactoryConfigPath);
        }

        public virtual void RolbackTran()
        {
            NHibernateSessionManager.Instance.RollbackTransactionOn(SessionFactoryConfigPath);
        }

        /// <summary>Limits the rows GetAll, GetbySQLQuery and GetbyHQuery return until ResetFetchPage.</summary>
        public virtual void SetFetchPage(int from, int maxResult)
        {
            firstResult = from;
            maxResults = maxResult;
        }

        public virtual void ResetFetchPage()
        {
            firstResult = null;
            maxResults = null;
        }

        private IQuery Page(IQuery q)
        {
            if (firstResult.HasValue) q.SetFirstResult(firstResult.Value);
            if (maxResults.HasValue) q.SetMaxResults(maxResults.Value);
            return q;
        }
    }
}
