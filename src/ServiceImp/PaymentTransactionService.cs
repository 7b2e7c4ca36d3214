/*
 * Stores uploaded payment files as PaymentTransaction rows and reads them back. CreateNew saves an
 * upload in NewUpload status and GetByStatus returns every row in a given state. updateResult
 * writes an outcome back with raw SQL, and GetByFilter serves paged, filtered listings for one
 * company.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using FX.Data;
using System.Linq.Expressions;

namespace EInvoice.Core.ServiceImp
{
    public class PaymentTransactionService : BaseService<PaymentTransaction, Guid>, IPaymentTransactionService
    {
        public PaymentTransactionService(string sessionFactoryConfigPath) : base(sessionFactoryConfigPath) { }
        public IList<PaymentTransaction> GetByFilter(Guid key, int ComID, PaymentTransactionStatus status, string accountName, DateTime? FromDate, DateTime? ToDate, int pageIndex, int pageSize, out int totalRecord)
        {
            // Filters are stacked on the query and run only at Count and ToList. A missing date, a
            // blank account name, PaymentTransactionStatus.Null or Guid.Empty each turn their own
            // filter off.
            IQueryable<PaymentTransaction> q = this.Query.Where(t => t.ComID == ComID);
            if (FromDate.HasValue)
                q = q.Where(t => t.CreateDate >= FromDate.Value);

            if (ToDate.HasValue)
                q = q.Where(t => t.CreateDate < ToDate.Value.AddDays(1));

            if (!string.IsNullOrWhiteSpace(accountName))
                q = q.Where(t => t.AccountName == accountName.Trim());

            if (status != PaymentTransactionStatus.Null)
                q = q.Where(t => t.Status == status);

            if (key != Guid.Empty)
                q = q.Where(t => t.id == key);

            q = q.OrderByDescending(p => p.CreateDate);
            // totalRecord counts all filtered rows before paging is applied.
            totalRecord = q.Count();
            // pageIndex is zero-based: index 2 with size 20 skips 40 rows and returns rows 41 to
            // 60.
            return q.Skip(pageIndex * pageSize).Take(pageSize).ToList();
        }

        public IList<PaymentTransaction> GetByStatus(PaymentTransactionStatus status)
        {
            IQueryable<PaymentTransaction> q = this.Query.Where(t => t.Status == status);
            return q.ToList();
        }

        public PaymentTransaction CreateNew(int comID,string username,byte[] data,out string ErrorMessage)
        {
            try
            {
                // ErrorMessage stays empty on success. On any exception it carries the message,
                // and the method returns null instead of throwing.
                ErrorMessage = "";

                PaymentTransaction tran = new PaymentTransaction();
                tran.id = Guid.NewGuid();
                tran.ComID = comID;
                tran.AccountName = username;
                tran.Status = PaymentTransactionStatus.NewUpload;
                tran.Data = data;
                // Calls the single-argument base overload, then commits so the row is saved before
                // it is returned.
                this.CreateNew(tran);
                this.CommitChanges();
                return tran;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                return null;
            }
        }

        public void updateResult(PaymentTransaction tran)
        {
            // Null results and messages are replaced with empty values, so each parameter gets a
            // non-null value.
            if (tran.FailResult == null)
                tran.FailResult = new byte[0];

            if (tran.CompleteResult == null)
                tran.CompleteResult = new byte[0];

            if (tran.Messages == null)
                tran.Messages = "";

            // Only status, messages and the two result columns are written, matched by id. Other
            // columns keep their stored values.
            string sqlCommand = "update PaymentTransactiondata set status = :status, messages = :messages, COMPLETERESULT = :COMPLETERESULT, FAILRESULT = :FAILRESULT where id= :_id";
            this.ExcuteNonQuery(sqlCommand, false,
                new SQLParam("status", tran.Status),
                new SQLParam("messages", tran.Messages),
                new SQLParam("COMPLETERESULT", tran.CompleteResult),
                new SQLParam("FAILRESULT", tran.FailResult),
                new SQLParam("_id", tran.id));
        }
    }
}
