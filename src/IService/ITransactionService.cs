/*
 * Extends the Guid-keyed base service for Transaction with a paged filter, a lookup by status,
 * creation and result updates.
 */
using EInvoice.Core.Domain;
using FX.Data;
using System;
using System.Collections.Generic;

namespace EInvoice.Core.IService
{
    public interface ITransactionService : IBaseService<Transaction, Guid>
    {
        IList<Transaction> GetByFilter(Guid code, int ComID, TranSactionStatus status, int TypeTran, int pageIndex, int pageSize, out int totalRecord);
        IList<Transaction> GetByStatus(TranSactionStatus status);
        /// <summary>
        /// Builds a transaction from raw bytes for a company, pattern, serial and user, and gives
        /// problems through out ErrorMessage.
        /// </summary>
        Transaction CreateNew(int comID,string invPattern,string invSerial,string username, byte[] data, out string ErrorMessage);
        void updateResult(Transaction tran);
    }
}
