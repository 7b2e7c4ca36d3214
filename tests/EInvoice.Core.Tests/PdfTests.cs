/*
 * Checks PDF signing with a company's key store in two ways: one server-side call, and three
 * separate steps (hash, sign, wrap). Each signed result is verified against the company's stored
 * certificate. A third test stores a records entry and finds it again by its adjustment id.
 */
using System.IO;
using System.Threading;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using EInvoice.Example;
using FX.Core;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

namespace EInvoice.Core.Tests
{
    [Collection("db")]
    public class PdfTests
    {
        /// <summary>
        /// Builds a fresh, unsigned one-paragraph PDF in memory. Close must run before ToArray so
        /// that the writer has flushed the finished document into the stream.
        /// </summary>
        private static byte[] NewPdf()
        {
            var ms = new MemoryStream();
            var doc = new Document();
            PdfWriter.GetInstance(doc, ms);
            doc.Open();
            doc.Add(new Paragraph("Record of adjustment"));
            doc.Close();
            return ms.ToArray();
        }

        [Fact]
        public void SignServerGivesAPdfSignedWithTheCompanyKeyStore()
        {
            // The certificate of a second company. The negative check below uses it to show that
            // the signature belongs to com's key and not to just any stored certificate.
            var other = Signing.StoredCertificate(Setup.CreateCompany());
            var com = Setup.CreateCompany();
            var signed = Signing.SignServer(com, NewPdf());
            Assert.True(Signing.Check(signed, Signing.StoredCertificate(com)));
            Assert.False(Signing.Check(signed, other));
        }

        [Fact]
        public void ThreeStepSigningGivesAPdfSignedWithTheCompanyKeyStoreThoughTheStepsAreApart()
        {
            var com = Setup.CreateCompany();
            var svc = IoC.Resolve<IRecordsInvService>();
            VnptItext.text.pdf.PdfSignatureAppearance sap;
            // Hash returns the digest and also gives back the appearance object. The same sap must
            // be passed to WrapPDF later to embed the signature.
            var hash = svc.Hash(NewPdf(), out sap);
            var signature = svc.SignPdf(hash, com.id);
            // Waits over a second so that the wrap happens at a later time than the hash and the
            // signature.
            Thread.Sleep(1100);
            var cert = Signing.StoredCertificate(com);
            Assert.True(Signing.Check(svc.WrapPDF(hash, signature, cert, sap), cert));
        }

        [Fact]
        public void RecordIsStoredAndFoundByItsAdjustment()
        {
            var svc = IoC.Resolve<IRecordsInvService>();
            var rec = new RecordsInv { AdjustId = 424242 };
            svc.CreateNew(rec);
            svc.CommitChanges();
            Assert.Equal(rec.id, svc.GetByAdjustId(424242).id);
            // An adjustment id that has no record gives null, not an exception.
            Assert.Null(svc.GetByAdjustId(424243));
        }
    }
}
