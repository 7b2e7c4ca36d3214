/*
 * Decision records: a listing by company and status with paging, and two status changes.
 * SendDecision sets Status 1 and ApproveDecision sets Status 2. Both update and commit through the
 * base service and turn exceptions into false with a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FX.Data;
using NHibernate.Cfg;
using NHibernate;
using EInvoice.Core.IService;
using EInvoice.Core.Domain;

using FX.Context;

namespace EInvoice.Core.ServiceImp
{
    public class DecisionService : BaseService<Decision, int>, IDecisionService
    {
        public DecisionService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        { }

        public IList<Decision> SearhByName(int Comid, int status, int pageIndex, int pageSize, out int totalRecords)
        {
            IQueryable<Decision> Query = this.Query;
            // A positive Comid loads that company's decisions into memory through HQL, so the
            // status filter, count and paging below run in memory; otherwise they run in the
            // database through the base Query.
            if (Comid > 0)
            {
                var query = Session.CreateQuery("from Decision where ComID = :comid");
                query.SetInt32("comid", Comid);
                Query = query.List<Decision>().AsQueryable();
            }
            // A status of 0 or less adds no status filter.
            if (status > 0)
            {
                Query = Query.Where(p => p.Status == status);
            }
            totalRecords = Query.Count();

            // pageIndex is zero-based; a pageSize of 0 or less returns every match.
            if (pageSize > 0)
                return Query.Skip(pageIndex * pageSize).Take(pageSize).ToList<Decision>();
            else
                return Query.ToList<Decision>();
        }

        public bool SendDecision(Decision Dec, out string ERRMessage)
        {
            try
            {
                    // The decision is updated and committed with Status 1 in one step.
                    Dec.Status = 1;
                    this.Update(Dec);
                    this.CommitChanges();
                    ERRMessage = "Gửi mail thành công";
                    return true;
                
            }
            catch (Exception ex)
            {
                ERRMessage = "Gửi mail thất bại";
                return false;
            }
        }

        public bool ApproveDecision(Decision Dec, out string ERRMessage)
        {
            try
            {
                // Looks for a decision of the same company and CusCode that already has Status 2.
                // Approving the same decision a second time therefore finds the decision itself
                // and returns false.
                Decision Dec2 = this.Query.Where(p => p.ComID == Dec.ComID && p.Status == 2 && p.CusCode == Dec.CusCode).FirstOrDefault();
                if (Dec2 != null)
                {
                    Dec2.Status = 2;
                    this.Update(Dec2);
                    this.CommitChanges();
                    ERRMessage = "Doanh nghiệp này đã được duyệt. Vui lòng kiểm tra lại";
                    return false;
                }
                // Only when no approved decision exists is Dec given Status 2 and committed.
                Dec.Status = 2;
                this.Update(Dec);
                this.CommitChanges();
                ERRMessage = "Duyệt thành công";
                return true;
            }
            catch (Exception ex)
            {
                ERRMessage = "Duyệt thất bại";
                return false;
            }
        }



    }

}
