// Stands in for the FX framework's SQLParam (outside code that cannot be had): a named parameter
// of an SQL or HQL statement.
using System.Collections;
using NHibernate;

namespace FX.Data
{
    public class SQLParam
    {
        public SQLParam(string parameName, object paramValue)
        {
            ParameName = parameName;
            ParamValue = paramValue;
        }

        public string ParameName { get; set; }
        public object ParamValue { get; set; }

        /// <summary>Binds the parameters to a query: collections as lists, null as a null string.</summary>
        internal static IQuery Bind(IQuery query, SQLParam[] parameters)
        {
            if (parameters == null) return query;
            foreach (SQLParam p in parameters)
            {
                if (p.ParamValue == null)
                    query.SetParameter(p.ParameName, null, NHibernateUtil.String);
                else if (p.ParamValue is ICollection && !(p.ParamValue is string) && !(p.ParamValue is byte[]))
                    query.SetParameterList(p.ParameName, (IEnumerable)p.ParamValue);
                else
                    query.SetParameter(p.ParameName, p.ParamValue);
            }
            return query;
        }
    }
}
