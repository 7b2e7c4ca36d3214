/*
 * Hands out consecutive invoice numbers for one company and pattern by walking an ordered list of
 * published ranges. CurrentTemp holds the last number handed out. GetNextNo and GetBackNo move it
 * forward or back, and they persist a range at once only when its last number is reached or
 * undone. CommitTran writes CurrentTemp into the current range. RolBackTran resets the in-memory
 * counter to the starting number without persisting anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EInvoice.Core.Domain;
using EInvoice.Core.ServiceImp;
using FX.Core;
using EInvoice.Core.IService;

namespace EInvoice.Core.Launching
{
    public class NoTransaction : INoTransaction
    {
        readonly IPublishInvoiceService _srv;

        IList<PublishInvoice> LstPubInvoice;
        int CurrentPubIndex;

        string pattern;
        int comID;
        decimal CurrentTemp;
        decimal startNo;
        string serial = null;

        /// <summary>
        /// When a serial is given, only ranges with that serial are kept, in id order. Otherwise
        /// the service's pattern list is used as returned.
        /// </summary>
        internal NoTransaction(int mComID, string mPattern,IPublishInvoiceService mSrv, string mSerial=null)
        {
            _srv = mSrv;pattern = mPattern;comID = mComID;
            serial=mSerial;

            if (!String.IsNullOrWhiteSpace(serial))
            {
                LstPubInvoice = _srv.GetbyPattern(comID, pattern, 1, 2).Where(p=>p.InvSerial==serial).OrderBy(p=>p.id).ToList();
            }
            else
            LstPubInvoice = _srv.PublishByPattern(comID, pattern, 1, 2);
            // Having no usable range is fatal, so the transaction never exists with an empty list.
            if (LstPubInvoice == null || LstPubInvoice.Count == 0) throw new NoPublishInvException("No publishInvoice for Notransaction.");
            CurrentPubIndex = 0;
            // startNo is kept so that RolBackTran can return to the state at opening.
            startNo = CurrentTemp = LstPubInvoice[CurrentPubIndex].CurrentNo;
        }

        /// <summary>
        /// With a range of FromNo 1, ToNo 50 and CurrentNo 48, calls return 49, then 50, and the
        /// range is saved as Status 3. The next call moves to the following range and returns its
        /// CurrentNo plus 1.
        /// </summary>
        public decimal GetNextNo()
        {
            CurrentTemp++;
            if (CurrentTemp <= LstPubInvoice[CurrentPubIndex].ToNo)
            {
                if (CurrentTemp == LstPubInvoice[CurrentPubIndex].ToNo)
                {
                    LstPubInvoice[CurrentPubIndex].CurrentNo = CurrentTemp;
                    LstPubInvoice[CurrentPubIndex].EndDate = DateTime.Now;
                    LstPubInvoice[CurrentPubIndex].Status = EInvoiceStatus.StoppedPub; // Status .finished
                    _srv.Update(LstPubInvoice[CurrentPubIndex]);
                }
            }
            else
            {
                // This branch runs only after the current range is used up. Reaching the end of
                // the list throws ExceedNoException.
                if (LstPubInvoice.Count <= CurrentPubIndex + 1) { CurrentTemp--; throw new ExceedNoException("can't get next invoice No because not enough No in Publish Invoice"); }
                CurrentPubIndex++;

                // InvSerial already reads the new index here, or the fixed serial if one was
                // given. When the serials match, a next range whose ToNo is below the overflow
                // value throws. For example, after ToNo 50 the value is 51, so a next range with
                // ToNo 40 fails.
                if (InvSerial != LstPubInvoice[CurrentPubIndex - 1].InvSerial)
                    CurrentTemp = (LstPubInvoice[CurrentPubIndex].CurrentNo) + 1;
                else
                {
                    if (LstPubInvoice[CurrentPubIndex].ToNo < CurrentTemp) throw new ExceedNoException("can't get next invoice No because not enough No in Publish Invoice");
                    CurrentTemp = (LstPubInvoice[CurrentPubIndex].CurrentNo) + 1;
                }
                    
            }
            // Moving a range from status 1 to 2 happens in memory only and is persisted by
            // CommitTran or by a later Update.
            if (LstPubInvoice[CurrentPubIndex].Status == 1) LstPubInvoice[CurrentPubIndex].Status = 2;
            return CurrentTemp;

        }
        /// <summary>
        /// A serial fixed at opening takes precedence over the current range's own serial.
        /// </summary>
        public string InvSerial
        {
            get {
                if (!String.IsNullOrWhiteSpace(serial))
                    return serial;
                else
                    return LstPubInvoice[CurrentPubIndex].InvSerial; }
        }
        /// <summary>
        /// Undoes one GetNextNo and returns the new last-handed-out number. For a range with FromNo
        /// 1, stepping back to 0 restores Status 1 and moves to the previous range if there is one,
        /// whose last number (ToNo) is then the last handed out.
        /// </summary>
        public decimal GetBackNo()
        {
            CurrentTemp--;
            if (CurrentTemp == LstPubInvoice[CurrentPubIndex].FromNo - 1 || CurrentTemp == 0)
            {
                if (LstPubInvoice[CurrentPubIndex].Status == 2) LstPubInvoice[CurrentPubIndex].Status = 1;
                if (CurrentPubIndex > 0) CurrentTemp = LstPubInvoice[--CurrentPubIndex].ToNo;
            }
            else
            {
                // This undoes the finishing of a range. With ToNo 50, stepping back from 50 to 49
                // saves CurrentNo 49 and Status 2 at once.
                if (CurrentTemp == LstPubInvoice[CurrentPubIndex].ToNo - 1)
                {
                    LstPubInvoice[CurrentPubIndex].CurrentNo = CurrentTemp;
                    LstPubInvoice[CurrentPubIndex].Status = 2;
                    _srv.Update(LstPubInvoice[CurrentPubIndex]);
                }
            }
            return CurrentTemp;
        }

        /// <summary>
        /// Only the current range is written. Earlier ranges already finished in this transaction
        /// were saved when they reached ToNo.
        /// </summary>
        public void CommitTran()
        {
            LstPubInvoice[CurrentPubIndex].CurrentNo = CurrentTemp;
            _srv.Update(LstPubInvoice[CurrentPubIndex]);
        }
        /// <summary>
        /// This changes memory only. The first range's CurrentNo and the counter return to startNo,
        /// the index to the first range, and _srv is not called.
        /// </summary>
        public void RolBackTran()
        {
            CurrentPubIndex = 0;
            CurrentTemp = LstPubInvoice[0].CurrentNo = startNo;
        }
    }
}
