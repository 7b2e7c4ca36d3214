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
                Console.WriteLine("usage: EInvoice.Example.exe setup [LAST_NO] | publish FILE... | remote FILE... | relaunch PATTERN FKEY FILE | create FILE | deliver DELIVER FILE... | cancel PATTERN SERIAL NO | replace PATTERN SERIAL NO FILE | adjust PATTERN SERIAL NO FILE | convert PATTERN SERIAL NO [store] | report QUARTER YEAR | report-month MONTH YEAR | sign-pdf FILE | account USER PASSWORD");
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
                        Console.WriteLine("company " + com.id + " " + com.TaxCode + ": patterns " + Setup.Pattern + " " + Setup.Serial + ", " + Setup.XadesPattern + " " + Setup.XadesSerial + ", " + Setup.DsigPattern + " " + Setup.DsigSerial);
                        return 0;
                    case "deliver": // deliver DELIVER FILE...: DefaultDeliver, SimpleDeliver, MergeEmailDeliver, ConfirmDeliver or PaymentDeliver
                        return Mail.Run(Config, UseLastCompany(), args[1], args.Skip(2).ToArray());
                    case "publish":
                        return Publish(UseLastCompany(), args.Skip(1).ToArray());
                    case "cancel":
                        Amend.Cancel(Config, UseLastCompany(), args[1], args[2], decimal.Parse(args[3])); return 0;
                    case "replace":
                        Amend.Replace(Config, UseLastCompany(), args[1], args[2], decimal.Parse(args[3]), args[4]); return 0;
                    case "adjust":
                        Amend.Adjust(Config, UseLastCompany(), args[1], args[2], decimal.Parse(args[3]), args[4]); return 0;
                    case "convert": // convert PATTERN SERIAL NO [store]
                        return Paper.Convert(Config, UseLastCompany(), args[1], args[2], decimal.Parse(args[3]), args.Length > 4 && args[4] == "store") == null ? 1 : 0;
                    case "sign-pdf":
                        return Signing.SignPdf(UseLastCompany(), args[1]);
                    case "account":
                        return Accounts.Run(UseLastCompany(), args[1], args[2]);
                    case "remote":
                        var com1 = UseLastCompany();
                        return RemoteSign(com1, Read(com1, args.Skip(1).ToArray()));
                    case "relaunch":
                        var com2 = UseLastCompany();
                        return ReLaunch(com2, args[1], args[2], Read(com2, new[] { args[3] })[0]);
                    case "create":
                        var com3 = UseLastCompany();
                        return CreateAndLaunch(com3, Read(com3, new[] { args[1] })[0]);
                    case "report":
                        return Reports.Run(args, true);
                    case "report-month":
                        return Reports.Run(args, false);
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
            return files.Select(f => Parse(com, File.ReadAllText(f))).ToArray();
        }

        /// <summary>One invoice from its XML, as the type its pattern's template names.</summary>
        public static IInvoice Parse(Company com, string xml)
        {
            var inv = InvServiceFactory.NewInstance(XElement.Parse(xml).Element("Pattern").Value, com.id);
            inv.DeserializeFromXML(xml);
            return inv;
        }

        /// <summary>Publishes the invoices of each pattern and serial with Launcher, then asks the tax authority to certify them.</summary>
        static int Publish(Company com, string[] files)
        {
            int rc = 0;
            using (new WebRequest(Config, com, FXContext.Current.CurrentUser)) // a request to the site, as the web app publishes
            foreach (var g in Read(com, files).GroupBy(i => new { i.Pattern, i.Serial }))
            {
                var invs = g.ToArray();
                int col; string msg;
                Launcher.Instance.Launch(g.Key.Pattern, g.Key.Serial, invs, out col, out msg);
                var signed = invs.Where(i => i.Status == InvoiceStatus.SignedInv).ToArray();
                if (!string.IsNullOrEmpty(msg)) { Console.WriteLine("error: " + msg); rc = 1; }
                Certify(com, g.Key.Pattern, signed);
                Print(signed);
            }
            return rc;
        }

        /// <summary>As the web app does after publishing: the tax authority certifies the invoices of a pattern registered for it.</summary>
        static void Certify(Company com, string pattern, IInvoice[] signed)
        {
            if (signed.Length == 0 || string.IsNullOrEmpty(InvServiceFactory.GetRegister(pattern, com.id).ICertifyProvider)) return;
            try
            {
                var certified = IoC.Resolve<ICertifyProvider>().Certify(pattern, signed, com);
                if (!string.IsNullOrEmpty(certified)) Console.WriteLine("certify: " + certified);
            }
            catch (Exception ex) { Console.WriteLine("certify: error: " + ex.Message); }
        }

        /// <summary>
        /// Remote sign: the invoices are stored, Launcher gives the digest of each one's signature, the remote
        /// signer (here the key store's key) signs it, and Launcher puts the signature in and publishes.
        /// </summary>
        public static int RemoteSign(Company com, IInvoice[] invoices)
        {
            foreach (var g in invoices.GroupBy(i => new { i.Pattern, i.Serial }))
            {
                var invs = g.ToArray();
                var srv = InvServiceFactory.GetService(g.Key.Pattern, com.id);
                foreach (var i in invs) srv.CreateNew(i);
                srv.CommitChanges();
                var digests = Launcher.Instance.GetDigestForRemote(g.Key.Pattern, g.Key.Serial, invs);
                var ks = KeyStoresManagement.GetKeyStore(com.id);
                var key = (System.Security.Cryptography.RSA)ks.OpenSession().PrivateKey;
                var signs = invs.ToDictionary(i => i, i => key.SignHash(Convert.FromBase64String(digests[i.id.ToString()]),
                    System.Security.Cryptography.HashAlgorithmName.SHA1, System.Security.Cryptography.RSASignaturePadding.Pkcs1));
                ks.CloseSession();
                Launcher.Instance.RemoteLaunch(g.Key.Pattern, g.Key.Serial, signs);
                Certify(com, g.Key.Pattern, invs);
                Print(invs);
            }
            return 0;
        }

        /// <summary>Publishes a stored, not yet published invoice (its key and number kept) with the data of FILE.</summary>
        public static int ReLaunch(Company com, string pattern, string fkey, IInvoice inv)
        {
            using (new WebRequest(Config, com, FXContext.Current.CurrentUser)) // a request to the site, as the web app publishes
            {
                var old = InvServiceFactory.GetService(pattern, com.id).GetByFkey(com.id, fkey);
                if (old == null) { Console.WriteLine("error: no invoice with key " + fkey); return 1; }
                inv.Fkey = old.Fkey;
                inv.Serial = old.Serial;
                int col; string msg;
                Launcher.Instance.ReLaunch(old.Pattern, old.Serial, new[] { old }, new[] { inv }, out col, out msg);
                if (!string.IsNullOrEmpty(msg)) { Console.WriteLine("error: " + msg); return 1; }
                Certify(com, inv.Pattern, new[] { inv });
                Print(new[] { inv });
                return 0;
            }
        }

        /// <summary>Creates and publishes one invoice.</summary>
        public static int CreateAndLaunch(Company com, IInvoice inv)
        {
            using (new WebRequest(Config, com, FXContext.Current.CurrentUser)) // a request to the site, as the web app publishes
            {
                Launcher.Instance.CreateAndLaunch(inv);
                if (inv.Status != InvoiceStatus.SignedInv) { Console.WriteLine("error: not published"); return 1; }
                Certify(com, inv.Pattern, new[] { inv });
                Print(new[] { inv });
                return 0;
            }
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
