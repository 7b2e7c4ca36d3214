/*
 * Persists ProductInv entities keyed by Guid, inheriting all data access from BaseService.
 */
using System;
using EInvoice.Core.IService;
using EInvoice.Core.Domain;
using FX.Data;

namespace EInvoice.Core.ServiceImp
{
    public class ProductInvService :BaseService<ProductInv,Guid>, IProductInvService
    {
        public ProductInvService(string sessionFactoryConfigPath) : base(sessionFactoryConfigPath) { }
    }
}
