// Stands in for the FX framework's FXContext and IFanxiPrincipal (outside code that cannot be had):
// the ambient context of one request (web) or one logical call (console, tests).
using System;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Security.Principal;
using System.Threading;
using System.Web;

namespace FX.Core
{
    /// <summary>A principal that carries the signed-in user entity.</summary>
    public interface IFanxiPrincipal : IPrincipal
    {
        object User { get; }
    }

    public class FXContext
    {
        private const string ContextKey = "FX.Core.FXContext";

        /// <summary>
        /// The context of this request (HttpContext.Items) or of this logical call (CallContext).
        /// Made on first read: the FXContext component registered in IoC (e.g. a subclass), or a plain FXContext.
        /// </summary>
        public static FXContext Current
        {
            get
            {
                FXContext ctx = HttpContext.Current != null
                    ? HttpContext.Current.Items[ContextKey] as FXContext
                    : CallContext.LogicalGetData(ContextKey) as FXContext;
                if (ctx == null)
                {
                    ctx = IoC.Container.Kernel.HasComponent(typeof(FXContext)) ? IoC.Resolve<FXContext>() : new FXContext();
                    Current = ctx;
                }
                return ctx;
            }
            set
            {
                if (HttpContext.Current != null) HttpContext.Current.Items[ContextKey] = value;
                else CallContext.LogicalSetData(ContextKey, value);
            }
        }

        private object currentUser;
        private string currentSiteUrl;
        private string physicalSiteDataDirectory;

        /// <summary>
        /// The signed-in user entity (IdentityManagement.Domain.user, a library that itself builds on FX,
        /// hence dynamic): the one set here, else the User of the IFanxiPrincipal of the request,
        /// of CallContext.HostContext or of the thread.
        /// </summary>
        public virtual dynamic CurrentUser
        {
            get
            {
                if (currentUser != null) return currentUser;
                IFanxiPrincipal p = (HttpContext.Current != null ? HttpContext.Current.User as IFanxiPrincipal : null)
                    ?? CallContext.HostContext as IFanxiPrincipal
                    ?? Thread.CurrentPrincipal as IFanxiPrincipal;
                return p != null ? p.User : null;
            }
            set { currentUser = value; }
        }

        /// <summary>The host name the site is reached by (of the request when there is one).</summary>
        public virtual string CurrentSiteUrl
        {
            get
            {
                if (currentSiteUrl != null) return currentSiteUrl;
                if (HttpContext.Current != null && HttpContext.Current.Request != null)
                    return HttpContext.Current.Request.Url.Host;
                return null;
            }
            set { currentSiteUrl = value; }
        }

        /// <summary>The folder the site keeps its data files in: App_Data under the application folder unless set.</summary>
        public virtual string PhysicalSiteDataDirectory
        {
            get { return physicalSiteDataDirectory ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data"); }
            set { physicalSiteDataDirectory = value; }
        }
    }
}
