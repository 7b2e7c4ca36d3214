/*
 * Invoice maintenance on BaseService. DelInvoice reads a company's invoice ids for a pattern
 * through SQLCommon.SearchInv. It then opens a new session and deletes the matching product rows
 * and then the invoices with two raw SQL statements. HuyHoaDon marks one invoice CanceledInv, and
 * XoaHoaDon deletes one only while it is still NewInv and uncertified. Exceptions inside the try
 * blocks become false.
 */
using System;
using System.Collections.Generic;
using FX.Data;
using NHibernate.Cfg;
using NHibernate;
using EInvoice.Core.IService;
using EInvoice.Core.Domain;
using System.Collections;
using FX.Context;

namespace EInvoice.Core.ServiceImp
{
    public class InvoiceService : BaseService<Invoice, int>, IInvoiceService
    {
        public InvoiceService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        { }
        #region Delete Invoice
        public bool DelInvoice(string pattern, int ComId, out string ErrMessage)
        {
            // AddScalar reads the InvId column as Int32, which lets the result come back as a list
            // of int.
            var query = this.Session.CreateSQLQuery(SQLCommon.SearchInv).AddScalar("InvId", NHibernateUtil.Int32);
            query.SetInt32("ComID", ComId);
            query.SetString("Pattern", pattern);
            IList<int> lstInvId = null;
            lstInvId = query.List<int>();

            using (ISession s = this.GetSessionFactory().OpenSession())
            {

                ISQLQuery query2 = s.CreateSQLQuery(SQLCommon.DelInvProductInv);
                // SetParameterList expands ProductID into the collected id list, and the product
                // rows are deleted before the invoice rows.
                query2.SetParameterList("ProductID", lstInvId);
                query2.SetString("Pattern", pattern);
                query2.SetInt32("ComID", ComId);
                try
                {
                    query2.ExecuteUpdate();

                     query.List<int>();
                    ISQLQuery query1 = s.CreateSQLQuery(SQLCommon.DelInvInvoice);
                    query1.SetString("Pattern", pattern);
                    query1.SetInt32("ComID", ComId);
                    query1.ExecuteUpdate();
                    // The success and failure messages come back through ErrMessage together with
                    // the boolean result.
                    ErrMessage = "xóa thành công";
                    return true;
                }
                catch (Exception ex)
                {
                    ErrMessage = "Có lỗi hệ thống";
                    return false;
                }
            }
        } 
        #endregion

        /// <summary>
        /// Sets CanceledInv whatever the invoice's current status is; any exception, including one
        /// while loading the invoice, returns false.
        /// </summary>
        public bool HuyHoaDon(int ID)
        {
            try
            {
                Invoice Inv = this.Get(ID);
                Inv.Status = InvoiceStatus.CanceledInv;
                this.Update(Inv);
                this.CommitChanges();
                return true;

            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public bool XoaHoaDon(int ID) 
        {
            try
            {
                Invoice Inv = this.Get(ID);
                // Only a NewInv invoice that is not Certified is deleted; any other invoice
                // returns false and is left unchanged.
                if (Inv.Status == InvoiceStatus.NewInv && Inv.Certified == false)
                {
                    this.Delete(ID);
                    this.CommitChanges();
                    return true;
                }
                else
                {
                    return false;
                }
                
                

            }
            catch (Exception ex)
            {
                return false;
            }
        }
    }

}
