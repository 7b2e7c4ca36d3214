using NHibernate;
using NHibernate.Dialect;
using NHibernate.Dialect.Function;

namespace EInvoice.Example
{
    /// <summary>
    /// PostgreSQL dialect whose HQL concatenation (the services' "Note || :note") runs as concat(),
    /// which takes a null as an empty string, so a note is appended to an invoice that had none.
    /// </summary>
    public class PostgreSQLDialect : PostgreSQL83Dialect
    {
        public PostgreSQLDialect()
        {
            RegisterFunction("concat", new StandardSQLFunction("concat", NHibernateUtil.String));
        }
    }
}
