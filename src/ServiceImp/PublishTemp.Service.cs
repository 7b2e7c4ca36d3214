/*
 * PublishTempService gives PublishTemp entities BaseService persistence keyed by int and adds
 * nothing else.
 */
using FX.Data;
using NHibernate.Cfg;
using NHibernate;
using EInvoice.Core.IService;
using EInvoice.Core.Domain;

namespace EInvoice.Core.ServiceImp
{
    public class PublishTempService : BaseService<PublishTemp, int>, IPublishTempService
    {
      public   PublishTempService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        { }
    }

}
