/*
 * Gives direct access to the NHibernate session named by a configuration file path, for native SQL
 * and HQL statements, flushing, transactions and second-level cache eviction. No session or
 * transaction is held here: every property and method asks NHibernateSessionManager.Instance for
 * the ones tied to SessionFactoryConfigPath, so calls go to whatever the manager keeps for that
 * path.
 */
using System;
using System.Linq;
using NHibernate;
using FX.Data;
using System.Data;
using FX.Utils;
using IdentityManagement.Domain;
using FX.Core;

namespace EInvoice.Core.ServiceImp
{
    public class CustomQueryServices
    {
        protected readonly string SessionFactoryConfigPath;
        public ISession NHibernateSession
        {
            get
            {
                return NHibernateSessionManager.Instance.GetSessionFrom(SessionFactoryConfigPath);

            }
        }
        public IStatelessSession NHibernateSessionStateLess
        {
            get
            {
                return NHibernateSessionManager.Instance.GetSessionStateLessFrom(SessionFactoryConfigPath);

            }

        }
        public CustomQueryServices(string sessionFactoryConfigPath)
        {
            Check.Require(!string.IsNullOrEmpty(sessionFactoryConfigPath),
              "sessionFactoryConfigPath may not be null nor empty");
           
            // A path that does not contain the application base directory is combined with it, so
            // "nh.config" becomes the base directory plus "nh.config"; a path that already
            // contains it anywhere is kept as it is.
            if(!sessionFactoryConfigPath.Contains(AppDomain.CurrentDomain.BaseDirectory))
            {
                SessionFactoryConfigPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sessionFactoryConfigPath);
            }
            else
            { SessionFactoryConfigPath = sessionFactoryConfigPath; }

        }

        /// <summary>
        /// Binds each named parameter and returns the query without running it; the caller chooses
        /// List, UniqueResult or ExecuteUpdate.
        /// </summary>
        public IQuery GetbySQLQuery(string Query, params SQLParam[] _params)
        {

            ISession session = NHibernateSession;

            IQuery queryObject = session.CreateSQLQuery(Query);
            for (int i = 0; i < _params.Length; i++)
            {
                SQLParam _param = _params[i];
                queryObject.SetParameter(_param.ParameName, _param.ParamValue);

            }
            return queryObject;
        }
        /// <summary>
        /// Runs the text directly on the session's connection without parameters and returns the
        /// affected row count as an object.
        /// </summary>
        public virtual object ExcuteNonQuery(string SQLquery)
        {
            IDbCommand cms = NHibernateSession.Connection.CreateCommand();
            cms.CommandText = SQLquery;

            cms.CommandType = CommandType.Text;

            return cms.ExecuteNonQuery();
        }

        public object ExcuteNonQuery(string query, bool isHQL, params SQLParam[] _params)
        {
            // isHQL selects HQL against mapped entities, otherwise native SQL is used;
            // ExecuteUpdate returns the affected row count.
            IQuery hql = isHQL ? NHibernateSession.CreateQuery(query) : NHibernateSession.CreateSQLQuery(query);
            for (int i = 0; i < _params.Length; i++)
            {
                var p = _params[i];
                hql.SetParameter(p.ParameName, p.ParamValue);

            }
            return hql.ExecuteUpdate();
        }

        public void CommitChanges()
        {
            // Flush only sends pending changes to the database; committing needs BeginTran before
            // and CommitTran after.
            NHibernateSessionManager.Instance.GetSessionFrom(SessionFactoryConfigPath).Flush();
        }

        public void BeginTran()
        {
            NHibernateSessionManager.Instance.BeginTransactionOn(SessionFactoryConfigPath);
        }

        public void CommitTran()
        {
            NHibernateSessionManager.Instance.CommitTransactionOn(SessionFactoryConfigPath);
        }

        public void RolbackTran()
        {
            NHibernateSessionManager.Instance.RollbackTransactionOn(SessionFactoryConfigPath);
        }

        public void RemoveCollectionFromCache(string roleName)
        {
            NHibernateSession.SessionFactory.EvictCollection(roleName);
        }

        public void RemoveCollectionFromCache(string roleName, int id)
        {
            NHibernateSession.SessionFactory.EvictCollection(roleName, id);
        }

        public void RemoveQueryFromCache(string cacheRegion)
        {
            NHibernateSession.SessionFactory.EvictQueries(cacheRegion);
        }
        public void Clear()
        {
            // Detaches every entity from the session, dropping changes not yet flushed.
            NHibernateSession.Clear();
        }


    }
}
