/*
 * Defines PublishService, which gives Publish entities BaseService persistence keyed by int and
 * adds no members.
 */
using FX.Data;
using NHibernate.Cfg;
using NHibernate;
using EInvoice.Core.IService;
using EInvoice.Core.Domain;

namespace EInvoice.Core.ServiceImp
{
    public class PublishService : BaseService<Publish, int>, IPublishService
    {
        public PublishService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        { }
    }

}
