// Stand-in for the outside IdentityManagement library, which cannot be had: data access for users,
// roles and applications, kept in the application's own database through FX.Data.BaseService.
using System.Linq;
using FX.Data;
using IdentityManagement.Domain;
using IdentityManagement.IService;

namespace IdentityManagement.Service
{
    public interface IuserService : IBaseService<user, int>
    {
    }

    public interface IApplicationsService : IBaseService<Applications, int>
    {
        Applications GetByName(string appName);
    }

    public class userService : BaseService<user, int>, IuserService
    {
        public userService(string sessionFactoryConfigPath) : base(sessionFactoryConfigPath) { }
    }

    public class ApplicationsService : BaseService<Applications, int>, IApplicationsService
    {
        public ApplicationsService(string sessionFactoryConfigPath) : base(sessionFactoryConfigPath) { }

        public Applications GetByName(string appName)
        {
            return Query.Where(a => a.AppName == appName).FirstOrDefault();
        }

        /// <summary>The application of that name, stored on first use.</summary>
        public Applications GetOrCreate(string appName)
        {
            Applications app = GetByName(appName);
            if (app != null) return app;
            app = new Applications { AppName = appName };
            CreateNew(app);
            CommitChanges();
            return app;
        }
    }

    public class roleService : BaseService<role, int>, IroleService
    {
        public roleService(string sessionFactoryConfigPath) : base(sessionFactoryConfigPath) { }
    }
}
