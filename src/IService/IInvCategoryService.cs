/*
 * Service contract for invoice categories, keyed by int id.
 */
using FX.Data;
using EInvoice.Core.Domain;

namespace EInvoice.Core.IService
{
    public interface IInvCategoryService : IBaseService<InvCategory, int>
    {
    }
}
