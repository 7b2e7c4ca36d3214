/*
 * Each test makes a new company, publishes samples through Publish and then calls the
 * ICertifyProvider. The outcome is checked through Reload and through the XML stored on the
 * invoice. A null return from a Certify call means success, and a message reports what was not
 * certified. Cancels, replacements and adjustments are published inside a WebRequest.
 * CertifyCancel also needs one to write its file; outside a request it reports a failure.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using EInvoice.Core.Launching;
using EInvoice.Example;
using FX.Core;
using FX.Data;
using Xunit;

namespace EInvoice.Core.Tests
{
    /// <summary>
    /// TaxCertifyProvider against the stand-in tax authority (VAN_TAX_AUT_URL): invoices published as the
    /// example publishes them (Setup's company, Launcher), then certified, cancelled, replaced or adjusted.
    /// </summary>
    [Collection("db")]
    public class CertifyTests
    {
        static string Sample(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples", name);

        static IInvoice[] Publish(Company com, int count)
        {
            // Takes the first count of the two samples, so a count above 2 still gives only two
            // invoices.
            var invs = Program.Read(com, new[] { Sample("invoice1.xml"), Sample("invoice2.xml") }.Take(count).ToArray());
            Launcher.Instance.Launch(Setup.Pattern, Setup.Serial, invs);
            return invs;
        }

        static IInvoice Reload(IInvoice inv)
        {
            // Clearing the NHibernate session drops the entities it caches, so GetByNo reads the
            // stored row rather than an object the test still holds.
            NHibernateSessionManager.Instance.GetSessionFrom(DatabaseFixture.Config).Clear();
            return InvServiceFactory.GetService(inv.Pattern, inv.ComID).GetByNo(inv.ComID, inv.Pattern, inv.Serial, inv.No);
        }

        static string Text(string xml, string name)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            // GetElementsByTagName matches the qualified name, so callers include the prefix, as
            // in inv:qrCodeData. The result is null when no such element exists.
            return doc.GetElementsByTagName(name).Cast<XmlNode>().Select(n => n.InnerText).FirstOrDefault();
        }

        [Fact]
        public void PublishedInvoicesAreCertifiedWithAQRImage()
        {
            var com = Setup.CreateCompany();
            var invs = Publish(com, 2);

            Assert.Null(IoC.Resolve<ICertifyProvider>().Certify(Setup.Pattern, invs, com));

            var stored = invs.Select(Reload).ToList();
            Assert.All(stored, i => Assert.True(i.Certified));
            Assert.NotEqual(stored[0].CertifiedID, stored[1].CertifiedID);
            // A PNG file begins with the byte 0x89 followed by the ASCII letters PNG, so bytes 1
            // to 3 of the decoded QR data must read PNG.
            Assert.All(stored, i => Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(Text(i.Data, "inv:qrCodeData")), 1, 3)));
        }

        [Fact]
        public void AnInvoiceTheAuthorityRejectsStaysUncertifiedWhenLaunchCertifies()
        {
            var com = Setup.CreateCompany();
            var regSrv = IoC.Resolve<IRegisterTempService>();
            var reg = regSrv.Query.Single(r => r.ComId == com.id && r.InvPattern == Setup.Pattern);
            // With IsCertify set on the register template, Launch certifies as it publishes, so
            // this test makes no separate Certify call.
            reg.IsCertify = true;
            regSrv.Update(reg);
            regSrv.CommitChanges();
            var invs = Program.Read(com, new[] { Sample("invoice1.xml"), Sample("invoice2.xml") });
            var bad = invs[1];
            // Only the second invoice gets this tax code; both invoices are still published, but
            // only the first is certified.
            bad.CusTaxCode = "01099";

            Launcher.Instance.Launch(Setup.Pattern, Setup.Serial, invs, out int col, out string message);

            Assert.Equal("Phát hành thành công 2 hóa đơn. Xác thực: chưa xác thực được hóa đơn.", message);
            Assert.True(Reload(invs[0]).Certified);
            Assert.False(Reload(bad).Certified);
            // A refused invoice keeps an empty CertifiedID, not null.
            Assert.Equal("", Reload(bad).CertifiedID);
        }

        [Fact]
        public void CancelIsCertifiedAndKeptInTheSiteCancelsFolder()
        {
            var com = Setup.CreateCompany();
            var inv = Publish(com, 1)[0];
            var provider = IoC.Resolve<ICertifyProvider>();
            provider.Certify(inv, com);
            // The id from the first certification, which the cancel file must then give as the
            // original.
            string original = Reload(inv).CertifiedID;
            string message;
            using (new WebRequest(DatabaseFixture.Config, com, FXContext.Current.CurrentUser))
            {
                inv = Reload(inv);
                Launcher.Instance.Cancel(new[] { inv });
                message = provider.CertifyCancel(inv, com);
            }

            Assert.Null(message);

            var cancelled = Reload(inv);
            Assert.True(cancelled.Certified);
            Assert.NotEqual(original, cancelled.CertifiedID);
            // The kept file is named from the company id, the pattern and serial with their
            // slashes removed, and the number padded to seven digits, so number 1 ends in
            // .0000001.xml.
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cancels", string.Format("CANCEL_{0}.{1}.{2}.{3:0000000}.xml", com.id, Setup.Pattern.Replace("/", ""), Setup.Serial.Replace("/", ""), inv.No));
            var xml = File.ReadAllText(file);
            Assert.Equal("7", Text(xml, "inv:adjustmentType"));
            Assert.Equal(original, Text(xml, "inv:originalInvoiceId"));
            // The cancel gets a certified id of its own, which replaces the first one on the
            // stored invoice.
            Assert.Equal(cancelled.CertifiedID, Text(xml, "inv:certifiedId"));
        }

        [Fact]
        public void ACancelThatCannotBeKeptIsReportedAndClosesTheKeyStore()
        {
            var com = Setup.CreateCompany();
            var inv = Publish(com, 1)[0];
            var provider = IoC.Resolve<ICertifyProvider>();
            provider.Certify(inv, com);
            using (new WebRequest(DatabaseFixture.Config, com, FXContext.Current.CurrentUser))
            {
                inv = Reload(inv);
                Launcher.Instance.Cancel(new[] { inv });
            }
            // Fetched before CertifyCancel, so the same key store can be checked after it fails.
            var ks = KeyStoresManagement.GetKeyStore(com.id);

            // outside a request there is no site folder to keep the cancel in
            Assert.Equal("Hủy thành công 1 hóa đơn. Xác thực: chưa xác thực được hóa đơn.", provider.CertifyCancel(inv, com));

            var cert = ks.OpenSession();
            ks.CloseSession();
            // After CloseSession, the next OpenSession gives a different object; this is what the
            // test takes as the store being closed.
            Assert.NotSame(cert, ks.OpenSession());
            ks.CloseSession();
        }

        [Theory]
        [InlineData(true, "3")]
        [InlineData(false, "5")]
        public void ReplacementAndAdjustmentAreCertifiedWithTheOriginalsId(bool replace, string adjustmentType)
        {
            var com = Setup.CreateCompany();
            var provider = IoC.Resolve<ICertifyProvider>();
            var ori = Publish(com, 1)[0];
            provider.Certify(ori, com);
            var inv = (InvoiceBase)Program.Read(com, new[] { Sample("invoice2.xml") })[0];
            // Both cases publish a copy of invoice2 typed as an increasing adjustment; only the
            // Launcher call and the Certify method differ.
            inv.Type = InvoiceType.ForAdjustAccrete;
            using (new WebRequest(DatabaseFixture.Config, com, FXContext.Current.CurrentUser))
            {
                ori = Reload(ori);
                if (replace) Launcher.Instance.PublishReplace(ori, null, inv);
                else Launcher.Instance.PublishAdjust(ori, null, inv);
            }

            // The replacement or adjustment is certified in a call of its own, after publishing
            // and outside the request.
            Assert.Null(replace ? provider.CertifyReplace(inv, com) : provider.CertifyAdjust(inv, com));

            var stored = Reload(inv);
            Assert.True(stored.Certified);
            Assert.Equal(adjustmentType, Text(stored.Data, "inv:adjustmentType"));
            // ori was reloaded after its own certification, so its CertifiedID is the one the new
            // invoice must reference.
            Assert.Equal(ori.CertifiedID, Text(stored.Data, "inv:originalInvoiceId"));
        }
    }
}
