/*
 * Queries invoice adjustment records, each linking an original invoice (InvId) to the invoice that
 * adjusts or replaces it (AdjustInvId), and emails customers about such changes. Invoice rows come
 * from a service that InvServiceFactory picks by pattern and company, and most methods join that
 * invoice query with this service's own Query of adjustment records. _Query builds a filtered but
 * unexecuted query, which SearchAdjust counts, joins to both the old and new invoices and pages
 * into AjustSearchModel rows. Failures are handled differently per method: SeachAdjust rethrows,
 * while the others return null, 0 or false, and some of them log through the shared static logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FX.Data;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using FX.Core;
using Dapper;
using System.Data;
using System.Configuration;
using System.Net.NetworkInformation;
using FX.Utils.EmailService;
using System.Security.Authentication;
using IdentityManagement.IService;
using IdentityManagement.Domain;
using log4net;

namespace EInvoice.Core.ServiceImp
{
    public class AdjustInvService : BaseService<AdjustInv, int>, IAdjustInvService
    {
        public AdjustInvService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        {

        }

        /// <summary>
        /// Returns the adjustment records whose original invoice (matched on InvId) has the given
        /// pattern and company; the filter sits on the joined invoice, not on the adjustment
        /// record's own fields, and any exception is rethrown to the caller.
        /// </summary>
        public IList<AdjustInv> SeachAdjust(string pattern, int ComId)
        {
            var invService = InvServiceFactory.GetService(pattern, ComId);
            IList<AdjustInv> lstResult;
            try
            {
               var query= Query.Join(invService.GetQuery<IInvoice>(),
                                    ad => ad.InvId,
                                    inv => inv.id,
                                    (ad, inv) => new { ad, inv }
                       ).Where(a => a.inv.Pattern == pattern
                                                && a.inv.ComID == ComId)
                        .Select (aa=>aa.ad);
                lstResult = query.ToList<AdjustInv>();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return lstResult;
        }

        /// <summary>
        /// Returns the original invoices that have at least one adjustment record; an invoice with
        /// several records appears once per record, because the inner join yields one row for each
        /// match. Any exception yields null rather than an empty list.
        /// </summary>
        public IList<IInvoice> Search_InvId(string pattern, int Comid)
        {
            try
            {
                var invService = InvServiceFactory.GetService(pattern, Comid);
                return invService.GetQuery<IInvoice>().Join(this.Query,
                            p => p.id,
                            q => q.InvId,
                            (p, q) => new { p, q }).Where(h => h.p.ComID == Comid && h.p.Pattern == pattern)
                            .Select(h => h.p)
                            .ToList();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Mirror of Search_InvId, but joins on AdjustInvId, so it returns the invoices that adjust
        /// or replace another invoice; null on any exception.
        /// </summary>
        public IList<IInvoice> Search_AdjustInvId(string pattern, int Comid)
        {
            try
            {
                var invService = InvServiceFactory.GetService(pattern, Comid);
                return invService.GetQuery<IInvoice>().Join(this.Query,
                            p => p.id,
                            q => q.AdjustInvId,
                            (p, q) => new { p, q }).Where(h => h.p.ComID == Comid && h.p.Pattern == pattern)
                            .Select(h => h.p)
                            .ToList();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A return of 0 means either that no record matched (FirstOrDefault on an int) or that the
        /// query threw; callers cannot tell these apart.
        /// </summary>
        public int GetAdjustInvId(string pattern, int InvId)
        {
            try
            {
                return this.Query.Where(ad => ad.InvId==InvId && ad.Pattern == pattern).Select(ad => ad.AdjustInvId).FirstOrDefault();
               
            }
            catch (Exception ex)
            {
                log.Info("GetAdjustInvId: " + ex.ToString()); 
                return 0;
            }
        }

        /// <summary>
        /// Returns null on any exception, so callers must check for null as well as for an empty
        /// list.
        /// </summary>
        public IList<AdjustInv> GetAdjustInv(int ComId, string Pattern, string Serial, DateTime? FromDate,
                                            DateTime? ToDate, decimal InvNo, 
                                            ProcessingStatus Status, string CusName,string CusCode, string CusTaxCode)
        {
           
            
            try
            {
                var invService = InvServiceFactory.GetService(Pattern, ComId);
                // Status, company and pattern are always required here; unlike _Query, a Null
                // status is not treated as "any".
                var q = Query.Where(a => a.Status == Status && a.ComID == ComId && a.Pattern == Pattern);
               
                if (FromDate != null)
                    q = q.Where(inv => inv.ProcessDate >= FromDate.Value);
                // Adding one day and comparing with < makes ToDate inclusive: ToDate 10 March
                // keeps every ProcessDate before 11 March 00:00.
                if (ToDate != null)
                    q = q.Where(inv => inv.ProcessDate < ToDate.Value.AddDays(1));
                // With no invoice number, the optional invoice-side filters apply. Serial and tax
                // code must match exactly, while customer code and name are case-insensitive
                // substring matches, so "abc" finds "XABCY".
                if (InvNo == 0)
                {
                 
                    q = q.Join(invService.GetQuery<IInvoice>(),
                            a => a.InvId,
                            i => i.id,
                            (a, i) => new { a, i }
                        ).Where(a => (string.IsNullOrEmpty(Serial) || a.i.Serial == Serial)&&                                      
                                     (string.IsNullOrEmpty(CusCode) || a.i.CusCode.ToUpper().Contains(CusCode.ToUpper())) &&
                                     (string.IsNullOrEmpty(CusTaxCode) || a.i.CusTaxCode == CusTaxCode) &&
                                     (string.IsNullOrEmpty(CusName) || a.i.CusName.ToUpper().Contains(CusName.ToUpper())))
                            .Select(a => a.a);
                }
                else
                {
                   
                    // When an invoice number is given, it is the only invoice-side filter, and
                    // Serial and the customer arguments are ignored.
                    q = q.Join(invService.GetQuery<IInvoice>(),
                            a => a.InvId,
                            i => i.id,
                            (a, i) => new { a, i }
                        ).Where(a => a.i.No == InvNo)
                            .Select(a => a.a);
                }
               
                return q.ToList<AdjustInv>();
            }
            catch (Exception ex)
            {
                log.Info("GetAdjustInv: " + ex.ToString()); 
                return null;
            }
        }
        // Moved from AdjustInv.Service.cs, mended to this schema: serial, number, date and customer are
        // the original invoice's (InvId) and the one that replaces or adjusts it is AdjustInvId.
        public IQueryable<AdjustInv> _Query(int ComId, string Pattern, string Serial, DateTime? FromDate, DateTime? ToDate, decimal InvNo,
            ProcessingStatus Status, string CusName, string CusCode, string CusTaxCode)
        {
            // Records with status Null are always excluded; the Status argument below narrows
            // further only when it is not Null.
            var Query = this.Query.Where(p => p.ComID == ComId && p.Status != ProcessingStatus.Null);
            // Every optional filter below checks the original invoice through an Any subquery on
            // Invs, not a join, so each adjustment record appears at most once. Dates here compare
            // against the invoice's ArisingDate, whereas GetAdjustInv uses ProcessDate.
            var Invs = InvServiceFactory.GetService(Pattern, ComId).GetQuery<IInvoice>();

            if (!string.IsNullOrEmpty(Pattern))
                Query = Query.Where(p => p.Pattern == Pattern);

            if (!string.IsNullOrEmpty(Serial))
                Query = Query.Where(p => Invs.Any(i => i.id == p.InvId && i.Serial == Serial));

            if (FromDate != null) 
            {
                // A FromDate whose year formats as 1753 adds no lower bound at all.
                String tem = String.Format("{0:yyyy}", FromDate);
                if (tem != "1753")
                {
                Query = Query.Where(p => Invs.Any(i => i.id == p.InvId && i.ArisingDate.Date >= FromDate.Value));
                }
            }
            if (ToDate != null) 
            {
                // ToDate is compared with the date part of ArisingDate using <=, so a ToDate at
                // midnight includes that whole day.
                Query = Query.Where(p => Invs.Any(i => i.id == p.InvId && i.ArisingDate.Date <= ToDate.Value));
            }
            if (InvNo != 0)
                Query = Query.Where(p => Invs.Any(i => i.id == p.InvId && i.No == InvNo));

            if (Status != ProcessingStatus.Null)
                Query = Query.Where(p => p.Status == Status);

            // Customer name and code must match exactly here, unlike the substring matching in
            // GetAdjustInv.
            if (!string.IsNullOrEmpty(CusName))
                Query = Query.Where(p => Invs.Any(i => i.id == p.InvId && i.CusName == CusName));

            if (!string.IsNullOrEmpty(CusCode))
                Query = Query.Where(p => Invs.Any(i => i.id == p.InvId && i.CusCode == CusCode));

            if (!string.IsNullOrEmpty(CusTaxCode))
                Query = Query.Where(p => Invs.Any(i => i.id == p.InvId && i.CusTaxCode == CusTaxCode));

            // Returns the query unexecuted, so callers can count it, join it or page it before
            // anything reaches the database.
            return Query;
        }

        public IList<AjustSearchModel> SearchAdjust(int ComId, string Pattern, string Serial, DateTime? FromDate, DateTime? ToDate, decimal InvNo,
            ProcessingStatus Status, string CusName, string CusCode, string CusTaxCode, 
            int pageIndex, int pageSize, out int totalRecords)
        {
            IQueryable<AdjustInv> query = this._Query(ComId, Pattern, Serial, FromDate, ToDate, InvNo, Status, CusName, CusCode, CusTaxCode);
            // The total is counted before the joins below. Those inner joins drop any record whose
            // InvId or AdjustInvId has no matching invoice, so a page can hold fewer rows than the
            // total implies.
            totalRecords = query.Count();
            var Invs = InvServiceFactory.GetService(Pattern, ComId).GetQuery<IInvoice>();
            // Invs is joined twice: o is the original invoice (InvId) and n is the adjusting
            // invoice (AdjustInvId). Their fields fill the Old* and New* members of the model.
            var joined = query.Join(Invs, p => p.InvId, o => o.id, (p, o) => new { p, o })
                .Join(Invs, a => a.p.AdjustInvId, n => n.id, (a, n) => new { a.p, a.o, n });

            IList<AjustSearchModel> result = null;
            // pageIndex is zero-based: pageIndex 2 with pageSize 20 skips 40 rows and takes 20. A
            // pageSize of zero or less returns every row, still newest ProcessDate first.
            if (pageSize > 0)
            {
                result = joined.OrderByDescending(a => a.p.ProcessDate).Skip(pageIndex * pageSize).Take(pageSize)
                    .Select(a => new AjustSearchModel() 
                    { 
                        id = a.p.id,
                        InvId = a.p.InvId,
                        AdjustInvId = a.p.AdjustInvId,
                        ComID = a.p.ComID,
                        Pattern = a.p.Pattern,
                        Status = a.p.Status,
                        Description = a.p.Description,
                        Attachefile = a.p.Attachefile,
                        ProcessDate = a.p.ProcessDate,
                        OldPattern = a.o.Pattern,
                        OldSerial = a.o.Serial,
                        OldNo = a.o.No,
                        OldNote = a.o.Note,
                        OldCuscode = a.o.CusCode,
                        OldCusName = a.o.CusName,
                        OldCusTax = a.o.CusTaxCode,
                        NewPattern = a.n.Pattern,
                        NewSerial = a.n.Serial,
                        NewNo = a.n.No,
                        NewNote = a.n.Note
                    })
                    .ToList();
            }
            else
            {
                result = joined.OrderByDescending(a => a.p.ProcessDate)
                    .Select(a => new AjustSearchModel() 
                    { 
                        id = a.p.id,
                        InvId = a.p.InvId,
                        AdjustInvId = a.p.AdjustInvId,
                        ComID = a.p.ComID,
                        Pattern = a.p.Pattern,
                        Status = a.p.Status,
                        Description = a.p.Description,
                        Attachefile = a.p.Attachefile,
                        ProcessDate = a.p.ProcessDate,
                        OldPattern = a.o.Pattern,
                        OldSerial = a.o.Serial,
                        OldNo = a.o.No,
                        OldNote = a.o.Note,
                        OldCuscode = a.o.CusCode,
                        OldCusName = a.o.CusName,
                        OldCusTax = a.o.CusTaxCode,
                        NewPattern = a.n.Pattern,
                        NewSerial = a.n.Serial,
                        NewNo = a.n.No,
                        NewNote = a.n.Note
                    })
                    .ToList();
            }

            return result;
        }

        /// <summary>
        /// Sends the customer of the original invoice a templated notice about the change. The
        /// customer is looked up by the invoice's CusCode and company, and the company comes from
        /// the current context. Any exception is logged and yields false.
        /// </summary>
        private bool ProcessingSendmail(IInvoice oInv, IInvoice newInv, int processingType, string pattern)
        {
            try
            {
                var cus = IoC.Resolve<ICustomerService>().SearchCusCode(oInv.CusCode, oInv.ComID);
                var company = ((EInvoiceContext)FXContext.Current).CurrentCompany;
                var _EmailService = IoC.Resolve<IEmailService>();
                Dictionary<string, string> sendData = new Dictionary<string, string>(1);

                sendData.Add("subject", "");

                Dictionary<string, string> sendField = new Dictionary<string, string>(9);
                sendField.Add("$CompanyName", company.Name);
                sendField.Add("$pattern", oInv.Pattern);
                sendField.Add("$serial", oInv.Serial);
                // Invoice numbers are zero-padded to seven digits, so 42 becomes "0000042".
                sendField.Add("$invNumber", oInv.No.ToString("0000000"));
                sendField.Add("$Newpattern", newInv.Pattern);
                sendField.Add("$NewSerial", newInv.Serial);
                sendField.Add("$NewInvMumber", newInv.No.ToString("0000000"));
                sendField.Add("$AdjustType", Utils.GetNameInvoiceType(newInv.Type));
                IdentityManagement.Domain.user u = FXContext.Current.CurrentUser;
                // A per-company "LinkEmail" config entry takes precedence over the
                // application-wide "Portal" setting as the base of the download link.
                string PortalUrl = company.Config.Keys.Contains("LinkEmail") ? company.Config["LinkEmail"] : ConfigurationManager.AppSettings["Portal"];
                // The link carries both invoice ids, the pattern, the company id and the current
                // user's username.
                string Link = Utils.recordsDownloadLink(PortalUrl, oInv.id.ToString(), newInv.id.ToString(), pattern, company.id.ToString(), u.username);
                sendField.Add("$RecordUrl", Link);
                // Type 0 uses the adjustment template and type 1 the replacement template; any
                // other value sends nothing but still returns true.
                if (processingType == 0)
                    _EmailService.ProcessEmail("invoice-sender@mailer.example", cus.Email, "MessagerAdjust", sendData, sendField);
                else if (processingType == 1)
                    _EmailService.ProcessEmail("invoice-sender@mailer.example", cus.Email, "MessagerReplace", sendData, sendField);
                return true;

            }
            catch (Exception ex)

            {
                log.Error(ex.Message);
                return false;
            }

        }
        /// <summary>
        /// A single static logger, shared by all instances, is used by GetAdjustInvId and
        /// GetAdjustInv at Info level and by ProcessingSendmail at Error level.
        /// </summary>
        private static readonly ILog log = log4net.LogManager.GetLogger("IAdjustInvService");
    }
}
