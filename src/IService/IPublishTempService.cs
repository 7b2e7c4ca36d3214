/*
 * Service contract for seller-detail templates, keyed by int id.
 */
using FX.Data;
using EInvoice.Core.Domain;

namespace EInvoice.Core.IService
{
    public interface IPublishTempService : IBaseService<PublishTemp, int>
    {
    }
}
