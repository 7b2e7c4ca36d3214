using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Web;
using System.Web.Hosting;
using FX.Core;
using FX.Data;

namespace EInvoice.Example
{
    /// <summary>
    /// What the web host gives each request, for the calls written for the web app (Server.MapPath,
    /// HttpContext.Current.User): an HttpContext whose worker request maps the site's virtual paths (~/...)
    /// to the application folder, the signed-in user as its principal, and the caller's FX context.
    /// The request's NHibernate session is closed at its end.
    /// </summary>
    public static class WebRequest
    {
        static WebRequest()
        {
            // the application's virtual path, which the host sets in the domain it runs the site in
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            // Mono's HttpRuntime swaps in the web configuration system when it starts, which outside a hosted
            // site (in a test runner's domain) reads no appSettings: keep the program's own configuration.
            var field = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            var own = field?.GetValue(null);
            RuntimeHelpers.RunClassConstructor(typeof(HttpRuntime).TypeHandle);
            if (own != null) field.SetValue(null, own);
        }

        public static T Run<T>(string sessionFactoryConfigPath, Func<T> call)
        {
            var ctx = FXContext.Current;
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            HttpContext.Current = new HttpContext(new SiteWorkerRequest(dir));
            try
            {
                HttpContext.Current.User = new GenericPrincipal(new GenericIdentity((string)ctx.CurrentUser.username), new string[0]);
                FXContext.Current = ctx;
                return call();
            }
            finally
            {
                NHibernateSessionManager.Instance.CloseSessionOn(sessionFactoryConfigPath);
                HttpContext.Current = null;
            }
        }

        class SiteWorkerRequest : SimpleWorkerRequest
        {
            private readonly string dir;

            public SiteWorkerRequest(string dir) : base("/", dir, "", "", TextWriter.Null) { this.dir = dir; }

            public override string MapPath(string virtualPath)
            {
                return Path.Combine(dir, virtualPath.TrimStart('/'));
            }
        }
    }
}
