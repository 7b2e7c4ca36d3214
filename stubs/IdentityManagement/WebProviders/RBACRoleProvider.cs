// Stand-in for the outside IdentityManagement library, which cannot be had: the role provider of one
// application, whose roles live in the application's database (tables roles, users_roles).
using System;
using System.Collections.Generic;
using System.Configuration.Provider;
using System.Linq;
using IdentityManagement.Domain;
using IdentityManagement.Service;

namespace IdentityManagement.WebProviders
{
    public interface IRBACRoleProvider
    {
        role CreateRole(string roleName);
        void UpdateUsersToRoles(string username, string[] roleNames);
    }

    public class RBACRoleProvider : IRBACRoleProvider
    {
        private readonly string applicationName;
        private readonly userService users;
        private readonly roleService roles;
        private readonly ApplicationsService applications;

        public RBACRoleProvider(string applicationName, string sessionFactoryConfigPath)
        {
            if (string.IsNullOrEmpty(applicationName)) throw new ArgumentException("applicationName may not be empty");
            this.applicationName = applicationName;
            users = new userService(sessionFactoryConfigPath);
            roles = new roleService(sessionFactoryConfigPath);
            applications = new ApplicationsService(sessionFactoryConfigPath);
        }

        /// <summary>Stores a new role of this application.</summary>
        public role CreateRole(string roleName)
        {
            if (string.IsNullOrWhiteSpace(roleName)) throw new ArgumentException("roleName may not be empty");
            int appId = applications.GetOrCreate(applicationName).AppID;
            if (roles.Query.Any(r => r.name == roleName && r.AppID == appId))
                throw new ProviderException("Role '" + roleName + "' already exists");
            role r0 = new role { name = roleName, AppID = appId };
            roles.CreateNew(r0);
            roles.CommitChanges();
            return r0;
        }

        /// <summary>
        /// Makes the user's roles in this application exactly the named ones (roles of other applications stay).
        /// Throws when the user or one of the roles does not exist.
        /// </summary>
        public void UpdateUsersToRoles(string username, string[] roleNames)
        {
            int appId = applications.GetOrCreate(applicationName).AppID;
            user u = users.Query.Where(o => o.username == username && o.ApplicationList.Any(a => a.AppID == appId)).FirstOrDefault();
            if (u == null) throw new ProviderException("User '" + username + "' was not found");
            string[] names = (roleNames ?? new string[0]).Distinct().ToArray();
            List<role> wanted = roles.Query.Where(r => r.AppID == appId && names.Contains(r.name)).ToList();
            string missing = names.FirstOrDefault(n => !wanted.Any(r => r.name == n));
            if (missing != null) throw new ProviderException("Role '" + missing + "' was not found");

            foreach (role r in u.Roles.Where(r => r.AppID == appId && !wanted.Contains(r)).ToList())
                u.Roles.Remove(r);
            foreach (role r in wanted.Where(r => !u.Roles.Contains(r)))
                u.Roles.Add(r);
            users.Update(u);
            users.CommitChanges();
        }
    }
}
