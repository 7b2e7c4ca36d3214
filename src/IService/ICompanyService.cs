/*
 * Company operations: lookups by name, tax code and site domain, a guarded delete, and creating or
 * updating a company user account with roles. The boolean methods report their failure text
 * through ErrorMessage.
 */
using System.Collections.Generic;
using FX.Data;
using EInvoice.Core.Domain;

namespace EInvoice.Core.IService
{
    public interface ICompanyService : IBaseService<Company, int>
    {
        IList<Company> SearhByName(string ComName, int pageIndex, int pageSize, out int totalRecords);
        Company SearhByTaxcode(string ComTaxCode);
        Company GetByDomain(string sitedomain);
        bool DeleteCom(int id, out string ErrorMessage);
        bool CreateAccCom(IdentityManagement.Domain.user NUser, string[] AssignRoles, int ComId, out string ErrorMessage);
        bool UpdateAccCom(IdentityManagement.Domain.user OUser, string[] AssignRoles, int ComId, out string ErrorMessage);
    }
}
