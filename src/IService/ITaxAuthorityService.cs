/*
 * Extends the base service for TaxAuthority, keyed by String, with a paged search by name.
 */
using EInvoice.Core.Domain;
using FX.Data;
using System;
using System.Collections.Generic;

namespace EInvoice.Core.IService
{
    public interface ITaxAuthorityService : IBaseService<TaxAuthority, String>
    {
        IList<TaxAuthority> SearchByName(string TaxName, int pageIndex, int pageSize, out int totalRecords);
    }
}
