/*
 * Declares the invoice service contract: generic entity operations constrained to IInvoice, raw
 * query execution with SQLParam arguments, session and transaction control, paging state, lookups
 * by number, id or Fkey, and paged searches. It also covers payment confirmation and create,
 * update, delete and report calls. Unlike the other service interfaces here, it does not extend
 * IBaseService and declares its own CRUD members. Workflow calls return a bool and give an out
 * ErrorMessage string, while searches return one page and fill out totalRecords.
 */
using EInvoice.Core.Domain;
using FX.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EInvoice.Core.IService
{
    public interface IInvoiceService
    {
        bool isStateFull { get; set; }
        IInvoice CreateNew(IInvoice entity);
        IInvoice Delete(IInvoice entity);
        IInvoice Delete(int id);
        IInvoice Update(IInvoice entity);
        IInvoice Save(IInvoice entity);
        /// <summary>
        /// The isHQL flag chooses how Query is read, mirroring the split between GetbySQLQuery and
        /// GetbyHQuery, and the single result comes back typed as R.
        /// </summary>
        R ExecuteScalar<R>(string Query, bool isHQL, params SQLParam[] _params);
        T Getbykey<T>(int id) where T : IInvoice;
        List<T> GetAll<T>() where T : IInvoice;
        List<T> GetbySQLQuery<T>(string Query, params SQLParam[] _params) where T : IInvoice;
        List<T> GetbyHQuery<T>(string Query, params SQLParam[] _params) where T : IInvoice;
        /// <summary>
        /// Takes the same isHQL switch as ExecuteScalar but returns an untyped object.
        /// </summary>
        object ExcuteNonQuery(string query, bool isHQL, params SQLParam[] _params);
        /// <summary>
        /// use for nhibernate
        /// </summary>
        void CommitChanges();
        /// <summary>
        /// BindSession and UnbindSession take object rather than IInvoice, so any entity can be
        /// attached or detached.
        /// </summary>
        void BindSession(object entity);
        void UnbindSession(object entity);
        /// <summary>
        /// BeginTran, CommitTran and RolbackTran take no arguments, so the open transaction is
        /// state held by the service instance across these calls.
        /// </summary>
        void BeginTran();
        void CommitTran();
        void RolbackTran();

        /// <summary>
        /// Returns nothing and takes no query, so the from and maxResult window is kept on the
        /// service and applies to later queries until ResetFetchPage is called.
        /// </summary>
        void SetFetchPage(int from, int maxResult);
        void ResetFetchPage();

        IQueryable<T> GetQuery<T>() where T : IInvoice;
        IQueryable<T> IQuery<T>() where T : IInvoice;

        /// <summary>
        /// Batch lookup by an int array of ids, while the three-argument GetByID below returns one
        /// invoice and also takes a pattern.
        /// </summary>
        IList<IInvoice> GetByID(int ComId, int[] InvoiceIDs);
        /// <summary>
        /// Returns a list for one pattern, serial and number, where GetByNo with the same arguments
        /// returns a single IInvoice.
        /// </summary>
        IList<IInvoice> GetListByNo(int ComId, string pattern, string serial, decimal invNo);

        IInvoice GetByNo(int ComId, String Pattern, String Serial, Decimal InvNo);
        /// <summary>
        /// Array overload taking many numbers for one pattern and serial.
        /// </summary>
        IList<IInvoice> GetByNo(int ComId, String Pattern, String Serial, Decimal[] InvNo);
        IInvoice GetByID(int comId, string pattern, int id);
        IInvoice GetByFkey(int ComID, string Fkey);
        /// <summary>
        /// Array overload of GetByFkey that returns a list.
        /// </summary>
        IList<IInvoice> GetByFkey(int ComID, string[] Fkey);

        #region Search
        IList<IInvoice> SearchByCustomer(int ComId, String Pattern, string Serial, DateTime? FromDate, DateTime? ToDate, InvoiceStatus Status, string nameCus, string buyer, string code, string CodeTax, InvoiceType typeInvoice, int pageIndex, int pageSize, out int totalRecords);
        /// <summary>
        /// Status is a params array and comes last, after the out parameter, so callers may pass
        /// any number of statuses or none.
        /// </summary>
        IList<IInvoice> SearchInvoice(int ComId, string Pattern, String Serial, DateTime? FromDate, DateTime? ToDate, int pageIndex, int pageSize, out int totalRecords, params InvoiceStatus[] Status);
        IList<IInvoice> SearchPublish(int ComId, String Pattern, string Serial, DateTime? FromDate, DateTime? ToDate, InvoiceStatus Status, string nameCus, string buyer, string code, string CodeTax, int pageIndex, int pageSize, out int totalRecords);
        /// <summary>
        /// Differs from the overload above by taking a params array of statuses instead of one
        /// status, and has no CodeTax filter.
        /// </summary>
        IList<IInvoice> SearchPublish(int ComId, String Pattern, string Serial, DateTime? FromDate, DateTime? ToDate, string cusName, string buyer, string cusCode, int pageIndex, int pageSize, out int totalRecords, params InvoiceStatus[] Status);
        IList<IInvoice> SearchByCusSign(int ComID, String Pattern, string Serial, DateTime? FromDate, DateTime? ToDate, int pageIndex, int pageSize, out int totalRecords, params cusSignStatus[] cusSign);
        /// <summary>
        /// Same as the overload above, with an extra statusExport string filter.
        /// </summary>
        IList<IInvoice> SearchByCusSign(int ComID, string Pattern, string Serial, DateTime? FromDate, DateTime? ToDate, string statusExport, int pageIndex, int pageSize, out int totalRecords, params cusSignStatus[] cusSign);
        IList<IInvoice> SearchByConvertStatus(int ComID, string Pattern, string Serial, bool Converted, DateTime? FromDate, DateTime? ToDate, string cusName, string buyer, string cusCode, int pageIndex, int pageSize, out int totalRecords);
        /// <summary>
        /// ConvertForVerify and ConvertForStore both return a string and report problems through
        /// out ErrorMessage.
        /// </summary>
        string ConvertForVerify(IInvoice inv, string converter, out string ErrorMessage);
        string ConvertForStore(IInvoice inv, string converter, out string ErrorMessage);
        /*Payment==================================================================================*/
        IList<IInvoice> SearchPayment(int ComId, String Pattern, string Serial, String CusName, string Buyer, String CusCode, DateTime? FromDate, DateTime? ToDate, int pageIndex, int pageSize, out int totalRecords, params Payment[] PaymentStatus);
        bool ConfirmPayment(IList<IInvoice> lstInvoice, string noteappends = "");
        /// <summary>
        /// Unlike the other two overloads, noteappends has no default here, so callers must pass
        /// it.
        /// </summary>
        bool ConfirmPayment(int[] ids, string noteappends);
        bool ConfirmPayment(string[] fkeys, string noteappends = "");
        /// <summary>
        /// Only the IInvoice list form exists for UnConfirmPayment.
        /// </summary>
        bool UnConfirmPayment(IList<IInvoice> lstInvoice, string noteappends = "");
        #endregion
        #region Create
        /// <summary>
        /// One overload takes an invoice with its product lines, the other takes a batch of
        /// invoices.
        /// </summary>
        bool CreateInvoice(IList<ProductInv> LstProductInv, IInvoice NewInvoice, out string ErrorMessage);
        bool CreateInvoice(IList<IInvoice> invoices, out string ErrorMessage);
        #endregion
        #region Update
        bool UpdateInvoice(IList<ProductInv> LstProductInv, IInvoice OInvoice, out string ErrorMessage);
        #endregion
        #region Delete
        bool DeleteInvoice(IInvoice OInvoice, out string ErrorMessage);
        /// <summary>
        /// Batch overload taking an int array of ids.
        /// </summary>
        bool DeleteInvoice(int[] invIds, out string ErrorMessage);
        #endregion

        #region ReportStatement
        /// <summary>
        /// GetReportDetail takes a month and GetReportDetailQuarter takes a quarter, both for one
        /// company, pattern and year.
        /// </summary>
        IList<InvStatement> GetReportDetail(int comId, string parttern, int year, int month);
        IList<InvStatement> GetReportDetailQuarter(int comId, string parttern, int year, int quarter);
        #endregion
    }
}
