// Stand-in for the outside IdentityManagement library, which cannot be had: the authentication contract,
// the identity it gives and the permissions that identity carries.
using System.Collections.Generic;
using System.Security.Principal;

namespace IdentityManagement.Authorization
{
    public abstract class CaldarelAuthenticationBase
    {
        /// <summary>The identity of the user with that name and password, or null when they are refused.</summary>
        public abstract UserIdentity Authenticate(string mUserName, string mPassword);
    }

    public class CaldarelPermission
    {
        public CaldarelPermission(string name, string objectName, string operationName)
        {
            Name = name;
            ObjectName = objectName;
            OperationName = operationName;
        }

        public string Name { get; private set; }
        public string ObjectName { get; private set; }
        public string OperationName { get; private set; }
    }

    public class UserIdentity : IIdentity
    {
        public UserIdentity(string name, IList<CaldarelPermission> permissions, string[] roles)
        {
            Name = name;
            Permissions = permissions ?? new List<CaldarelPermission>();
            Roles = roles ?? new string[0];
        }

        public string Name { get; private set; }
        public IList<CaldarelPermission> Permissions { get; private set; }
        public string[] Roles { get; private set; }

        public string AuthenticationType
        {
            get { return "Caldarel"; }
        }

        public bool IsAuthenticated
        {
            get { return true; }
        }
    }
}
