/*
 * InvCancel searches by creator and creation-date range, either paged with a total or returned as
 * a composable IQueryable, plus a save operation that returns success and an error message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FX.Data;
using EInvoice.Core.Domain;

namespace EInvoice.Core.IService
{
    public interface IInvCancelService : IBaseService<InvCancel, int>
    {
        IList<InvCancel> SearchInvCancel(string creater, DateTime dateFrom, DateTime dateTo, int PageIndex, int PageSize, out int totalRecords, int ComID);
        IQueryable<InvCancel> SearchLQ(string creater, DateTime dateFrom, DateTime dateTo);
        bool CancelInv(InvCancel CancelInv, out string ErrMessage);
    }
}
