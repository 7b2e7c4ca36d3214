/*
 * Lists and changes Decision records through the base service's Query, Save and CommitChanges.
 * SearhByName filters by company, can also filter by status, and pages the results. SendDecision
 * sets Status to 1 and ApproveDecision sets Status to 2. Each then saves, commits and reports
 * failure through a false return plus the exception message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FX.Data;
using EInvoice.Core.IService;
using EInvoice.Core.Domain;
namespace EInvoice.Core.ServiceImp
{
    public class DecisionService : BaseService<Decision,int>,IDecisionService
    {
           public DecisionService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
	    {

        }
           public IList<Decision> SearhByName(int Comid, int status, int pageIndex, int pageSize, out int totalRecords)
           {
               // Results are ordered by newest id first, so paging is stable only as long as ids
               // are unique.
               IQueryable<Decision> q = Query.Where(c => c.ComID == Comid).OrderByDescending(c => c.id);
               // A status of -1 means no status filter.
               if (status != -1)
               {
                   q = q.Where(c => c.Status == status);
               }
               // The total is counted before paging, so it reflects all matches rather than one
               // page.
               totalRecords = q.Count();
               // A negative pageIndex returns every match unpaged. Otherwise pageIndex 2 with
               // pageSize 10 skips 20 and returns up to 10.
               if (pageIndex < 0) return q.ToList();
               return q.Skip(pageIndex * pageSize)
               .Take(pageSize).ToList();
           }
           public bool SendDecision(Decision Dec, out string ERRMessage)
           {
               ERRMessage = "";
               try
               {
                   // The status is changed on the passed object before saving, so if the save
                   // fails the object in memory still shows 1.
                   Dec.Status = 1;
                   Save(Dec);
                   CommitChanges();
                   return true;
               }
               catch (Exception ex)
               {
                   ERRMessage = ex.Message;
                   return false;
               }
           }
           public bool ApproveDecision(Decision Dec, out string ERRMessage)
           {
               ERRMessage = "";
               try
               {
                   // Same flow as SendDecision but with status 2. A failure returns false with the
                   // exception message and leaves Dec.Status at 2 in memory.
                   Dec.Status = 2;
                   Save(Dec);
                   CommitChanges();
                   return true;
               }
               catch (Exception ex)
               {
                   ERRMessage = ex.Message;
                   return false;
               }
           }
    }
}
