/*
 * A PublishInvoice service plus a search over Publish. PublishInvoiceService1 returns the record
 * with a given id, or null. SearhPublish loads every Publish row through HQL and filters in memory
 * by company, Verified 1 and Status 1, the publish-date range and creator text, returning the
 * first match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FX.Data;
using NHibernate.Cfg;
using NHibernate;
using EInvoice.Core.IService;
using EInvoice.Core.Domain;

namespace EInvoice.Core.ServiceImp
{
    public class PublishInvoiceService : BaseService<PublishInvoice, int>, IPublishInvoiceService
    {
        public PublishInvoiceService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        { }

        public PublishInvoice PublishInvoiceService1(int ID)
        {

            IQueryable<PublishInvoice> Query = this.Query.Where(p => p.id == ID);
            Query=Query.Skip(0).Take(Query.Count());
            return Query.FirstOrDefault<PublishInvoice>(); 
        }

        public Publish SearhPublish(int ComId, DateTime FromDate, DateTime ToDate, string Remark, int InvScheme, int Service, int Product, int Status)
        {
            IQuery qo = this.Session.CreateQuery("from Publish");

            // The HQL has no conditions, so every Publish row is loaded before the in-memory
            // filters run.
            IQueryable<Publish> Query = qo.List<Publish>().AsQueryable();
            // A ToDate whose short-date text is 01/01/9999 in the current culture is replaced with
            // the current time.
            if (ToDate.ToShortDateString() == "01/01/9999")
            {
                ToDate = DateTime.Now;
            }
            Query = Query.Where(p => p.ComID == ComId && p.Verified == 1 && p.Status == 1);
            if(FromDate.ToShortDateString()!="01/01/1753")
                Query = Query.Where(p => p.PublishDate >= FromDate.Date);
            if (ToDate != null)
                Query = Query.Where(p => p.PublishDate <= ToDate.Date);

            // Remark is matched as a substring of CreateBy.
            if (!string.IsNullOrEmpty(Remark))
                Query = Query.Where(p => p.CreateBy.Contains(Remark));

            // Status -1 adds no filter; any other value must also equal 1 because of the earlier
            // condition, so for example Status 2 yields null.
            if (Status != -1)
                Query = Query.Where(p => p.Status == Status);
            
            
           

            return Query.FirstOrDefault();
        }
    }

}
