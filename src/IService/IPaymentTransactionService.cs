/*
 * Extends the Guid-keyed base service for PaymentTransaction with a paged filter, a lookup by
 * status, creation and result updates.
 */
using EInvoice.Core.Domain;
using FX.Data;
using System;
using System.Collections.Generic;

namespace EInvoice.Core.IService
{
    public interface IPaymentTransactionService : IBaseService<PaymentTransaction, Guid>
    {
        IList<PaymentTransaction> GetByFilter(Guid key, int ComID, PaymentTransactionStatus status, string accountName, DateTime? FromDate, DateTime? ToDate, int pageIndex, int pageSize, out int totalRecord);
        IList<PaymentTransaction> GetByStatus(PaymentTransactionStatus status);
        /// <summary>
        /// Builds a transaction from a raw byte array for a company and user, and gives problems
        /// through out ErrorMessage.
        /// </summary>
        PaymentTransaction CreateNew(int comID, string username, byte[] data, out string ErrorMessage);
        void updateResult(PaymentTransaction tran);
    }
}
