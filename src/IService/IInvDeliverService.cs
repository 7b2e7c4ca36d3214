/*
 * InvDeliver records keyed by string, with a lookup by token string.
 */
using FX.Data;
using EInvoice.Core.Domain;

namespace EInvoice.Core.IService
{
    public interface IInvDeliverService : IBaseService<InvDeliver, string>
    {
        InvDeliver searchByTokenString(string tokenString);
    }
}
