/*
 * Service contract for invoice product lines, keyed by Guid.
 */
using System;
using FX.Data;
using EInvoice.Core.Domain;

namespace EInvoice.Core.IService
{
    public interface IProductInvService : IBaseService<ProductInv, Guid>
    {
    }
}
