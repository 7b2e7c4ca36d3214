/*
 * Paged InvCertify listing filtered by company, pattern, status and type, plus DeleteCertify.
 */
using System.Collections.Generic;
using FX.Data;
using EInvoice.Core.Domain;

namespace EInvoice.Core.IService
{
    public interface IInvCertifyService : IBaseService<InvCertify, int>
    {
        IList<InvCertify> GetCertify(int comid, string pattern, int status, int type, int pageIndex, int pageSize, out int total);
        bool DeleteCertify();
    }
}
