/*
 * Creates, edits, deletes, cancels and re-states invoices of type I. Single-invoice methods call
 * Save, Update and Delete on the invoice and on its ProductInv lines through IProductInvService.
 * The bulk methods look up invoices by Fkey within the current company, split their ids into
 * chunks of MAX_SECTION and run one raw SQL UPDATE per chunk. Bulk work runs BeginTran, then one
 * UpdateStatus or UpdatePayment per chunk, then CommitTran; any false result or exception calls
 * RolbackTran so that no chunk stays applied alone. The static log is used by the conversion and
 * payment code as well.
 */
using System;
using FX.Data;
using FX.Core;

using log4net;

using IdentityManagement;

using EInvoice.Core.Domain;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web;

namespace EInvoice.Core.IService
{
    public abstract partial class InvoiceBaseService<I> : BaseService<I, int>, IInvoiceService
        where I : IInvoice
    {
        private static readonly ILog log = LogManager.GetLogger("IInvoiceService");
        /// <summary>
        /// Sets payment back to Unpaid only for the current company's published invoices whose Fkey
        /// is listed. Unknown keys are ignored, and when nothing matches it returns false without
        /// opening a transaction.
        /// </summary>
        public bool UnConfirmPayment(string[] fkeys)
        {
            IList<IInvoice> ls;
            Company currentCom = ((EInvoiceContext)FXContext.Current).CurrentCompany;
            ls = Query.Where(inv => fkeys.Contains(inv.Fkey) && inv.ComID == currentCom.id && inv.Status == InvoiceStatus.PublishInv).Select(inv => (IInvoice)inv).ToList();

            if (ls.Count() > 0)
            {
                int count = ls.Count;
                int section = MAX_SECTION;
                // Ceiling division: with a section size of 1000 and 2500 ids, total_Section is 3
                // and sectionLastNo is 500.
                int total_Section = count % section == 0 ? count / section : count / section + 1;
                int sectionLastNo = count % section;
                int[] ids;
                int[] ls_id = ls.Select(inv => inv.id).ToArray();
                try
                {
                    BeginTran();
                    for (int i = 0; i < total_Section; i++)
                    {
                        int index = i * section;
                        // Only the last chunk can be short, and only when the count is not an
                        // exact multiple; 2000 ids with a size of 1000 give two full chunks.
                        if (i == total_Section - 1 && sectionLastNo != 0)
                        {
                            ids = new int[sectionLastNo];
                            Array.Copy(ls_id, index, ids, 0, sectionLastNo);
                        }
                        else
                        {
                            ids = new int[section];
                            Array.Copy(ls_id, index, ids, 0, section);
                        }
                        // A false result rolls back the chunks already applied in this transaction
                        // and stops the loop.
                        if (UpdatePayment(ids, Payment.Unpaid) == false)
                        {
                            RolbackTran();
                            return false;
                        }
                    }
                    CommitTran();
                    return true;
                }
                catch (Exception ex)
                {
                    // Only the message is logged; the stack trace is dropped and the caller sees
                    // false.
                    log.Error(ex.Message);
                    RolbackTran();
                    return false;
                }

            }
            else
                return false;

        }

        /// <summary>
        /// Cancels exactly the given invoices in one UpdateStatus call. Unlike the Fkey overload it
        /// does not filter by company or status, does not split the ids into chunks and opens no
        /// transaction. An empty list returns false.
        /// </summary>
        public bool Cancel(IList<IInvoice> lstInvoice)
        {
            if (lstInvoice.Count() > 0)
            {
                int[] ids = lstInvoice.Select(inv => inv.id).ToArray();
                return UpdateStatus(ids, InvoiceStatus.CanceledInv);
            }
            else
                return false;
        }
        /// <summary>
        /// Cancels the current company's published invoices whose Fkey is listed, using the same
        /// chunked transaction as UnConfirmPayment.
        /// </summary>
        public bool Cancel(string[] fkeys)
        {
            IList<IInvoice> ls;
            try
            {
                Company currentCom = ((EInvoiceContext)FXContext.Current).CurrentCompany;
                ls = Query.Where(inv => fkeys.Contains(inv.Fkey) && inv.ComID == currentCom.id && inv.Status == InvoiceStatus.PublishInv).Select(inv => (IInvoice)inv).ToList();
                if (ls.Count() <= 0)
                {
                    return false;
                }
                else
                {
                    int count = ls.Count;
                    int section = MAX_SECTION;
                    int total_Section = count % section == 0 ? count / section : count / section + 1;
                    int sectionLastNo = count % section;
                    int[] ids;
                    int[] ls_id = ls.Select(inv => inv.id).ToArray();
                    try
                    {
                        BeginTran();
                        for (int i = 0; i < total_Section; i++)
                        {
                            int index = i * section;
                            if (i == total_Section - 1 && sectionLastNo != 0)
                            {
                                ids = new int[sectionLastNo];
                                Array.Copy(ls_id, index, ids, 0, sectionLastNo);
                            }
                            else
                            {
                                ids = new int[section];
                                Array.Copy(ls_id, index, ids, 0, section);
                            }
                            if (UpdateStatus(ids, InvoiceStatus.CanceledInv) == false)
                            {
                                RolbackTran();
                                return false;
                            }
                        }
                        CommitTran();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex.Message);
                        RolbackTran();
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures that happen before BeginTran, such as in the company lookup or
                // the query, so there is nothing to roll back here.
                log.Error(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Saves a new invoice and its product lines in one transaction. An invoice with no
        /// products is rolled back with an error message, and any exception is replaced by a
        /// generic message and is not logged.
        /// </summary>
        public bool CreateInvoice(IList<ProductInv> LstProductInv, IInvoice NewInvoice, out string ErrorMessage)
        {
            ErrorMessage = "";
            BeginTran();
            try
            {
                // Reads the signed-in user from HttpContext.Current, so this overload needs a live
                // web request.
                NewInvoice.CreateBy = HttpContext.Current.User.Identity.Name;

                // The invoice is saved before its lines so that each line's InvID can take
                // NewInvoice.id.
                Save(NewInvoice);
                if (LstProductInv != null && LstProductInv.Count > 0)
                {
                    NewInvoice.Products = LstProductInv.Select(pr => pr as IProductInv).ToList();
                    var prService = IoC.Resolve<IProductInvService>();
                    foreach (var pInv in LstProductInv)
                    {
                        // Lines that already carry an id are left alone; only new lines get a
                        // fresh Guid and are saved.
                        if (pInv.id == Guid.Empty)
                        {
                            pInv.id = Guid.NewGuid();
                            pInv.InvID = NewInvoice.id;
                            prService.Save(pInv);
                        }
                        else
                        {
                            continue;
                        }
                    }
                }
                else
                {
                    ErrorMessage = "Hóa đơn không có sản phẩm xin vui lòng nhập lại!";
                    RolbackTran();
                    return false;
                }
                CommitTran();
                return true;
            }
            catch (Exception)
            {
                ErrorMessage = "Chưa tạo được hóa đơn!";
                RolbackTran();
                return false;
            }
        }

        /// <summary>
        /// Saves many invoices with their lines but opens and commits no transaction itself. An
        /// exception ends the loop, is logged, and the method returns false with that exception's
        /// message.
        /// </summary>
        public bool CreateInvoice(IList<IInvoice> invoices, out string ErrorMessage)
        {
            ErrorMessage = "";
            var prService = IoC.Resolve<IProductInvService>();
            try
            {
                foreach (var invoice in invoices)
                {
                    Save(invoice);
                    // Each element of Products is cast to ProductInv, so a line of another
                    // IProductInv type throws and ends the batch.
                    foreach (ProductInv pInv in invoice.Products)
                    {
                        if (pInv.id == Guid.Empty)
                        {
                            pInv.id = Guid.NewGuid();
                            pInv.InvID = invoice.id;
                            prService.Save(pInv);
                        }
                        else
                        {
                            continue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                log.Error(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A non-empty list replaces the lines: all existing lines are deleted and the new ones are
        /// inserted under fresh Guids, so line ids never carry over an edit. A null or empty list
        /// leaves the lines as they are, and only the invoice is saved.
        /// </summary>
        public bool UpdateInvoice(IList<ProductInv> LstProductInv, IInvoice OInvoice, out string ErrorMessage)
        {
            ErrorMessage = "";
            BeginTran();
            try
            {
                if (LstProductInv != null && LstProductInv.Count > 0)
                {
                    var InvProducts = OInvoice.Products.Select(pr => pr as ProductInv).ToList();
                    var prService = IoC.Resolve<IProductInvService>();
                    foreach (ProductInv p in InvProducts)
                    {

                        prService.Delete(p);
                    }
                    foreach (var pInv in LstProductInv)
                    {
                        pInv.InvID = OInvoice.id;
                        pInv.id = Guid.NewGuid();

                        prService.Save(pInv);
                    }
                }
                Save(OInvoice);
                CommitTran();
                return true;
            }
            catch (Exception ex)
            {
                RolbackTran();
                ErrorMessage = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Only invoices still in NewInv status may be deleted. The lines go first, then the
        /// invoice, then CommitChanges, with no explicit transaction; errors are logged and
        /// reported with a generic message.
        /// </summary>
        public bool DeleteInvoice(IInvoice OInvoice, out string ErrorMessage)
        {
            ErrorMessage = "";
            try
            {
                if (OInvoice.Status != InvoiceStatus.NewInv)
                {
                    ErrorMessage = "Hóa đơn này không được phép xóa";
                    return false;
                }
                List<ProductInv> InvProducts = OInvoice.Products.Select(pr => pr as ProductInv).ToList();
                var prService = IoC.Resolve<IProductInvService>();
                foreach (ProductInv p in InvProducts)
                {
                    prService.Delete(p);
                }
                Delete(OInvoice);
                CommitChanges();
                return true;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                ErrorMessage = "Có lỗi xảy ra, vui lòng thực hiện lại";
                return false;
            }
        }

        /// <summary>
        /// Deletes invoices one by one without committing and without catching errors. The first
        /// invoice not in NewInv status stops the loop with false, after Delete has already been
        /// called for the earlier ids. An id for which Getbykey returns null throws when Status is
        /// read.
        /// </summary>
        public bool DeleteInvoice(int[] invIds, out string ErrorMessage)
        {
            ErrorMessage = "";
            foreach (var id in invIds)
            {
                var OInvoice = (IInvoice)Getbykey(id);
                if (OInvoice.Status != InvoiceStatus.NewInv)
                {
                    ErrorMessage = "Hóa đơn này không được phép xóa";
                    return false;
                }

                List<ProductInv> InvProducts = OInvoice.Products.Select(pr => pr as ProductInv).ToList();
                var prService = IoC.Resolve<IProductInvService>();
                foreach (ProductInv p in InvProducts)
                {
                    prService.Delete(p);
                }
                Delete(OInvoice);
            }
            return true;
        }

        /// <summary>
        /// Overwrites all six state fields with the given values, not just the changed ones, and
        /// commits. On failure errMessage carries the exception text and nothing is rethrown.
        /// </summary>
        public void UpdateStatus(int id, InvoiceStatus _status, Payment _Payment, cusSignStatus _Cussign, bool _Converted, String _Note, String _ProcessInvNote, out String errMessage)
        {
            errMessage = "";
            try
            {
                var inv = (IInvoice)Getbykey(id);
                inv.Status = _status;
                inv.PaymentStatus = _Payment;
                inv.CusSignStatus = _Cussign;
                inv.Converted = _Converted;
                inv.Note = _Note;
                inv.ProcessInvNote = _ProcessInvNote;
                Update(inv);
                CommitChanges();
            }
            catch (Exception e)
            {
                errMessage = e.Message;
            }
        }
        /// <summary>
        /// Ðã xuất thanh toán hay chưa
        /// </summary>
        public virtual bool UpdatePayment(int[] ids, Payment _status)
        {
            // Builds one UPDATE on the table named after I; ids {5, 9} give "where id in (5,9)".
            // Every caller in this class passes at least one id, and the method always returns
            // true, so failures surface only as exceptions.
            string SQLQuery = "Update " + typeof(I).Name + " set PAYMENTSTATUS=" + (int)_status + "  where id in (" + string.Join(",", ids) + ")";
            ExcuteNonQuery(SQLQuery);
            return true;
        }
        /// <summary>
        /// Trạng thái hóa đơn
        /// </summary>
        internal virtual bool UpdateStatus(int[] ids, InvoiceStatus _status)
        {
            // Same shape as UpdatePayment, but it writes STATUS; being internal, it can be called
            // only from this assembly.
            string SQLQuery = "Update " + typeof(I).Name + " set STATUS=" + (int)_status + "  where id in (" + string.Join(",", ids) + ")";
            ExcuteNonQuery(SQLQuery);
            return true;
        }
        /// <summary>
        /// Ðã xuất thanh toán hay chưa
        /// </summary>
        public virtual bool UpdatePayment(int[] ids, Payment _status, string note)
        {
            // Sets the payment status and appends the bound note to the existing Note with ||,
            // rather than replacing it.
            string SQLQuery = "Update " + typeof(I).Name + " set PAYMENTSTATUS=" + (int)_status + " , Note = Note || :note where id in (" + string.Join(",", ids) + ")";
            base.ExcuteNonQuery(SQLQuery, true, new SQLParam[] { new SQLParam("note", note) });
            return true;
        }
        /// <summary>
        /// Explicit interface member that passes isStateFull through to BaseService.
        /// </summary>
        bool IInvoiceService.isStateFull
        {
            get
            {
                return base.isStateFull;
            }
            set
            {
                base.isStateFull = value;
            }
        }
    }
}
