// Stand-in for the outside IdentityManagement library, which cannot be had: the role data service contract.
using FX.Data;
using IdentityManagement.Domain;

namespace IdentityManagement.IService
{
    public interface IroleService : IBaseService<role, int>
    {
    }
}
