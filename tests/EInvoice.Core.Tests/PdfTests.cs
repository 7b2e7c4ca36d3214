using System.IO;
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
            var other = Signing.StoredCertificate(Setup.CreateCompany());
            var com = Setup.CreateCompany();
            var signed = Signing.SignServer(com, NewPdf());
            Assert.True(Signing.Check(signed, Signing.StoredCertificate(com)));
            Assert.False(Signing.Check(signed, other));
        }

        [Fact]
        public void ThreeStepSigningGivesAPdfSignedWithTheCompanyKeyStore()
        {
            var com = Setup.CreateCompany();
            var signed = Signing.SignRemote(com, NewPdf());
            Assert.True(Signing.Check(signed, Signing.StoredCertificate(com)));
        }

        [Fact]
        public void RecordIsStoredAndFoundByItsAdjustment()
        {
            var svc = IoC.Resolve<IRecordsInvService>();
            var rec = new RecordsInv { AdjustId = 424242 };
            svc.CreateNew(rec);
            svc.CommitChanges();
            Assert.Equal(rec.id, svc.GetByAdjustId(424242).id);
            Assert.Null(svc.GetByAdjustId(424243));
        }
    }
}
