/*
 * Tests the Launcher jobs that number, sign and store invoices on companies made by the example's
 * Setup. Each test builds a company, sometimes with a one-number range or an expired certificate,
 * and parses sample invoice files with Program.Parse. It then launches them through Launcher or
 * the Program helpers and checks the numbers given, the status, signature verification and the
 * PublishInvoice range's CurrentNo and status. The NoTransaction tests drive NoFactory's numbering
 * transaction directly and always close it in finally.
 */
using System.IO;
using System.Linq;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using EInvoice.Core.Launching;
using EInvoice.Example;
using FX.Core;
using FX.Data;
using Xunit;

namespace EInvoice.Core.Tests
{
    /// <summary>The Launcher jobs on a company made by the example's setup, with its sample invoices.</summary>
    [Collection("db")]
    public class LauncherTests
    {
        internal static string Sample(int n, string pattern = Setup.Pattern, string serial = Setup.Serial)
        {
            // The sample files are read from a samples folder next to the test binaries.
            var xml = File.ReadAllText(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "samples", "invoice" + n + ".xml"));
            // The setup's pattern and serial are swapped for the requested ones by plain text
            // replacement.
            return xml.Replace(Setup.Pattern, pattern).Replace(Setup.Serial, serial);
        }

        static IInvoice[] Invoices(Company com, string pattern, string serial, int count)
        {
            // For n = 1, 2, 3, 2 - n % 2 gives 1, 2, 1, so the samples alternate between invoice1
            // and invoice2.
            return Enumerable.Range(1, count).Select(n => Program.Parse(com, Sample(2 - n % 2, pattern, serial))).ToArray();
        }

        static int Verify(IInvoice inv)
        {
            // Verifies the stored signed data with the generator of the invoice's pattern; the
            // tests expect 1 for a valid invoice.
            return InvServiceFactory.GetGenerator(inv.Pattern, inv.ComID).VerifyInvoice(IoC.Resolve<IRepositoryINV>().GetData(inv));
        }

        static PublishInvoice Range(Company com, string pattern)
        {
            // Single throws unless exactly one range matches, so tests that add a second range
            // call this before adding it.
            return IoC.Resolve<IPublishInvoiceService>().GetbyPattern(com.id, pattern, 1, 2, 3).Single();
        }

        static bool InTransaction()
        {
            // Used after a refused launch: no transaction may be left open on the session.
            return NHibernateSessionManager.Instance.GetSessionFrom(DatabaseFixture.Config).Transaction.IsActive;
        }

        /// <summary>The company's deliver (Launcher's PrepareDeliver) queued one mail, to the invoice's customer, with its number.</summary>
        static void AssertMailQueued(Company com, IInvoice inv)
        {
            // Exactly one mail must be queued for the company.
            var mail = Assert.Single(Mail.Queued(com));
            Assert.Equal("buyer@customer.example", mail.Email);
            // The body carries the number padded to seven digits, e.g. 1 becomes "0000001".
            Assert.Contains("số " + inv.No.ToString("0000000"), mail.Body);
        }

        [Fact]
        public void Launch_GivesConsecutiveNumbers_SignsAndStores()
        {
            var com = Setup.CreateCompany();
            var invs = Invoices(com, Setup.Pattern, Setup.Serial, 2);
            int col; string msg;
            // With the out parameters, a failure comes back in msg instead of being thrown; msg is
            // empty on success.
            Launcher.Instance.Launch(Setup.Pattern, Setup.Serial, invs, out col, out msg);
            Assert.Equal("", msg);
            Assert.Equal(new decimal[] { 1, 2 }, invs.Select(i => i.No).ToArray());
            Assert.All(invs, i => Assert.Equal(InvoiceStatus.SignedInv, i.Status));
            Assert.All(invs, i => Assert.Equal(1, Verify(i)));
            // CurrentNo equals the last number given out.
            Assert.Equal(2, Range(com, Setup.Pattern).CurrentNo);
            Assert.NotNull(InvServiceFactory.GetService(Setup.Pattern, com.id).GetByNo(com.id, Setup.Pattern, Setup.Serial, 2));
        }

        [Fact]
        public void Launch_PastTheEndOfTheRange_IsRefusedWithExceedNo_AndTheRangeStaysWhole()
        {
            // toNo 1 leaves room for one number only.
            var com = Setup.CreateCompany(toNo: 1);
            var invs = Invoices(com, Setup.Pattern, Setup.Serial, 2);
            int col; string msg;
            Launcher.Instance.Launch(Setup.Pattern, Setup.Serial, invs, out col, out msg);
            // The second invoice gets no number, and msg holds the ExceedNoException message.
            Assert.Equal(new ExceedNoException("can't get next invoice No because not enough No in Publish Invoice").Message, msg);
            Assert.Equal(1, col);
            // The first invoice stays signed and the second stays a draft.
            Assert.Equal(InvoiceStatus.SignedInv, invs[0].Status);
            Assert.Equal(InvoiceStatus.NewInv, invs[1].Status);
            var range = Range(com, Setup.Pattern);
            Assert.Equal(1, range.CurrentNo);
            // Once the last number is used, the range is marked StoppedPub.
            Assert.Equal(EInvoiceStatus.StoppedPub, range.Status);
        }

        [Fact]
        public void Launch_WithoutErrorOutput_PastTheEndOfTheRange_Throws()
        {
            var com = Setup.CreateCompany(toNo: 1);
            var invs = Invoices(com, Setup.Pattern, Setup.Serial, 2);
            // Without the out parameters, the same failure throws an Exception with that message.
            var ex = Assert.Throws<System.Exception>(() => Launcher.Instance.Launch(Setup.Pattern, Setup.Serial, invs));
            Assert.Equal(new ExceedNoException("can't get next invoice No because not enough No in Publish Invoice").Message, ex.Message);
        }

        [Fact]
        public void RemoteSign_SignsTheDigestsOutside_ThenPublishesWithTheSameNumbers()
        {
            var com = Setup.CreateCompany();
            var invs = Invoices(com, Setup.DsigPattern, Setup.DsigSerial, 2);
            // RemoteSign is expected to give the same numbers, status and valid signatures as
            // Launch.
            Program.RemoteSign(com, invs);
            Assert.Equal(new decimal[] { 1, 2 }, invs.Select(i => i.No).ToArray());
            Assert.All(invs, i => Assert.Equal(InvoiceStatus.SignedInv, i.Status));
            Assert.All(invs, i => Assert.Equal(1, Verify(i)));
            Assert.Equal(2, Range(com, Setup.DsigPattern).CurrentNo);
        }

        [Fact]
        public void ReLaunch_ReplacesAStoredInvoice_KeepingItsKeyAndNumber()
        {
            var com = Setup.CreateCompany();
            var srv = InvServiceFactory.GetService(Setup.XadesPattern, com.id);
            var old = Invoices(com, Setup.XadesPattern, Setup.XadesSerial, 1)[0];
            // The stored invoice takes number 7 and an fkey unique to the company.
            old.No = 7;
            old.Fkey = "FK-" + com.id;
            srv.CreateNew(old);
            srv.CommitChanges();
            var inv = Program.Parse(com, Sample(2, Setup.XadesPattern, Setup.XadesSerial));
            // ReLaunch returns 0 on success. The stored invoice then carries the new invoice's id
            // while keeping number 7, and is signed and mailed.
            Assert.Equal(0, Program.ReLaunch(com, Setup.XadesPattern, old.Fkey, inv));
            var stored = srv.GetByFkey(com.id, old.Fkey);
            Assert.Equal(InvoiceStatus.SignedInv, stored.Status);
            Assert.Equal(7, stored.No);
            Assert.Equal(inv.id, stored.id);
            Assert.Equal(1, Verify(stored));
            AssertMailQueued(com, stored);
        }

        [Fact]
        public void ReLaunch_OfAPaidInvoice_IsRefused_AndKeepsTheStoredOne()
        {
            var com = Setup.CreateCompany();
            var srv = InvServiceFactory.GetService(Setup.XadesPattern, com.id);
            var old = Invoices(com, Setup.XadesPattern, Setup.XadesSerial, 1)[0];
            old.Fkey = "FK-" + com.id;
            old.PaymentStatus = Payment.Paid;
            srv.CreateNew(old);
            srv.CommitChanges();
            var inv = Program.Parse(com, Sample(2, Setup.XadesPattern, Setup.XadesSerial));
            // A paid invoice is refused with 1: the new invoice stays a draft and the fkey still
            // finds the old id.
            Assert.Equal(1, Program.ReLaunch(com, Setup.XadesPattern, old.Fkey, inv));
            Assert.Equal(InvoiceStatus.NewInv, inv.Status);
            Assert.Equal(old.id, srv.GetByFkey(com.id, old.Fkey).id);
        }

        [Fact]
        public void CreateAndLaunch_PublishesOneInvoice()
        {
            var com = Setup.CreateCompany();
            var inv = Program.Parse(com, Sample(1, Setup.XadesPattern, Setup.XadesSerial));
            // CreateAndLaunch returns 0 and gives number 1, the first of the fresh range.
            Assert.Equal(0, Program.CreateAndLaunch(com, inv));
            Assert.Equal(1, inv.No);
            Assert.Equal(1, Verify(inv));
            AssertMailQueued(com, inv);
        }

        [Fact]
        public void Launch_MovesOnToTheNextRangeOfTheSerial()
        {
            var com = Setup.CreateCompany(toNo: 1);
            var first = Range(com, Setup.Pattern);
            var psrv = IoC.Resolve<IPublishInvoiceService>();
            // A second range of the same serial, 2..5, with CurrentNo 1, just below its FromNo.
            psrv.CreateNew(new PublishInvoice { PublishID = first.PublishID, RegisterID = first.RegisterID, FromNo = 2, ToNo = 5, CurrentNo = 1, InvSerial = Setup.Serial, Status = (int)InvoiceStatusUse.UsePublished, StartDate = first.StartDate });
            psrv.CommitChanges();
            var invs = Invoices(com, Setup.Pattern, Setup.Serial, 3);
            Launcher.Instance.Launch(Setup.Pattern, Setup.Serial, invs);
            // Numbers run on across ranges: 1 from the first, then 2 and 3 from the second.
            Assert.Equal(new decimal[] { 1, 2, 3 }, invs.Select(i => i.No).ToArray());
        }

        [Fact]
        public void Launch_WithAnExpiredCertificate_IsRefused()
        {
            var com = Setup.CreateCompany(notAfter: System.DateTime.Today.AddDays(-1));
            var invs = Invoices(com, Setup.Pattern, Setup.Serial, 1);
            // A certificate that expired yesterday stops the launch before any number is used:
            // CurrentNo stays 0 and no transaction stays open.
            Assert.Throws<ExpiredDateException>(() => Launcher.Instance.Launch(Setup.Pattern, Setup.Serial, invs));
            Assert.False(InTransaction());
            Assert.Equal(0, Range(com, Setup.Pattern).CurrentNo);
        }

        [Fact]
        public void Launch_WhenTheRangeIsUsedUp_IsRefused_AndRollsBack()
        {
            var com = Setup.CreateCompany(toNo: 1);
            // The first launch uses the only number, so the second throws NoPublishInvException
            // and leaves no transaction open.
            Launcher.Instance.Launch(Setup.Pattern, Setup.Serial, Invoices(com, Setup.Pattern, Setup.Serial, 1));
            Assert.Throws<NoPublishInvException>(() => Launcher.Instance.Launch(Setup.Pattern, Setup.Serial, Invoices(com, Setup.Pattern, Setup.Serial, 1)));
            Assert.False(InTransaction());
        }

        /// <summary>A company whose range of the pattern is 1..1, with a second range 2..5 (CurrentNo 1) of SERIAL.</summary>
        static PublishInvoice SecondRange(out Company com, string serial)
        {
            com = Setup.CreateCompany(toNo: 1);
            var first = Range(com, Setup.Pattern);
            var psrv = IoC.Resolve<IPublishInvoiceService>();
            // For the same serial, the range continues at 2..5 with CurrentNo 1; for another
            // serial, it is 1..5 with CurrentNo 0.
            var next = new PublishInvoice { PublishID = first.PublishID, RegisterID = first.RegisterID, FromNo = serial == Setup.Serial ? 2 : 1, ToNo = 5, CurrentNo = serial == Setup.Serial ? 1 : 0, InvSerial = serial, Status = (int)InvoiceStatusUse.UsePublished, StartDate = first.StartDate };
            psrv.CreateNew(next);
            psrv.CommitChanges();
            return next;
        }

        [Fact]
        public void NoTransaction_UndoingTheFirstNumberOfTheNextSerial_StepsBackToTheUsedRange()
        {
            SecondRange(out var com, "AZ/24E");
            var tran = NoFactory.Instance.OpenTran(Setup.Pattern, null, com.id, IoC.Resolve<IPublishInvoiceService>()); // all serials: AA 1..1, AZ 1..5
            try
            {
                // The first number is 1 from AA, the next 1 from AZ. GetBackNo then gives 1, and
                // the following GetNextNo gives AZ's 1 again, still under serial AZ/24E.
                Assert.Equal(new decimal[] { 1, 1, 1 }, new[] { tran.GetNextNo(), tran.GetNextNo(), tran.GetBackNo() });
                Assert.Equal(1, tran.GetNextNo());
                Assert.Equal("AZ/24E", tran.InvSerial);
            }
            finally { NoFactory.Instance.Close(Setup.Pattern, com.id); }
        }

        [Fact]
        public void NoTransaction_CommitAfterRollback_LeavesTheNextRangeAlone()
        {
            var next = SecondRange(out var com, Setup.Serial);
            var tran = NoFactory.Instance.OpenTran(Setup.Pattern, Setup.Serial, com.id, IoC.Resolve<IPublishInvoiceService>());
            try
            {
                // Numbers 1 and 2 come from the two ranges of the same serial.
                Assert.Equal(new decimal[] { 1, 2 }, new[] { tran.GetNextNo(), tran.GetNextNo() });
                tran.RolBackTran();
                tran.CommitTran();
                // After a rollback, the commit leaves the second range's CurrentNo at 1.
                Assert.Equal(1, next.CurrentNo);
            }
            finally { NoFactory.Instance.Close(Setup.Pattern, com.id); }
        }

        [Fact]
        public void StoredInFile_TheInvoiceIsReadBackWithItsCertificate()
        {
            var com = Setup.CreateCompany();
            var inv = Program.Parse(com, Sample(1, Setup.XadesPattern, Setup.XadesSerial));
            Launcher.Instance.CreateAndLaunch(inv);
            var signed = IoC.Resolve<IRepositoryINV>().GetData(inv);
            // Store returns a reference beginning "File:" in place of the data.
            inv.Data = new StoreRepository().Store(signed, inv);
            Assert.StartsWith("File:", inv.Data);
            // Reading the reference back through IGetInvData gives the same signed data.
            Assert.Equal(signed, IoC.Resolve<IGetInvData>().GetData(inv.Data));
        }
    }
}
