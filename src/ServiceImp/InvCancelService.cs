/*
 * Searches and records invoice cancellations. SearchInvCancel and SearchLQ build the same filter
 * chain of preparer text and a date window. DateTime.MinValue and DateTime.MaxValue mean that side
 * of the window has no bound. CancelInv marks every published number range named in a cancellation
 * as ended, then saves the cancellation itself. All of this happens inside one transaction on this
 * service, so any exception rolls it back and reports failure through the return value.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using FX.Data;
using FX.Core;

namespace EInvoice.Core.ServiceImp
{
    /// <summary>
    /// Service business <strcong>InvCancelService</strcong>
    /// </summary>
    public class InvCancelService : BaseService<InvCancel, int>, IInvCancelService
    {
        public InvCancelService(string sessionFactoryConfigPath) : base(sessionFactoryConfigPath) { }

        #region Custom Methods
        /// <summary>
        /// Tìm kiếm hóa đơn hủy
        /// </summary>
        /// <param name="creater">Người tạo hóa đơn</param>
        /// <param name="dateFrom">Lấy từ ngày</param>
        /// <param name="dateTo">Đến ngày</param>
        /// <param name="PageIndex">Vị trí</param>
        /// <param name="PageSize">Số dòng cần trả về</param>
        /// <param name="totalRecords">Tổng số sản phẩm tìm thấy, sử dụng để phân trang</param>
        /// <param name="ComID">Id công ty</param>
        /// <returns>Danh sách giao dịch thỏa mãn điều kiện</returns>
        public IList<InvCancel> SearchInvCancel(string creater, DateTime dateFrom, DateTime dateTo, int PageIndex,
                                                int PageSize, out int totalRecords,int ComID)
        {
            // The results are always limited to one company and ordered newest id first, before
            // any optional filter is applied.
            IQueryable<InvCancel> query = Query.Where(invc => invc.ComID == ComID).OrderByDescending(i => i.id);
            // The preparer match is a trimmed substring test, so "  an " matches any ComPrepared
            // that contains "an".
            if (creater != string.Empty && creater != null)
                query = query.Where(invc => invc.ComPrepared.Contains(creater.Trim()));
            if (dateFrom != DateTime.MinValue)
                query = query.Where(invc => invc.CancelDate >= dateFrom);
            // The upper bound includes dateTo exactly. A dateTo at midnight therefore leaves out
            // cancellations later that same day.
            if (dateTo != DateTime.MaxValue)
                query = query.Where(invc => invc.CancelDate <= dateTo);
            // The count is taken after filtering but before paging, for the caller's pager.
            totalRecords = query.Count();
            // A PageSize of zero or less returns every match. Otherwise a PageIndex of 1 with a
            // PageSize of 20 returns matches 21 to 40.
            if (PageSize > 0)
                return query.Skip(PageIndex * PageSize).Take(PageSize).ToList();
            return query.ToList();
        }

        /// <summary>
        /// tìm kiếm hóa đơn hủy theo điều kiện
        /// Chức năng : tìm kiếm hóa đơn hủy theo điều kiện
        /// </summary>
        /// <param name="creater"></param>
        /// <param name="dateFrom"></param>
        /// <param name="dateTo"></param>
        /// <returns> Danh sách hóa đơn hủy </returns>
        public IQueryable<InvCancel> SearchLQ(string creater, DateTime dateFrom, DateTime dateTo)
        {
            // Unlike SearchInvCancel, this query has no company filter and no ordering. It is
            // returned unexecuted, so the caller can still compose and run it.
            var query = Query;
            if (creater != string.Empty && creater != null)
                query = Query.Where(invc => invc.ComPrepared.Contains(creater.Trim()));
            if (dateFrom != DateTime.MinValue)
                query = query.Where(invc => invc.CancelDate >= dateFrom);
            if (dateTo != DateTime.MaxValue)
                query = query.Where(invc => invc.CancelDate <= dateTo);
            return query;
        }

        /// <summary>
        /// Returns true after committing, or false with ErrMessage set. It never throws to the
        /// caller.
        /// </summary>
        public bool CancelInv(InvCancel invCancel, out string ErrMessage)
        {
            ErrMessage = "";
            IPublishInvoiceService pService = IoC.Resolve<IPublishInvoiceService>();
            BeginTran();
            try
            {
                foreach (InvCancelDetails item in invCancel.InvCancels)
                {
                    // Each detail finds its range by company, pattern, from and to number, and
                    // serial. If GetPub returns null, setting Status throws and the whole
                    // cancellation rolls back.
                    PublishInvoice pu = pService.GetPub(invCancel.ComID , item.InvPattern , item.FromNo , item.ToNo , item.InvSerial);
                    pu.Status = EInvoiceStatus.StoppedPub;  //Set status is deleted.
                    pu.EndDate = DateTime.Now; // Thời gian sử dụng kết thúc khi hủy hóa đơn
                    pService.Save(pu);
                }

                // The cancellation record is saved only after every range has been updated, and
                // then the transaction is committed.
                this.Save(invCancel);
                CommitTran();
                return true;
            }
            catch (Exception)
            {
                ErrMessage="Co loi";
                RolbackTran();
                return false;
            }
        }
        #endregion // Custom Methods

        #region Inherited Copy methods
        #endregion // Inherited Copy Methods
    }
}
