/*
 * Transaction records keyed by Guid. GetByFilter lists one company's transactions newest first,
 * projected into new Transaction objects without the payloads. GetByStatus loads every transaction
 * with one status. CreateNew stores an uploaded byte payload as NewUpload. updateResult writes
 * processing results back with one SQL update by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FX.Data;
using NHibernate.Cfg;
using NHibernate;
using EInvoice.Core.IService;
using EInvoice.Core.Domain;

namespace EInvoice.Core.ServiceImp
{
    public class TransactionService : BaseService<Transaction, Guid>, ITransactionService
    {
        public TransactionService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        { }
        public IList<Transaction> GetByFilter(Guid code, int ComID, TranSactionStatus status, int TypeTran, int pageIndex, int pageSize, out int totalRecord)
        {
            // The projection copies only the listed fields, so Data, Messages and both result
            // arrays stay at their defaults on the returned objects.
            IQueryable<Transaction> Query = this.Query.Where(t => t.ComID == ComID).Select(t => new Transaction()
            { 
                id = t.id, 
                ComID = t.ComID,
                NoRange=t.NoRange,
                TranLock=t.TranLock,
                AccountName=t.AccountName,
                TypeTrans=t.TypeTrans,
                InvSerial=t.InvSerial,
                InvPattern=t.InvPattern,
                Status=t.Status,
                CreateDate=t.CreateDate
            });
            // A TypeTran of -1, a status of Null and Guid.Empty each mean no filter on that field.
            if (TypeTran != -1)
            { 
                Query = Query.Where(p => p.TypeTrans == TypeTran);
            }
            if (status != TranSactionStatus.Null)
            {
                Query = Query.Where(t =>  t.Status==status);
            }
            if (code != Guid.Empty)
            {
                Query = Query.Where(t => t.id == code);
            }
            Query=Query.OrderByDescending(p=>p.CreateDate);
            // The total is counted after filtering and ordering but before paging; pageIndex is
            // zero-based.
            totalRecord = Query.Count();
            return Query.Skip(pageIndex * pageSize).Take(pageSize).ToList<Transaction>();
        }

        public IList<Transaction>GetByStatus(TranSactionStatus status) 
        {
            IQueryable<Transaction> Query = this.Query.Where(t => t.Status == status);
            return Query.ToList();
        }

        /// <summary>
        /// Overload of the base CreateNew. It builds the record with a fresh Guid and NewUpload
        /// status, saves and commits it, and returns it; on an exception it returns null and puts
        /// the exception's message in ErrorMessage.
        /// </summary>
        public Transaction CreateNew(int comID, string invPattern, string invSerial, string username,byte[] data, out string ErrorMessage)
        {
            try
            {
                ErrorMessage = "";
                Transaction AData = new Transaction();

                AData.id = Guid.NewGuid();
                AData.ComID = comID;
                AData.InvPattern = invPattern;
                AData.InvSerial = invSerial;
                AData.AccountName = username;
                AData.Status = TranSactionStatus.NewUpload;
                AData.Data = data;
                this.CreateNew(AData);
                this.CommitChanges();

                return AData;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                return null;
            }
        }

        public void updateResult(Transaction tran)
        {
            // Null byte arrays and strings become empty values before binding, so each SQLParam
            // carries a non-null value.
            if (tran.FailResult == null) tran.FailResult = new byte[0];
            if (tran.CompleteResult == null) tran.CompleteResult = new byte[0];
            if (tran.Messages == null) tran.Messages = "";
            if (tran.NoRange == null) tran.NoRange = "";
            // Only status, messages, both result arrays, TranLock and NoRange change; all other
            // columns keep their values, and an id with no matching row updates nothing.
            string sql = "update Transactiondata set status = :status, messages = :messages, COMPLETERESULT = :COMPLETERESULT, FAILRESULT = :FAILRESULT, TRANLOCK =:TRANLOCK, NORANGE=:NORANGE where id= :_id";
            this.ExcuteNonQuery(sql, false,
                new SQLParam("status",tran.Status),
                new SQLParam("messages",tran.Messages),
                new SQLParam("COMPLETERESULT",tran.CompleteResult),
                new SQLParam("FAILRESULT",tran.FailResult),
                new SQLParam("TRANLOCK",tran.TranLock),
                new SQLParam("NORANGE",tran.NoRange),
                new SQLParam("_id",tran.id));
        }


        
    }

}
