/*
 * Queries adjustment records and the invoices they reference, on top of BaseService's NHibernate
 * access. Search_InvId and Search_AdjustInvId share a two-step pattern. They first load a
 * company's replacement (Type 0) and adjustment (Type 2) records for one pattern and collect the
 * invoice ids those records point at. They then load that pattern's invoices and keep the ones
 * whose ids are outside or inside that set, with SearchInvInList as the membership test. _Query
 * builds the composable filter; GetAdjustInv runs it unchanged, while SearchAdjust counts, orders,
 * pages and projects it into AjustSearchModel rows.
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
    public class AdjustInvService : BaseService<AdjustInv, int>, IAdjustInvService
    {
        public AdjustInvService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        { }

        /// <summary>
        /// Uses the service's shared Session instead of opening a new one, and returns the
        /// company's records whose Pattern is one of the comma-separated values, e.g. "A,B" matches
        /// A or B.
        /// </summary>
        public  IList<AdjustInv> SeachAdjust(string pattern, int ComId)
        {
          
                IQueryOver<AdjustInv, AdjustInv> qo = this.Session.QueryOver<AdjustInv>();

                // QueryOver adds each restriction to the same builder, so both conditions apply
                // even though the returned builder is ignored.
                qo.Where(m => m.ComID == ComId);
                // Trim only affects the ends of the whole string, so "A, B" yields "A" and " B",
                // and the second value keeps its leading space; a null pattern throws.
                qo.WhereRestrictionOn(m => m.Pattern).IsIn(pattern.Trim().Split(','));

                return  qo.List();
        }

        /// <summary>
        /// Returns the pattern's invoices for company Comid that no active Type 0 or 2 record
        /// references and that are uncertified and not replaced, adjusted or cancelled. For
        /// example, records referencing invoices 7 and 9 give the set {7, 9}; with invoices 7, 8
        /// and 9, where 8 is an uncertified NewInv, the result is [8].
        /// </summary>
        public IList<IInvoice> Search_InvId(string pattern,int Comid)
        {
            // A separate session is opened and disposed on return, so the returned invoices are no
            // longer attached to an open session.
            using (ISession s = this.GetSessionFactory().OpenSession())
            {
              // get danh sách Hoa don goc  dã dc Adjust
               var query= s.CreateQuery("from AdjustInv where ComID=:comid and Pattern=:pattern and Status!=:status and (Type=0 or Type=2)");                    
                                query.SetInt32("comid", Comid);
                                query.SetString("pattern", pattern);
                                // Binding Status to ProcessingStatus.Null (minus one) means only
                                // records not marked Null are read.
                                query.SetInt32("status", (int)ProcessingStatus.Null);

                IList<AdjustInv> Advs = query.List<AdjustInv>();
                List<InvId> ListID = new List<InvId>(); 
                
                // Type 0 records contribute ReplacedInvID and Type 2 records contribute
                // AdjustedInvID. The query admits only those two types, so the default branch is
                // never taken for these rows.
                for (int j = 0; j < Advs.Count; j++)
                {
                    InvId Item = new InvId();
                    switch (Advs[j].Type)
	                {
                        case 0 :
                            Item.Id=Advs[j].ReplacedInvID;                            
                            break; 
                        case 2 :
                            Item.Id = Advs[j].AdjustedInvID;                            
                            break;
	                    default:
                                Item.Id = 0;                            
                            break;
	                }

                    // A reference id of 0 is dropped, so records without a referenced invoice add
                    // nothing to the set.
                    if (Item.Id != 0)
                    {
                        ListID.Add(Item);
                    }
                }
                //Lay hoa don goc
                var query2 = s.CreateQuery("from Invoice where  Pattern=:pattern and Status!=3 and Status!=5 and ComID=:comid");
                query2.SetInt32("comid", Comid);
                query2.SetString("pattern", pattern);
                
                IList<IInvoice> invoices = query2.List<IInvoice>();                
                IList<IInvoice> Result = new List<IInvoice>();
                
                for (int i = 0; i < invoices.Count; i++)
                {
                    // An invoice that is already referenced is skipped; the others must also pass
                    // the Certified and Status checks before they are added.
                    if (SearchInvInList(ListID, invoices[i].id) != null)
                    { 
                     // hoa don goc dã duoc adjust
                    }
                    else
                    {
                        if (invoices[i].Certified == false && invoices[i].Status != InvoiceStatus.ReplacedInv
                            && invoices[i].Status != InvoiceStatus.AdjustedInv
                            && invoices[i].Status != InvoiceStatus.CanceledInv)
                        {
                           Result.Add(invoices[i]);
                        }                        
                    }
                }

                return Result;
            }
        }

        /// <summary>
        /// Uses the same reference set as Search_InvId but keeps the pattern's invoices that some
        /// active Type 0 or 2 record references. There is no Certified or Status 4 check. With the
        /// set {7, 9} and invoices 7, 8 and 9, where 9 is cancelled and so excluded by the HQL, the
        /// result is [7].
        /// </summary>
        public IList<IInvoice> Search_AdjustInvId(string pattern, int ComId)
        {
            using (ISession s = this.GetSessionFactory().OpenSession())
            {
                // get danh sách Hoa don goc  dã dc Adjust
                var query = s.CreateQuery("from AdjustInv where Pattern=:pattern and Status!=:status and (Type=0 or Type=2) and (ComID=:ComId)");
                query.SetString("pattern", pattern);
                query.SetInt32("status", (int)ProcessingStatus.Null);    
                query.SetInt32("ComId",ComId);

                IList<AdjustInv> Advs = query.List<AdjustInv>();
                List<InvId> ListID = new List<InvId>();

                for (int j = 0; j < Advs.Count; j++)
                {
                    InvId Item = new InvId();
                    switch (Advs[j].Type)
                    {
                        case 0:
                            Item.Id = Advs[j].ReplacedInvID;                            
                            break;
                        case 2:
                            Item.Id = Advs[j].AdjustedInvID;
                            break; 
                        default:
                            Item.Id = 0;
                            break;
                    }

                    if (Item.Id != 0)
                    {
                        ListID.Add(Item);
                    }
                }
                //Lay hoa don goc
                var query2 = s.CreateQuery("from Invoice where  Pattern=:pattern and  Status!=3 and Status!=5 and ComID=:ComId");
                query2.SetString("pattern", pattern);
                query2.SetInt32("ComId",ComId);

                IList<IInvoice> invoices = query2.List<IInvoice>();
                IList<IInvoice> Result = new List<IInvoice>();

                for (int i = 0; i < invoices.Count; i++)
                {
                    if (SearchInvInList(ListID, invoices[i].id) != null)
                    {
                        // hoa don goc dã duoc adjust
                        Result.Add(invoices[i]);
                    }
                }

                return Result;
            }
        }

        /// <summary>
        /// Returns the Id of the first record in the pattern of Type 0 or 2, with Status other than
        /// 3, that replaces or adjusts InvId, or 0 when none matches. There is no company condition
        /// and no ordering, so with several matches the database decides which Id comes back.
        /// </summary>
        public int GetAdjustInvId(string pattern,int InvId)
        {
            using (ISession s = this.GetSessionFactory().OpenSession()) 
            {                
                // get danh sách Hoa don dc thay the tu InvId
                    var query = s.CreateQuery("from AdjustInv where Pattern=:pattern and Status!=3 and (Type=0 or Type=2) and (ReplacedInvID=:InvId or AdjustedInvID=:InvId)");
                    query.SetString("pattern", pattern);
                    // The named parameter InvId appears twice in the HQL; one SetInt32 binds every
                    // occurrence.
                    query.SetInt32("InvId", InvId);

                    IList<AdjustInv> AdjustInvs = query.List<AdjustInv>();

                    if (AdjustInvs.Count > 0)
                    {
                        return AdjustInvs[0].Id;
                    }
                    else { return 0; } 
             }       
        }

        /// <summary>
        /// Runs _Query's filter without ordering or paging and loads every match.
        /// </summary>
        public IList<AdjustInv> GetAdjustInv(int ComId, string Pattern, string Serial, DateTime? FromDate, DateTime? ToDate, decimal InvNo,
            ProcessingStatus Status, string CusName, string CusCode, string CusTaxCode)
        { 
          return  this._Query(ComId, Pattern, Serial, FromDate, ToDate, InvNo,
               Status, CusName, CusCode, CusTaxCode).ToList();
        }

        /// <summary>
        /// Builds a deferred LINQ query. The company match and Status not Null always apply, and
        /// every other filter is added only when its argument is set, so a null or empty string, a
        /// null date and Status Null each mean "any". Nothing reaches the database until the caller
        /// enumerates or counts the result.
        /// </summary>
        public IQueryable<AdjustInv> _Query(int ComId, string Pattern, string Serial, DateTime? FromDate, DateTime? ToDate, decimal InvNo,
            ProcessingStatus Status, string CusName, string CusCode, string CusTaxCode)
        {
            var Query = this.Query.Where(p => p.ComID == ComId && p.Status != ProcessingStatus.Null);

            if (!string.IsNullOrEmpty(Pattern))
                Query = Query.Where(p => p.Pattern == Pattern);

            if (!string.IsNullOrEmpty(Serial))
                Query = Query.Where(p => p.Serial == Serial);

            if (FromDate != null) 
            {
                // A FromDate whose year formats as 1753 adds no lower bound; a FromDate in any
                // other year adds one.
                String tem = String.Format("{0:yyyy}", FromDate);
                if (tem != "1753")
                {
                // Only the date part of ArisingDate is compared, so a midnight FromDate admits
                // rows from any time on that day.
                Query = Query.Where(p => p.ArisingDate.Date.CompareTo(FromDate) >= 0);
                }
            }
            if (ToDate != null) 
            {
                // Comparing ArisingDate's date part means any row dated on ToDate's own day
                // passes, whatever time it carries.
                Query = Query.Where(p => p.ArisingDate.Date.CompareTo(ToDate) <= 0);
            }
            if (InvNo != 0)
                Query = Query.Where(p => p.No >= InvNo && p.ToNo <= InvNo);

            if (Status != ProcessingStatus.Null)
                Query = Query.Where(p => p.Status == Status);

            if (!string.IsNullOrEmpty(CusName))
                Query = Query.Where(p => p.CusName == CusName);

            if (!string.IsNullOrEmpty(CusCode))
                Query = Query.Where(p => p.CusCode == CusCode);

            if (!string.IsNullOrEmpty(CusTaxCode))
                Query = Query.Where(p => p.CusTaxCode == CusTaxCode);

            return Query;
        }

        /// <summary>
        /// totalRecords counts every match before paging. pageIndex is zero-based, e.g. pageIndex 2
        /// with pageSize 10 skips 20 rows and returns the 21st to 30th newest by CreateDate; a
        /// pageSize of 0 or less returns every match.
        /// </summary>
        public IList<AjustSearchModel> SearchAdjust(int ComId, string Pattern, string Serial, DateTime? FromDate, DateTime? ToDate, decimal InvNo,
            ProcessingStatus Status, string CusName, string CusCode, string CusTaxCode, 
            int pageIndex, int pageSize, out int totalRecords)
        {
            IQueryable<AdjustInv> query = this._Query(ComId, Pattern, Serial, FromDate, ToDate, InvNo, Status, CusName, CusCode, CusTaxCode);
            // Count runs as its own query on the unpaged filter, before the page is fetched.
            totalRecords = query.Count();

            IList<AjustSearchModel> result = null;
            if (pageSize > 0)
            {
                // Nullable per-rate totals become 0 when missing. Count is one plus the number of
                // records with the same RootPattern, RootSerial and RootNo and a smaller Id; for
                // example, three records on one root with Ids 4, 9 and 12 get 1, 2 and 3.
                result = query.OrderByDescending(p => p.CreateDate).Skip(pageIndex * pageSize).Take(pageSize)
                    .Select(p => new AjustSearchModel() 
                    { 
                        Id = p.Id,
                        Pattern = p.Pattern,
                        Serial = p.Serial,
                        Type = p.Type,
                        No = p.No,
                        ReplacedInvID = p.ReplacedInvID,
                        AdjustedInvID = p.AdjustedInvID,
                        RootPattern = p.RootPattern,
                        RootSerial = p.RootSerial,
                        RootNo = p.RootNo,
                        CreateDate = p.CreateDate,
                        CreateBy = p.CreateBy,
                        ComID = p.ComID,
                        GeneratedFlag = p.GeneratedFlag,
                        Status = p.Status,
                        GrossValue = p.GrossValue,
                        VATAmount = p.VATAmount,
                        GrossValue0 = p.GrossValue0.HasValue ? p.GrossValue0.Value : 0,
                        VatAmount0 = p.VatAmount0.HasValue ? p.VatAmount0.Value : 0,
                        GrossValue5 = p.GrossValue5.HasValue ? p.GrossValue5.Value : 0,
                        VatAmount5 = p.VatAmount5.HasValue ? p.VatAmount5.Value : 0,
                        GrossValue10 = p.GrossValue10.HasValue ? p.GrossValue10.Value : 0,
                        VatAmount10 = p.VatAmount10.HasValue ? p.VatAmount10.Value : 0,
                        CusCode = p.CusCode,
                        CusName = p.CusName,
                        CusTaxCode = p.CusTaxCode,
                        ArisingDate = p.ArisingDate,
                        Count = this.Count(p1 => p1.RootPattern == p.RootPattern && p1.RootSerial == p.RootSerial && p1.RootNo == p.RootNo && p1.Id < p.Id) + 1
                    })
                    .ToList();
            }
            else
            {
                // Same ordering and projection as the paged branch, without Skip and Take.
                result = query.OrderByDescending(p => p.CreateDate)
                    .Select(p => new AjustSearchModel() 
                    { 
                        Id = p.Id,
                        Pattern = p.Pattern,
                        Serial = p.Serial,
                        Type = p.Type,
                        No = p.No,
                        ReplacedInvID = p.ReplacedInvID,
                        AdjustedInvID = p.AdjustedInvID,
                        RootPattern = p.RootPattern,
                        RootSerial = p.RootSerial,
                        RootNo = p.RootNo,
                        CreateDate = p.CreateDate,
                        CreateBy = p.CreateBy,
                        ComID = p.ComID,
                        GeneratedFlag = p.GeneratedFlag,
                        Status = p.Status,
                        GrossValue = p.GrossValue,
                        VATAmount = p.VATAmount,
                        GrossValue0 = p.GrossValue0.HasValue ? p.GrossValue0.Value : 0,
                        VatAmount0 = p.VatAmount0.HasValue ? p.VatAmount0.Value : 0,
                        GrossValue5 = p.GrossValue5.HasValue ? p.GrossValue5.Value : 0,
                        VatAmount5 = p.VatAmount5.HasValue ? p.VatAmount5.Value : 0,
                        GrossValue10 = p.GrossValue10.HasValue ? p.GrossValue10.Value : 0,
                        VatAmount10 = p.VatAmount10.HasValue ? p.VatAmount10.Value : 0,
                        CusCode = p.CusCode,
                        CusName = p.CusName,
                        CusTaxCode = p.CusTaxCode,
                        ArisingDate = p.ArisingDate,
                        Count = this.Count(p1 => p1.RootPattern == p.RootPattern && p1.RootSerial == p.RootSerial && p1.RootNo == p.RootNo && p1.Id < p.Id) + 1
                    })
                    .ToList();
            }

            return result;
        }



        /// <summary>
        /// Linear scan that returns the first entry with a matching Id, or null; callers only test
        /// the result against null.
        /// </summary>
        private InvId SearchInvInList(IList<InvId> invlist, int ID)
        {
            for (int i = 0; i < invlist.Count; i++)
            {
                if (invlist[i].Id == ID)
                    return invlist[i];
            }
            return null;
        } 
    }

}
