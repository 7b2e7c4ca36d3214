/*
 * Exercises the example's Amend commands on invoices that Publish first issues from the sample
 * files through the Launcher. Each result is checked through Stored, which runs inside
 * Amend.InRequest, so the test sees what was saved rather than its own objects. Replace and Adjust
 * each leave one AdjustInv row linking the original to the new invoice, and the search test reads
 * those rows back by date, number, status and pattern. The last test works on a company's number
 * range: numbers already published cannot be cancelled, and cancelling the rest stops the range.
 */
using System;
using System.IO;
using System.Linq;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using EInvoice.Core.Launching;
using EInvoice.Example;
using FX.Core;
using Xunit;

namespace EInvoice.Core.Tests
{
    /// <summary>Cancel, replace and adjust of published invoices (the example's Amend), their AdjustInv searches, number range cancellation.</summary>
    [Collection("db")]
    public class AmendTests
    {
        const string P = Setup.Pattern, S = Setup.Serial;

        static string Sample(string name = "invoice1.xml")
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples", name);
        }

        static IInvoice[] Publish(Company com, int count)
        {
            // Reads count copies of one sample file. The out values of Launch are not checked, but
            // the SignedInv status of every invoice is.
            var invs = Program.Read(com, Enumerable.Range(0, count).Select(i => Sample()).ToArray());
            int col; string msg;
            Launcher.Instance.Launch(P, S, invs, out col, out msg);
            Assert.All(invs, i => Assert.Equal(InvoiceStatus.SignedInv, i.Status));
            return invs;
        }

        /// <summary>The invoice as stored, read in a request of its own (a fresh session).</summary>
        static IInvoice Stored(Company com, decimal no)
        {
            return Amend.InRequest(DatabaseFixture.Config, com, () => InvServiceFactory.GetService(P, com.id).GetByNo(com.id, P, S, no));
        }

        [Fact]
        public void CancelStoresTheInvoiceCanceled()
        {
            var com = Setup.CreateCompany();
            var inv = Publish(com, 1)[0];
            Amend.Cancel(DatabaseFixture.Config, com, P, S, inv.No);
            Assert.Equal(InvoiceStatus.CanceledInv, Stored(com, inv.No).Status);
        }

        [Fact]
        public void ReplacePublishesTheNewInvoiceAndLinksIt()
        {
            var com = Setup.CreateCompany();
            var ori = Publish(com, 1)[0];
            var inv = Amend.Replace(DatabaseFixture.Config, com, P, S, ori.No, Sample());

            var old = Stored(com, ori.No);
            Assert.Equal(InvoiceStatus.ReplacedInv, old.Status);
            // The original's note records who replaced it, and the test matches that text exactly
            // as written here.
            Assert.Contains("thay thế  bởi: admin" + com.id, old.Note);
            var nw = Stored(com, inv.No);
            Assert.Equal(InvoiceStatus.SignedInv, nw.Status);
            Assert.Equal(InvoiceType.ForReplace, nw.Type);
            // The original's number is padded to seven digits in the new invoice's note, so number
            // 1 appears as 0000001.
            Assert.Contains("thay thế hóa đơn số: " + ori.No.ToString("0000000"), nw.ProcessInvNote);
            // Single requires that a replace creates exactly one link row for the company, with
            // the original as InvId and the replacement as AdjustInvId.
            var link = IoC.Resolve<IAdjustInvService>().Query.Single(a => a.ComID == com.id);
            Assert.Equal(new[] { ori.id, inv.id }, new[] { link.InvId, link.AdjustInvId });
            Assert.Equal(ProcessingStatus.ReplacedInv, link.Status);
        }

        [Fact]
        public void AdjustPublishesTheAdjustmentAndMarksTheOriginal()
        {
            var com = Setup.CreateCompany();
            var ori = Publish(com, 1)[0];
            var inv = Amend.Adjust(DatabaseFixture.Config, com, P, S, ori.No, Sample("adjust.xml"));

            Assert.Equal(InvoiceStatus.AdjustedInv, Stored(com, ori.No).Status);
            var nw = Stored(com, inv.No);
            Assert.Equal(InvoiceType.ForAdjustAccrete, nw.Type);
            // Only the start of the adjustment note is fixed; anything after the padded number is
            // not checked.
            Assert.StartsWith("Hóa đơn điều chỉnh tăng cho hóa đơn số: " + ori.No.ToString("0000000"), nw.ProcessInvNote);
            var link = IoC.Resolve<IAdjustInvService>().Query.Single(a => a.ComID == com.id);
            Assert.Equal(new[] { ori.id, inv.id }, new[] { link.InvId, link.AdjustInvId });
            Assert.Equal(ProcessingStatus.AdjustedInv, link.Status);
        }

        [Fact]
        public void ReplaceBySerialWithoutRangeFailsAndKeepsTheOriginal()
        {
            var com = Setup.CreateCompany();
            var ori = Publish(com, 1)[0];
            // The other-serial sample finds no publish range, so Replace throws
            // NoPublishInvException. The original keeps its SignedInv status, which shows none of
            // the replace was kept.
            var ex = Assert.Throws<NoPublishInvException>(() => Amend.Replace(DatabaseFixture.Config, com, P, S, ori.No, Sample("other-serial.xml")));
            Assert.Equal("No publishInvoice for Notransaction.", ex.Message);
            Assert.Equal(InvoiceStatus.SignedInv, Stored(com, ori.No).Status);
        }

        [Fact]
        public void AdjustSearchesFindTheLinks()
        {
            var com = Setup.CreateCompany();
            var invs = Publish(com, 2);
            var rep = Amend.Replace(DatabaseFixture.Config, com, P, S, invs[0].No, Sample());
            var adj = Amend.Adjust(DatabaseFixture.Config, com, P, S, invs[1].No, Sample("adjust.xml"));
            var srv = IoC.Resolve<IAdjustInvService>();
            int total;

            // Restricted to the first invoice's arising day and the setup customer code, with
            // paging arguments 0 and 1. Total counts both links, while the page holds only one
            // row, the adjustment of the second invoice.
            var page = srv.SearchAdjust(com.id, P, S, invs[0].ArisingDate.Date, invs[0].ArisingDate.Date, 0, ProcessingStatus.Null, null, Setup.CustomerCode, null, 0, 1, out total);
            Assert.Equal(2, total);
            var first = Assert.Single(page);
            Assert.Equal(new object[] { invs[1].No, adj.No, ProcessingStatus.AdjustedInv, Setup.CustomerCode }, new object[] { first.OldNo, first.NewNo, first.Status, first.OldCuscode });
            // With serial and both dates null, the search matches on the original's number alone
            // and finds the replacement.
            var byNo = srv.SearchAdjust(com.id, P, null, null, null, invs[0].No, ProcessingStatus.Null, null, null, null, 0, 0, out total);
            Assert.Equal(rep.No, Assert.Single(byNo).NewNo);
            // A serial nothing was published under gives an empty result rather than an error.
            Assert.Empty(srv.SearchAdjust(com.id, P, "ZZ/24E", null, null, 0, ProcessingStatus.Null, null, null, null, 0, 0, out total));

            // Filtering on the AdjustedInv status leaves only the second invoice's link.
            Assert.Equal(invs[1].id, Assert.Single(srv.GetAdjustInv(com.id, P, S, null, null, 0, ProcessingStatus.AdjustedInv, "", "", "")).InvId);
            Assert.Equal(2, srv.SeachAdjust(P, com.id).Count);
            // Search_InvId lists the originals and Search_AdjustInvId the new invoices; both are
            // sorted by id here before comparing.
            Assert.Equal(new[] { invs[0].id, invs[1].id }, srv.Search_InvId(P, com.id).Select(i => i.id).OrderBy(i => i));
            Assert.Equal(new[] { rep.id, adj.id }, srv.Search_AdjustInvId(P, com.id).Select(i => i.id).OrderBy(i => i));
            Assert.Equal(rep.id, srv.GetAdjustInvId(P, invs[0].id));
            // The same invoice id under another pattern gives 0, so the lookup keys on the pattern
            // as well as the id.
            Assert.Equal(0, srv.GetAdjustInvId("01GTKT0/002", invs[0].id));
        }

        [Fact]
        public void CancelInvEndsTheUnusedRange()
        {
            // toNo: 5 makes the range end at 5, and the two invoices published take its first
            // numbers.
            var com = Setup.CreateCompany(toNo: 5);
            Publish(com, 2);
            var srv = IoC.Resolve<IInvCancelService>();
            string err;

            var wrong = new InvCancel { ComID = com.id, ComPrepared = "Kế toán" };
            wrong.InvCancels.Add(new InvCancelDetails { InvPattern = P, InvSerial = S, FromNo = 2, ToNo = 5, Quantity = 4 });
            // A cancel from 2 to 5 reaches a number already published and is refused with this
            // error, even though its Quantity of 4 matches the range. A cancel from 3 to 5 with
            // Quantity 3 covers only unused numbers and passes.
            Assert.False(srv.CancelInv(wrong, out err));
            Assert.Equal("Co loi", err);

            var cancel = new InvCancel { ComID = com.id, ComPrepared = "Kế toán" };
            cancel.InvCancels.Add(new InvCancelDetails { InvPattern = P, InvSerial = S, FromNo = 3, ToNo = 5, Quantity = 3 });
            Assert.True(srv.CancelInv(cancel, out err));
            var range = IoC.Resolve<IPublishInvoiceService>().Query.Single(p => p.InvSerial == S && p.RegisterTemplate.ComId == com.id);
            // Cancelling the rest of the range stops publishing under it.
            Assert.Equal(EInvoiceStatus.StoppedPub, range.Status);

            int total;
            // The keyword matches part of ComPrepared, and the date window opens today, the day
            // the cancel was made.
            Assert.Equal(cancel.id, Assert.Single(srv.SearchInvCancel("toán", DateTime.Today, DateTime.MaxValue, 0, 10, out total, com.id)).id);
            var detail = IoC.Resolve<IInvCancelDetailsService>().GetCancelByPatternSerialComID(P, S, 5, com.id);
            Assert.Equal(cancel.InvCancels[0].id, detail.id);
            // another company cancels a range of the same pattern, serial and end number
            var other = new InvCancel { ComID = Setup.CreateCompany(toNo: 5).id, ComPrepared = "Kế toán" };
            other.InvCancels.Add(new InvCancelDetails { InvPattern = P, InvSerial = S, FromNo = 1, ToNo = 5, Quantity = 5 });
            Assert.True(srv.CancelInv(other, out err), err);
            // Without a company filter, GetCancelByPatternSerial still returns a detail ending at
            // 5 while two companies hold one.
            Assert.Equal(5m, IoC.Resolve<IInvCancelDetailsService>().GetCancelByPatternSerial(P, S, 5).ToNo);
        }
    }
}
