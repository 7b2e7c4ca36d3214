/*
 * InvCancel records: two searches by creation-date range with an optional creator, and CancelInv,
 * which stamps a record and saves it. SearchInvCancel also filters by company and pages its
 * result. SearchLQ returns the query before it runs, so the caller can add conditions.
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
    public class InvCancelService : BaseService<InvCancel, int>, IInvCancelService
    {
        public InvCancelService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        { }

        public IList<InvCancel> SearchInvCancel(string creater, DateTime dateFrom, DateTime dateTo, int PageIndex, int PageSize, out int totalRecords,int ComID)
        {
            // Adding a day widens the upper bound. With dateTo at midnight, rows created at any
            // time on that day pass, and so do rows at exactly the next midnight, because the
            // comparison is <=.
            dateTo = dateTo.AddDays(1);
            IQueryable<InvCancel> invCancel = this.Query.Where(p => p.Createdate >= dateFrom && p.Createdate <= dateTo&&p.ComID==ComID).OrderByDescending(p=>p.Createdate);
            if (!string.IsNullOrEmpty(creater))
                invCancel = invCancel.Where(p => p.CreateBy == creater);
            // The count runs on the filtered query before paging; a PageSize of 0 or less returns
            // every match.
            totalRecords = invCancel.Count();

            if (PageSize > 0)
                return invCancel.Skip(PageIndex * PageSize).Take(PageSize).ToList<InvCancel>();
            else
                return invCancel.ToList<InvCancel>();
        }

        public IQueryable<InvCancel> SearchLQ(string creater, DateTime dateFrom, DateTime dateTo)
        {
            dateTo = dateTo.AddDays(1);
            // This query has no ComID condition, so its results span every company.
            IQueryable<InvCancel> invCancel = this.Query.Where(p => p.Createdate >= dateFrom && p.Createdate <= dateTo).OrderByDescending(p => p.Createdate);

            if(!string.IsNullOrEmpty(creater))
                invCancel = invCancel.Where(p => p.CreateBy == creater);

            return invCancel;
        }

      public bool CancelInv(InvCancel CancelInv, out string ErrMessage)
      {
          try
          {
              ErrMessage = "";
              // Createdate is replaced with the server's local time and Noted with a fixed text
              // before the update.
              CancelInv.Createdate = DateTime.Now;
              CancelInv.Noted = "Hủy cả Pattern";
              this.Update(CancelInv);
              this.CommitChanges();
              return true;
          }
          catch (Exception ex)
          {
              // Exceptions are caught, so the caller sees only false and a generic message.
              ErrMessage = "Lỗi hệ thống";
              return false;
          }
      }
    }

}
