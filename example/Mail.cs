using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Web;
using System.Web.Hosting;
using EInvoice.Core;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using EInvoice.Core.Launching;
using FX.Core;
using FX.Data;

namespace EInvoice.Example
{
    /// <summary>
    /// The mail side of the web app: the template the delivers name ("MessagerMail"), kept where
    /// EmailTempGetFromDBEngine reads it (a Config row of the company; SimpleDeliver reads
    /// MailTemplates/MessagerMail.txt instead), the link settings, and the hand-over of published
    /// invoices to the company's deliver inside a request to the site.
    /// </summary>
    public static class Mail
    {
        public const string TemplateName = "MessagerMail";

        /// <summary>One message an invoice, with the fields every deliver fills in.</summary>
        public const string Template = "[subject]$site[/subject][body]<p>$company: hóa đơn điện tử mẫu $pattern, ký hiệu $serial, số $invNumber.</p>"
            + "<p><a href=\"$invoiceUrl\">Xem hóa đơn</a> - <a href=\"$fileUrl\">Tải hóa đơn</a> - <a href=\"$pdfUrl\">Tải PDF</a></p>[/body]";

        /// <summary>MergeEmailDeliver: one message an address, $content holding every invoice.</summary>
        public const string MergedTemplate = "[subject]$site[/subject][body]<p>$company kính gửi $NameCustomer ($CusCode):</p>$content[/body]";

        /// <summary>
        /// Makes the company deliver by the deliver named (DefaultDeliver, SimpleDeliver, ...): Config
        /// IDeliver, the template it reads (one message an address for MergeEmailDeliver), LinkEmail
        /// as it reads it (the view, download and PDF links under PublishDomain; PaymentDeliver takes
        /// the portal address itself) and LabelMail, the sender, when missing.
        /// </summary>
        public static void Configure(Company com, string deliver)
        {
            var svc = IoC.Resolve<IConfigService>();
            IoC.Resolve<ICompanyService>().UnbindSession(com);
            string domain = (com.Config.ContainsKey("PublishDomain") ? com.Config["PublishDomain"] : ConfigurationManager.AppSettings["PublishDomain"]).TrimEnd('/');
            Action<string, string> set = (code, value) =>
            {
                var row = svc.Query.FirstOrDefault(c => c.ComID == com.id && c.Code == code);
                if (row == null) svc.CreateNew(new Config { ComID = com.id, Code = code, Value = value });
                else { row.Value = value; svc.Update(row); }
                com.Config[code] = value;
            };
            set("IDeliver", "EInvoice.Core.Launching." + deliver + ", EInvoice.Core");
            set(TemplateName, deliver == "MergeEmailDeliver" ? MergedTemplate : Template);
            set("LinkEmail", deliver == "PaymentDeliver" ? domain
                : "<LinkEmail><view>" + domain + "/Email/EmailInvoiceView?token=@token</view><inv>" + domain
                  + "/Email/InvoiceDownload?token=@token</inv><pdf>" + domain + "/Email/PdfDownload?token=@token</pdf></LinkEmail>");
            if (!com.Config.ContainsKey("LabelMail")) set("LabelMail", string.IsNullOrEmpty(com.Email) ? "hoadon@mail.example" : com.Email);
            svc.CommitChanges();
        }

        /// <summary>
        /// The company's deliver as Launcher picks it (Config IDeliver, else the registered one).
        /// </summary>
        public static IDeliver DeliverOf(Company com)
        {
            return com.Config.ContainsKey("IDeliver") ? InvServiceFactory.GetDeliver(com.Config["IDeliver"]) : IoC.Resolve<IDeliver>();
        }

        /// <summary>What the web app does once invoices are published (Launcher has run PrepareDeliver): Deliver.</summary>
        public static void Deliver(Company com, IInvoice[] invoices)
        {
            DeliverOf(com).Deliver(invoices, com);
        }

        /// <summary>
        /// The invoices in the files published (Launcher runs the deliver's PrepareDeliver) and
        /// delivered in one request to the site, as the web app does.
        /// </summary>
        public static IInvoice[] PublishAndDeliver(string sessionFactoryConfigPath, Company com, string[] files)
        {
            var invoices = Program.Read(com, files);
            using (new WebRequest(sessionFactoryConfigPath, com, FXContext.Current.CurrentUser))
                foreach (var g in invoices.GroupBy(i => new { i.Pattern, i.Serial }))
                {
                    var invs = g.ToArray();
                    int col; string msg;
                    Launcher.Instance.Launch(g.Key.Pattern, g.Key.Serial, invs, out col, out msg);
                    if (!string.IsNullOrEmpty(msg)) Console.WriteLine("error: " + msg);
                    Deliver(com, invs.Where(i => i.Status == InvoiceStatus.SignedInv).ToArray());
                }
            return invoices;
        }

        /// <summary>The deliver command: the last company delivers by the deliver named, publishes the files and lists its queued mails.</summary>
        public static int Run(string sessionFactoryConfigPath, Company com, string deliver, string[] files)
        {
            Configure(com, deliver);
            PublishAndDeliver(sessionFactoryConfigPath, com, files);
            foreach (var m in Queued(com))
                Console.WriteLine("mail to " + m.Email + ": " + m.Subject + " | " + m.Body);
            return 0;
        }

        /// <summary>The company's mails waiting to be sent.</summary>
        public static SendMail[] Queued(Company com)
        {
            string group = com.id.ToString();
            return IoC.Resolve<ISendEmailService>().Query.Where(m => m.GroupName == group && m.Status == 0).OrderBy(m => m.Email).ToArray();
        }
    }

    /// <summary>
    /// A request to the company's site as the web host makes one: HttpContext.Current (the delivers
    /// call Server.UrlEncode) holding the EInvoiceContext of the company and user and the request's
    /// NHibernate session; Dispose ends it as the host does, writing the session's changes.
    /// </summary>
    public sealed class WebRequest : IDisposable
    {
        private readonly string config;

        /// <summary>
        /// Mono's HttpRuntime, on starting, hands ConfigurationManager over to web.config files,
        /// which outside a hosted application fails on every AppSettings read; the example keeps
        /// reading its own .config file, as a web host reads its Web.config.
        /// </summary>
        static WebRequest()
        {
            // the application's virtual path, which the host sets in the domain it runs the site in (Server.MapPath needs it)
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            RuntimeHelpers.RunClassConstructor(typeof(HttpRuntime).TypeHandle);
            var cm = typeof(ConfigurationManager);
            var field = cm.GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            if (field != null && Type.GetType("Mono.Runtime") != null)
                field.SetValue(null, Activator.CreateInstance(cm.Assembly.GetType("System.Configuration.ClientConfigurationSystem"), true));
        }

        public WebRequest(string sessionFactoryConfigPath, Company com, object user)
        {
            config = sessionFactoryConfigPath;
            string site = com.Config.ContainsKey("PublishDomain") ? com.Config["PublishDomain"] : ConfigurationManager.AppSettings["PublishDomain"];
            HttpContext.Current = new HttpContext(new SiteWorkerRequest(new Uri(site).Host));
            HttpContext.Current.User = new GenericPrincipal(new GenericIdentity(((IdentityManagement.Domain.user)user).username), new string[0]);
            var ctx = (EInvoiceContext)FXContext.Current;
            ctx.SetCurrentCompany(com);
            ctx.CurrentUser = user;
        }

        /// <summary>The host's request: the site's name, and its virtual paths (~/...) in the application folder.</summary>
        private class SiteWorkerRequest : SimpleWorkerRequest
        {
            private readonly string host;

            public SiteWorkerRequest(string host) : base("/", AppDomain.CurrentDomain.BaseDirectory, "", "", TextWriter.Null) { this.host = host; }

            public override string GetServerName() { return host; }

            public override string MapPath(string virtualPath) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, virtualPath.TrimStart('/')); }
        }

        public void Dispose()
        {
            try
            {
                End();
            }
            finally
            {
                HttpContext.Current = null;
                // the parallel loops of the delivers run on this thread too without HttpContext.Current
                // (Mono does not carry it into them): the thread's own session ends with the request
                End();
            }
        }

        private void End()
        {
            try
            {
                NHibernateSessionManager.Instance.GetSessionFrom(config).Flush();
            }
            finally
            {
                NHibernateSessionManager.Instance.CloseSessionOn(config);
            }
        }
    }
}
