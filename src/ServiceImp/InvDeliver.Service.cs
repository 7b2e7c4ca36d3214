/*
 * Finds an InvDeliver by its token in two steps: raw SQL fetches the id stored for the token, and
 * the base Get then loads the entity by that id.
 */
using System.Linq;
using FX.Data;
using NHibernate.Cfg;
using NHibernate;
using EInvoice.Core.IService;
using EInvoice.Core.Domain;
using IdentityManagement.IService;
using FX.Context;

namespace EInvoice.Core.ServiceImp
{
    public class InvDeliverService : BaseService<InvDeliver, string>, IInvDeliverService
    {
        public InvDeliverService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        { }

        public InvDeliver searchByTokenString(string tokenString)
        {
            IQuery query = this.Session.CreateSQLQuery("select id from invdeliver where tokenString=:tokenString");
            query.SetString("tokenString",tokenString);
            // UniqueResult gives null when no row matches and throws when more than one row has
            // the token.
            string id = query.UniqueResult<string>();
            InvDeliver invDeliver = this.Get(id);
            return invDeliver;
        }
    }

}
