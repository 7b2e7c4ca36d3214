/*
 * Extends the Guid-keyed base service for NavigateLink with a paged lookup by name.
 */
using EInvoice.Core.Domain;
using FX.Data;
using System;
using System.Collections.Generic;

namespace EInvoice.Core.IService
{
    public interface INavigateLinkService : IBaseService<NavigateLink, Guid>
    {
        IList<NavigateLink> GetbyName(string name, int pageIndex, int pageSize, out int totalRecord);
    }
}
