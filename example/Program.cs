using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using EInvoice.Core;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using EInvoice.Core.Launching;
using FX.Core;

namespace EInvoice.Example
{
    /// <summary>
    /// Plays the web app's part: registers the services, opens the database, then runs one job.
    /// </summary>
    public static class Program
    {
        public const string Config = "hibernate.cfg.xml";

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: EInvoice.Example.exe setup [LAST_NO] | publish FILE...");
                return 2;
            }
            Bootstrap.Register(Config);
            try
            {
                switch (args[0])
                {
                    case "setup":
                        Bootstrap.CreateSchema(Config);
                        Console.WriteLine("schema created");
                        var com = Setup.CreateCompany(null, args.Length > 1 ? decimal.Parse(args[1]) : 50);
                        Console.WriteLine("company " + com.id + " " + com.TaxCode + ": patterns " + Setup.Pattern + " " + Setup.Serial + ", " + Setup.XadesPattern + " " + Setup.XadesSerial);
                        return 0;
                    case "publish":
                        return Publish(UseLastCompany(), args.Skip(1).ToArray());
                    case "sign-pdf":
                        return Signing.SignPdf(UseLastCompany(), args[1]);
                    case "account":
                        return Accounts.Run(UseLastCompany(), args[1], args[2]);
                    default:
                        Console.WriteLine("unknown command " + args[0]);
                        return 2;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("error: " + ex.Message);
                return 1;
            }
        }

        /// <summary>The company that setup made last, made current with its user.</summary>
        static Company UseLastCompany()
        {
            InvServiceFactory.Initial();
            return Setup.Use(IoC.Resolve<ICompanyService>().Query.Max(c => c.id));
        }

        /// <summary>Invoices read from XML files, each as the type its pattern's template names.</summary>
        public static IInvoice[] Read(Company com, string[] files)
        {
            return files.Select(f =>
            {
                var xml = File.ReadAllText(f);
                var inv = InvServiceFactory.NewInstance(XElement.Parse(xml).Element("Pattern").Value, com.id);
                inv.DeserializeFromXML(xml);
                return inv;
            }).ToArray();
        }

        /// <summary>Publishes the invoices of each pattern and serial with Launcher, then asks the tax authority to certify them.</summary>
        static int Publish(Company com, string[] files)
        {
            int rc = 0;
            foreach (var g in Read(com, files).GroupBy(i => new { i.Pattern, i.Serial }))
            {
                var invs = g.ToArray();
                int col; string msg;
                Launcher.Instance.Launch(g.Key.Pattern, g.Key.Serial, invs, out col, out msg);
                var signed = invs.Where(i => i.Status == InvoiceStatus.SignedInv).ToArray();
                if (!string.IsNullOrEmpty(msg)) { Console.WriteLine("error: " + msg); rc = 1; }
                if (signed.Length > 0)
                {
                    var certified = IoC.Resolve<ICertifyProvider>().Certify(g.Key.Pattern, signed, com);
                    if (!string.IsNullOrEmpty(certified)) Console.WriteLine("certify: " + certified);
                }
                Print(signed);
            }
            return rc;
        }

        /// <summary>Pattern, serial, number and the check of the stored signature of each invoice.</summary>
        public static void Print(IInvoice[] invs)
        {
            var repo = IoC.Resolve<IRepositoryINV>();
            foreach (var i in invs)
            {
                int check = InvServiceFactory.GetGenerator(i.Pattern, i.ComID).VerifyInvoice(repo.GetData(i));
                Console.WriteLine(string.Format("{0} {1} {2:0000000} signature {3}{4}", i.Pattern, i.Serial, i.No, check == 1 ? "valid" : "check " + check, i.Certified ? " certified " + i.CertifiedID : ""));
            }
        }
    }
}
