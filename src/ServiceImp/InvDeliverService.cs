/*
 * Looks up InvDeliver records by their token string through the base service's Query.
 */
namespace EInvoice.Core.ServiceImp
{
    using System;
    using FX.Data;
    using EInvoice.Core.Domain;
    using EInvoice.Core.IService;
    using System.Linq;

    public class InvDeliverService : BaseService<InvDeliver, string>, IInvDeliverService
    {
        public InvDeliverService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        {
        }
        public InvDeliver searchByTokenString(string tokenString)
        {
            IQueryable<InvDeliver> query = (from inv in Query
                                            where inv.InvToken.Equals(tokenString)
                                            select inv);
            // Returns the first record whose InvToken equals the given string, or null when none
            // matches.
            return query.FirstOrDefault();
        }
    }
}
