using System;
using System.Linq;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using FX.Core;
using IdentityManagement.Authorization;
using IdentityManagement.Domain;
using IdentityManagement.IService;
using IdentityManagement.WebProviders;

namespace EInvoice.Example
{
    /// <summary>
    /// The account job as the web app's administration pages run it: a company's account made with
    /// CompanyService.CreateAccCom, changed with UpdateAccCom, then signed in with EInvoiceAuthentication.
    /// </summary>
    public static class Accounts
    {
        public static readonly string[] CreateRoles = { "Admin", "Accountant" };
        public static readonly string[] UpdateRoles = { "Admin", "Cashier" };

        /// <summary>Stores those roles of the application that do not exist yet.</summary>
        public static void EnsureRoles(params string[] names)
        {
            var provider = IoC.Resolve<IRBACRoleProvider>();
            int appId = IoC.Resolve<IRBACMembershipProvider>().Application.AppID;
            var roles = IoC.Resolve<IroleService>();
            foreach (var n in names)
                if (!roles.Query.Any(r => r.name == n && r.AppID == appId)) provider.CreateRole(n);
        }

        /// <summary>The authentication the web app's sign-in page resolves.</summary>
        public static UserIdentity Authenticate(string username, string password)
        {
            return IoC.Resolve<CaldarelAuthenticationBase>().Authenticate(username, password);
        }

        /// <summary>`account USER PASSWORD`: creates the account of the current company with two roles, updates it, signs it in.</summary>
        public static int Run(Company com, string username, string password)
        {
            EnsureRoles(CreateRoles.Union(UpdateRoles).ToArray());
            var comSrv = IoC.Resolve<ICompanyService>();
            string err;
            var u = new user { username = username, password = password, email = username + "@company.example", IsApproved = true };
            if (!comSrv.CreateAccCom(u, CreateRoles, com.id, out err))
            {
                Console.WriteLine("create refused: " + err);
                return 1;
            }
            Console.WriteLine("account " + username + " of company " + com.id + " created with roles " + string.Join(", ", CreateRoles));

            var stored = IoC.Resolve<IRBACMembershipProvider>().GetUser(username, false);
            stored.email = "accounts@company.example";
            if (!comSrv.UpdateAccCom(stored, UpdateRoles, com.id, out err))
            {
                Console.WriteLine("update refused: " + err);
                return 1;
            }
            Console.WriteLine("account updated: e-mail " + stored.email + ", roles " + string.Join(", ", UpdateRoles));

            var id = Authenticate(username, password);
            Console.WriteLine(id == null ? "sign-in refused" : "signed in as " + id.Name + ", roles " + string.Join(", ", id.Roles));
            Console.WriteLine("wrong password: " + (Authenticate(username, password + "x") == null ? "refused" : "accepted"));
            return id == null ? 1 : 0;
        }
    }
}
