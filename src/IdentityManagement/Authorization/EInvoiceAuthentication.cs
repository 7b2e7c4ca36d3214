/*
 * Checks a login against users of the current company and builds an identity from that user's
 * roles and permissions. It returns null when there is no current company or when no matching user
 * is found. The membership provider is used only to pick out roles that belong to its application.
 */
using IdentityManagement.WebProviders;
using IdentityManagement.Authorization;
using IdentityManagement.Service;
using FX.Core;
using System.Linq;
using System.Collections.Generic;
using IdentityManagement.Domain;
using System.Web.Security;
using EInvoice.Core;
namespace IdentityManagement.Authorization
{
    public class EInvoiceAuthentication : CaldarelAuthenticationBase
    {
        private IRBACMembershipProvider _membershipProvider;
        /// <summary>
        /// Uses the provider passed in by the caller.
        /// </summary>
        public EInvoiceAuthentication(IRBACMembershipProvider mMembershipProvider)
        {
            _membershipProvider = mMembershipProvider;
        }
        /// <summary>
        /// Builds its own RBACMembershipProvider from the application name and session-factory
        /// config path.
        /// </summary>
        public EInvoiceAuthentication(string mApplicationName, string mSessionFactoryConfigPath)
        {
            _membershipProvider = new RBACMembershipProvider(mApplicationName, mSessionFactoryConfigPath);
        }
        public override UserIdentity Authenticate(string mUserName, string mPassword)
        {
            IuserService _iuserService = IoC.Resolve<IuserService>();
            var c = ((EInvoiceContext)FXContext.Current).CurrentCompany;
            // With no current company there is no group to match against, so the login fails.
            if (c == null) return null;
            // The stored password is compared as a hash, so the plain password is hashed the same
            // way before the query.
            var _pass = FormsAuthentication.HashPasswordForStoringInConfigFile(mPassword, "MD5");
            // A user belongs to a company when its GroupName equals the company id as text, for
            // example company 12 matches GroupName "12".
            string GroupName = c.id.ToString();
            user user = _iuserService.Query.Where(u => u.username == mUserName && u.password == _pass && u.IsApproved && !u.IsLockedOut && u.GroupName.Equals(GroupName)).FirstOrDefault();
            if (user == null) return null;

            // Roles from other applications are dropped, so both the permissions and the role
            // names below come only from this application's roles.
            IList<role> rs = user.Roles.Where(r => r.AppID == _membershipProvider.Application.AppID).ToList();
            IList<CaldarelPermission> ps = new List<CaldarelPermission>();
            foreach (role r in rs)
            {

                foreach (permission per in r.Permissions)
                {
                    // Permissions are deduplicated by name, so the first one seen wins. If two
                    // roles both grant a permission named "X", only one entry is kept, with the
                    // object and operation names from the first.
                    if (ps.Where(i => i.Name == per.name).Count() > 0) continue;

                    // A missing object or operation becomes an empty string rather than null.
                    string objname = per.ObjectRBAC != null ? per.ObjectRBAC.name : "";
                    string opname = per.Operation != null ? per.Operation.name : "";
                    ps.Add(new CaldarelPermission(per.name, objname, opname));
                }
            }
            return new UserIdentity(user.username, ps, rs.Select(r => r.name).ToArray());

        }
    }
}
