// Stands in for the FX framework's NHibernate session manager (outside code that cannot be had).
// One ISessionFactory per configuration file (hibernate.cfg.xml format: connection string,
// dialect, driver, <mapping assembly=.../>), one open session per configuration file for each
// web request or, outside the web, each thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using NHibernate;
using NHibernate.Cfg;

namespace FX.Data
{
    public sealed class NHibernateSessionManager
    {
        public static readonly NHibernateSessionManager Instance = new NHibernateSessionManager();

        private const string SessionsKey = "FX.Data.NHibernateSessions";
        private readonly Dictionary<string, Configuration> configurations = new Dictionary<string, Configuration>();
        private readonly Dictionary<string, ISessionFactory> factories = new Dictionary<string, ISessionFactory>();
        private readonly object sync = new object();

        [ThreadStatic]
        private static Dictionary<string, ISession> threadSessions;

        private NHibernateSessionManager() { }

        /// <summary>The full path of a configuration file; a relative path is taken from the application folder.</summary>
        public static string NormalizePath(string sessionFactoryConfigPath)
        {
            if (string.IsNullOrEmpty(sessionFactoryConfigPath))
                throw new ArgumentException("sessionFactoryConfigPath may not be null nor empty");
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sessionFactoryConfigPath));
        }

        /// <summary>The NHibernate configuration read from the file (read once).</summary>
        public Configuration GetConfigurationFor(string sessionFactoryConfigPath)
        {
            string path = NormalizePath(sessionFactoryConfigPath);
            lock (sync)
            {
                Configuration cfg;
                if (!configurations.TryGetValue(path, out cfg))
                {
                    if (!File.Exists(path))
                        throw new FileNotFoundException("The NHibernate configuration file was not found", path);
                    cfg = new Configuration().Configure(path);
                    configurations[path] = cfg;
                }
                return cfg;
            }
        }

        public ISessionFactory GetSessionFactoryFor(string sessionFactoryConfigPath)
        {
            string path = NormalizePath(sessionFactoryConfigPath);
            lock (sync)
            {
                ISessionFactory factory;
                if (!factories.TryGetValue(path, out factory))
                {
                    factory = GetConfigurationFor(path).BuildSessionFactory();
                    factories[path] = factory;
                }
                return factory;
            }
        }

        private static Dictionary<string, ISession> Sessions
        {
            get
            {
                if (HttpContext.Current != null)
                {
                    var s = HttpContext.Current.Items[SessionsKey] as Dictionary<string, ISession>;
                    if (s == null) HttpContext.Current.Items[SessionsKey] = s = new Dictionary<string, ISession>();
                    return s;
                }
                return threadSessions ?? (threadSessions = new Dictionary<string, ISession>());
            }
        }

        /// <summary>The session of this request or thread for the configuration file, opened when there is none.</summary>
        public ISession GetSessionFrom(string sessionFactoryConfigPath)
        {
            string path = NormalizePath(sessionFactoryConfigPath);
            ISession session;
            if (!Sessions.TryGetValue(path, out session) || !session.IsOpen)
            {
                session = GetSessionFactoryFor(path).OpenSession();
                Sessions[path] = session;
            }
            return session;
        }

        /// <summary>A new stateless session; the caller disposes it.</summary>
        public IStatelessSession GetSessionStateLessFrom(string sessionFactoryConfigPath)
        {
            return GetSessionFactoryFor(sessionFactoryConfigPath).OpenStatelessSession();
        }

        /// <summary>Closes this request's or thread's session for the configuration file (rolling back an open transaction).</summary>
        public void CloseSessionOn(string sessionFactoryConfigPath)
        {
            string path = NormalizePath(sessionFactoryConfigPath);
            ISession session;
            if (Sessions.TryGetValue(path, out session))
            {
                Sessions.Remove(path);
                if (session.IsOpen)
                {
                    if (session.Transaction != null && session.Transaction.IsActive) session.Transaction.Rollback();
                    session.Close();
                }
            }
        }

        /// <summary>Begins a transaction on the session unless one is already active.</summary>
        public void BeginTransactionOn(string sessionFactoryConfigPath)
        {
            ISession session = GetSessionFrom(sessionFactoryConfigPath);
            if (session.Transaction == null || !session.Transaction.IsActive)
                session.BeginTransaction();
        }

        public void CommitTransactionOn(string sessionFactoryConfigPath)
        {
            ISession session = GetSessionFrom(sessionFactoryConfigPath);
            if (session.Transaction != null && session.Transaction.IsActive)
                session.Transaction.Commit();
        }

        /// <summary>Rolls back the active transaction and clears the session, whose state no longer matches the database.</summary>
        public void RollbackTransactionOn(string sessionFactoryConfigPath)
        {
            ISession session = GetSessionFrom(sessionFactoryConfigPath);
            try
            {
                if (session.Transaction != null && session.Transaction.IsActive)
                    session.Transaction.Rollback();
            }
            finally
            {
                session.Clear();
            }
        }
    }
}
