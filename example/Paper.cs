using System;
using System.IO;
using EInvoice.Core;
using EInvoice.Core.Domain;
using FX.Core;

namespace EInvoice.Example
{
    /// <summary>
    /// The web app's page that converts a published invoice to its paper form: in a request of the
    /// signed-in user, its service renders it with its template's viewer, once for verifying
    /// (ConvertForVerify) or as often as asked for storing (ConvertForStore).
    /// </summary>
    public static class Paper
    {
        /// <summary>The path of the HTML written under converted/, or null (the service's ErrorMessage printed) when refused.</summary>
        public static string Convert(string sessionFactoryConfigPath, Company com, string pattern, string serial, decimal no, bool store)
        {
            return Amend.InRequest(sessionFactoryConfigPath, com, () =>
            {
                var srv = InvServiceFactory.GetService(pattern, com.id);
                var inv = Amend.Find(com, pattern, serial, no);
                string converter = ((IdentityManagement.Domain.user)FXContext.Current.CurrentUser).username, error;
                string html = store ? srv.ConvertForStore(inv, converter, out error) : srv.ConvertForVerify(inv, converter, out error);
                if (!string.IsNullOrEmpty(error)) { Console.WriteLine("error: " + error); return null; }
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "converted");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, string.Format("{0}-{1}-{2:0000000}-{3}.html", pattern, serial, no, store ? "store" : "verify").Replace('/', '_'));
                File.WriteAllText(path, html);
                Console.WriteLine(path);
                return path;
            });
        }
    }
}
