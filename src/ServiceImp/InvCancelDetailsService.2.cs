/*
 * Single-record lookups of InvCancelDetails by exact Pattern, Serial and ToNo, one of them also
 * matching ComID. Each returns the first match, or null.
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
    public class InvCancelDetailsService : BaseService<InvCancelDetails, int>, IInvCancelDetailsService
    {
        public InvCancelDetailsService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        { }

      public InvCancelDetails GetCancelByPatternSerial(string pattern,string serial,decimal ToNo)
        {
            // Without a company condition, two companies with equal pattern, serial and ToNo can
            // return either one's row.
            IQueryable<InvCancelDetails> Query = this.Query.Where(p => p.Pattern == pattern && p.Serial == serial && p.ToNo==ToNo);
            
            return Query.FirstOrDefault();
        }

        public InvCancelDetails GetCancelByPatternSerialComID(string pattern, string serial, decimal ToNo, int comid)
      {
          IQueryable<InvCancelDetails> Query = this.Query.Where(p => p.Pattern == pattern && p.Serial == serial && p.ToNo == ToNo&&p.ComID==comid);

          return Query.FirstOrDefault();
      }
    }

}
