using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Web;
using EInvoice.Core;
using EInvoice.Core.Domain;
using EInvoice.Core.Launching;
using FX.Core;

namespace EInvoice.Example
{
    /// <summary>
    /// The web app's cancel, replace and adjust pages: the published invoice is found by pattern,
    /// serial and number, Launcher does the job inside a request of the signed-in user, then the
    /// tax authority is asked to certify the result.
    /// </summary>
    public static class Amend
    {
        public static IInvoice Cancel(string sessionFactoryConfigPath, Company com, string pattern, string serial, decimal no)
        {
            return InRequest(sessionFactoryConfigPath, com, () =>
            {
                var inv = Find(com, pattern, serial, no);
                var old = inv.Status;
                Launcher.Instance.Cancel(new[] { inv });
                Console.WriteLine(string.Format("cancel {0} {1} {2:0000000}: {3} -> {4}", inv.Pattern, inv.Serial, inv.No, old, inv.Status));
                Certify(inv, p => p.CertifyCancel(inv, com));
                return inv;
            });
        }

        public static IInvoice Replace(string sessionFactoryConfigPath, Company com, string pattern, string serial, decimal no, string file)
        {
            return InRequest(sessionFactoryConfigPath, com, () =>
            {
                var ori = Find(com, pattern, serial, no);
                var old = ori.Status;
                var inv = (InvoiceBase)Program.Read(com, new[] { file })[0];
                Launcher.Instance.PublishReplace(ori, inv.Products.Cast<ProductInv>().ToList(), inv, Path.GetFileName(file));
                Print("replace", ori, old, inv);
                Certify(inv, p => p.CertifyReplace(inv, com));
                return inv;
            });
        }

        /// <summary>The kind of adjustment is chosen on the page; here it follows the totals.</summary>
        public static IInvoice Adjust(string sessionFactoryConfigPath, Company com, string pattern, string serial, decimal no, string file)
        {
            return InRequest(sessionFactoryConfigPath, com, () =>
            {
                var ori = Find(com, pattern, serial, no);
                var old = ori.Status;
                var inv = (InvoiceBase)Program.Read(com, new[] { file })[0];
                inv.Type = inv.Total > ori.Total ? InvoiceType.ForAdjustAccrete : inv.Total < ori.Total ? InvoiceType.ForAdjustReduce : InvoiceType.ForAdjustInfo;
                Launcher.Instance.PublishAdjust(ori, inv.Products.Cast<ProductInv>().ToList(), inv, Path.GetFileName(file));
                Print("adjust", ori, old, inv);
                Certify(inv, p => p.CertifyAdjust(inv, com));
                return inv;
            });
        }

        public static IInvoice Find(Company com, string pattern, string serial, decimal no)
        {
            var inv = InvServiceFactory.GetService(pattern, com.id).GetByNo(com.id, pattern, serial, no);
            if (inv == null) throw new ArgumentException(string.Format("no invoice {0} {1} {2:0000000}", pattern, serial, no));
            return inv;
        }

        static void Print(string job, IInvoice ori, InvoiceStatus old, IInvoice inv)
        {
            Console.WriteLine(string.Format("{0} {1} {2} {3:0000000}: {4} -> {5}; new {6} {7} {8:0000000}: {9} ({10})",
                job, ori.Pattern, ori.Serial, ori.No, old, ori.Status, inv.Pattern, inv.Serial, inv.No, inv.Status, inv.Type));
        }

        /// <summary>The job is done and stored by now: a failed certification is reported, as the page would.</summary>
        static void Certify(IInvoice inv, Func<ICertifyProvider, string> call)
        {
            try
            {
                var before = inv.CertifiedID;
                var message = call(IoC.Resolve<ICertifyProvider>());
                if (!string.IsNullOrEmpty(message)) Console.WriteLine("certify: " + message);
                else if (inv.Certified && inv.CertifiedID != before) Console.WriteLine(string.Format("certified {0} {1:0000000}: {2}", inv.Serial, inv.No, inv.CertifiedID));
            }
            catch (Exception ex)
            {
                Console.WriteLine("certify failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs the job in one request to the site (WebRequest) signed in as the current user, whose
        /// name the page's HttpContext carries.
        /// </summary>
        public static T InRequest<T>(string sessionFactoryConfigPath, Company com, Func<T> job)
        {
            var user = (IdentityManagement.Domain.user)FXContext.Current.CurrentUser;
            using (new WebRequest(sessionFactoryConfigPath, com, user))
            {
                HttpContext.Current.User = new GenericPrincipal(new GenericIdentity(user.username), new string[0]);
                return job();
            }
        }
    }
}
