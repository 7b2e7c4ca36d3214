using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using EInvoice.Core;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using FX.Core;
using IdentityManagement.Domain;
using IdentityManagement.WebProviders;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using BcX509 = Org.BouncyCastle.X509;

namespace EInvoice.Example
{
    /// <summary>
    /// The rows a company needs to publish, as the web app's administration pages would make them:
    /// the company and its Config, the invoice templates (with the XSLT of their paper form) and their registration for a pattern,
    /// a publish notice with its number range, a key store with a self-signed certificate (PFX
    /// written under the site data folder) and its Certificate row, a customer and a user. It then
    /// sets the FX/EInvoice context (company, user) for this logical call.
    /// </summary>
    public static class Setup
    {
        /// <summary>VATInvoice in the tax authority's format, signed by TaxVATGenerator (certified by TaxCertifyProvider).</summary>
        public const string Pattern = "01GTKT0/001";
        public const string Serial = "AA/24E";
        /// <summary>InvoiceVAT signed with XAdES by XMLGenerator (the generator of the remote sign job).</summary>
        public const string XadesPattern = "01GTKT0/002";
        public const string XadesSerial = "AB/24E";
        /// <summary>InvoiceVAT signed with plain XML-DSig by DsigGenerator, whose digest a remote signer can sign (remote sign job).</summary>
        public const string DsigPattern = "01GTKT0/003";
        public const string DsigSerial = "AC/24E";
        public const string CustomerCode = "KH001";
        public const string CertPassword = "example";
        public const string Core = ", EInvoice.Core";

        /// <summary>
        /// Creates a company with both patterns, each with the range 1..toNo, a certificate valid
        /// until notAfter (default: two years from today) and a user, and makes it current.
        /// </summary>
        public static Company CreateCompany(string taxCode = null, decimal toNo = 50, DateTime? notAfter = null)
        {
            taxCode = taxCode ?? "01" + DateTime.Now.Ticks.ToString().Substring(10, 8);
            var comSrv = IoC.Resolve<ICompanyService>();
            var com = new Company
            {
                Name = "Công ty Ví Dụ " + taxCode, TaxCode = taxCode, Address = "1 Example Street, Ha Noi",
                Phone = "0240000000", BankName = "Example Bank", BankNumber = "0011000000001",
                Email = "billing@company.example", Approved = true, IsUsed = true, Domain = "127.0.0.1",
                Config = new Dictionary<string, string>()
            };
            comSrv.CreateNew(com);
            comSrv.CommitChanges();

            var cfg = new Dictionary<string, string>
            {
                { "IDeliver", "EInvoice.Core.Launching.DefaultDeliver" + Core },
                { "VAN_AUT_CODE", "EXAMPLE-" + taxCode },
                { "VAN_TAX_OFFICE_CODE", "10100" },
                { "PublishDomain", "http://127.0.0.1" },
                { "LabelMail", "invoice@company.example" },
                { "LinkEmail", "<LinkEmail><view>http://127.0.0.1/portal/Email/EmailInvoiceView?token=@token</view>"
                    + "<inv>http://127.0.0.1/portal/Email/InvoiceDownload?token=@token</inv>"
                    + "<pdf>http://127.0.0.1/portal/Email/PdfDownload?token=@token</pdf></LinkEmail>" },
                { "MessagerMail", "[subject]$site[/subject][body]$company: hóa đơn $pattern $serial số $invNumber. $invoiceUrl[/body]" },
            };
            var cfgSrv = IoC.Resolve<IConfigService>();
            foreach (var kv in cfg)
            {
                cfgSrv.CreateNew(new Config { ComID = com.id, Code = kv.Key, Value = kv.Value });
                com.Config[kv.Key] = kv.Value;
            }
            cfgSrv.CommitChanges();

            var pubSrv = IoC.Resolve<IPublishService>();
            var publish = new Publish { ComID = com.id, Status = PublishStatus.InUse };
            pubSrv.CreateNew(publish);
            pubSrv.CommitChanges();
            Register(com, publish, Pattern, Serial, "VATInvoice", "EInvoice.Core.ServiceImp.VATInvoiceService", "EInvoice.Core.Launching.TaxVATGenerator", "EInvoice.Core.Domain.VATInvoice", toNo, true);
            Register(com, publish, XadesPattern, XadesSerial, "InvoiceVAT", "EInvoice.Core.ServiceImp.InvoiceVATService", "EInvoice.Core.Launching.XMLGenerator", "EInvoice.Core.Domain.InvoiceVAT", toNo, false);
            Register(com, publish, DsigPattern, DsigSerial, "InvoiceVATDsig", "EInvoice.Core.ServiceImp.InvoiceVATService", "EInvoice.Core.Launching.DsigGenerator", "EInvoice.Core.Domain.InvoiceVAT", toNo, false);

            var cusSrv = IoC.Resolve<ICustomerService>();
            cusSrv.CreateNew(new Customer { ComID = com.id, Code = CustomerCode, Name = "Khách hàng Ví Dụ", TaxCode = "0109999999", Email = "buyer@customer.example", AccountName = CustomerCode });
            cusSrv.CommitChanges();

            CreateKeyStore(com, notAfter ?? DateTime.Today.AddYears(2));

            string status;
            var u = IoC.Resolve<IRBACMembershipProvider>().CreateUser("admin" + com.id, "admin" + com.id, "admin@company.example", null, null, true, null, com.id.ToString(), out status);
            if (u == null) throw new InvalidOperationException("user not created: " + status);
            Use(com, u);
            return com;
        }

        /// <summary>Makes the company and the user current for this logical call (what the web app's sign-in does).</summary>
        public static EInvoiceContext Use(Company com, user u)
        {
            var ctx = new EInvoiceContext();
            ctx.CurrentUser = u;
            ctx.SetCurrentCompany(com);
            FXContext.Current = ctx;
            return ctx;
        }

        /// <summary>Loads the company (with its Config) and its first user by id, and makes them current.</summary>
        public static Company Use(int comId)
        {
            var com = IoC.Resolve<ICompanyService>().Getbykey(comId);
            if (com == null) throw new InvalidOperationException("no company " + comId + "; run setup first");
            com.Config.Count();
            var gid = comId.ToString();
            var u = IoC.Resolve<IdentityManagement.Service.IuserService>().Query.Where(x => x.GroupName == gid).OrderBy(x => x.userid).First();
            Use(com, u);
            return com;
        }

        /// <summary>The template (shared by name), the company's registration of the pattern (certified by the tax authority when in its format) and its number range.</summary>
        private static void Register(Company com, Publish publish, string pattern, string serial, string tempName, string service, string generator, string invoiceType, decimal toNo, bool taxFormat)
        {
            var tSrv = IoC.Resolve<IInvTemplateService>();
            var temp = tSrv.Query.FirstOrDefault(t => t.TemplateName == tempName);
            if (temp == null)
            {
                temp = new InvTemplate
                {
                    TemplateName = tempName, InvCateID = 1, InvCateName = "Hóa đơn giá trị gia tăng", IsPub = true,
                    ServiceType = service + Core, IGenerator = generator + Core, InvoiceType = invoiceType + Core,
                    IViewer = "EInvoice.Core.Viewer.DefaultViewer" + Core, // its paper form, by the XSLT of the invoice's format
                    XsltFile = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InvoiceTemplates", (taxFormat ? "VATInvoice" : "InvoiceVAT") + ".xslt"))
                };
                tSrv.CreateNew(temp);
                tSrv.CommitChanges();
            }
            var rSrv = IoC.Resolve<IRegisterTempService>();
            var reg = new RegisterTemp
            {
                ComId = com.id, InvCateID = 1, InvPattern = pattern, Name = tempName, NameInvoice = "HÓA ĐƠN GIÁ TRỊ GIA TĂNG",
                InvoiceTemp = temp, ICertifyProvider = taxFormat ? "EInvoice.Core.Launching.TaxCertifyProvider" + Core : null
            };
            rSrv.CreateNew(reg);
            rSrv.CommitChanges();
            var piSrv = IoC.Resolve<IPublishInvoiceService>();
            piSrv.CreateNew(new PublishInvoice
            {
                PublishID = publish.id, RegisterID = reg.Id, RegisterName = tempName, FromNo = 1, ToNo = toNo, Quantity = toNo,
                CurrentNo = 0, InvSerial = serial, Status = (int)InvoiceStatusUse.UsePublished, StartDate = DateTime.Now.AddDays(-1), PubTemp = new List<PublishTemp>()
            });
            piSrv.CommitChanges();
        }

        // one RSA key per process (making one is slow); each company gets its own certificate for it
        private static AsymmetricCipherKeyPair keys;

        /// <summary>An RSA key and a self-signed certificate, written as a PKCS#12 file (3DES, readable by Mono) and stored as KeyStores and Certificate rows.</summary>
        private static void CreateKeyStore(Company com, DateTime notAfter)
        {
            var random = new SecureRandom();
            if (keys == null)
            {
                var kpg = new RsaKeyPairGenerator();
                kpg.Init(new KeyGenerationParameters(random, 2048));
                keys = kpg.GenerateKeyPair();
            }
            var name = new X509Name("CN=" + com.Name + ", O=" + com.TaxCode + ", C=VN");
            var gen = new BcX509.X509V3CertificateGenerator();
            gen.SetSerialNumber(BigInteger.ProbablePrime(120, random));
            gen.SetIssuerDN(name);
            gen.SetSubjectDN(name);
            gen.SetNotBefore(notAfter < DateTime.Today ? notAfter.AddYears(-1) : DateTime.UtcNow.Date.AddDays(-1));
            gen.SetNotAfter(notAfter);
            gen.SetPublicKey(keys.Public);
            gen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation));
            BcX509.X509Certificate bcCert = gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, random));

            var store = new Pkcs12StoreBuilder()
                .SetKeyAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                .SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                .SetUseDerEncoding(true).Build();
            var entry = new X509CertificateEntry(bcCert);
            store.SetKeyEntry("signer", new AsymmetricKeyEntry(keys.Private), new[] { entry });
            string dir = Path.Combine(FXContext.Current.PhysicalSiteDataDirectory, "keys");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, com.id + "-" + com.TaxCode + ".pfx");
            using (var fs = File.Create(path))
                store.Save(fs, CertPassword.ToCharArray(), random);

            var cert = new X509Certificate2(bcCert.GetEncoded());
            var certSrv = IoC.Resolve<ICertificateService>();
            certSrv.CreateNew(new Certificate
            {
                ComID = com.id, SerialCert = cert.SerialNumber, Cert = Convert.ToBase64String(cert.RawData), Used = true,
                OwnCA = cert.Issuer, OrganizationCA = com.Name, ValidFrom = cert.NotBefore, ValidTo = cert.NotAfter
            });
            certSrv.CommitChanges();
            var ksSrv = IoC.Resolve<IKeyStoresService>();
            ksSrv.CreateNew(new KeyStores { ComID = com.id, Type = 0, SerialCert = cert.SerialNumber, Path = path, Password = CertPassword });
            ksSrv.CommitChanges();
        }
    }
}
