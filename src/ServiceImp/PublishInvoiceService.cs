/*
 * Answers read-only queries over PublishInvoice rows for one company at a time, filtering on the
 * linked RegisterTemplate's ComId and usually its InvPattern. The queries return distinct pattern
 * and serial lists, the current publication for a pattern and serial, ranges that still have
 * unused numbers, and paged search results. GetCurrentRegTemp and GetInvName also resolve
 * IRegisterTempService through FX.Core.IoC to turn a publication's RegisterID into its register
 * template. The only state the methods share is the base service's Query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FX.Data;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using System.Linq.Expressions;

namespace EInvoice.Core.ServiceImp
{
    /// <summary>
    /// Query and the session factory come from BaseService, keyed by an Int32 identifier.
    /// </summary>
    public class PublishInvoiceService : BaseService<PublishInvoice, Int32>, IPublishInvoiceService
    {
        #region IService<PublishInvoice> Members
        /// <summary>
        /// The configuration path is passed unchanged to the base service, which builds the session
        /// factory from it.
        /// </summary>
        public PublishInvoiceService(string sessionFactoryConfigPath) : base(sessionFactoryConfigPath) { }


        public List<string> GetSerialByPatter(string name, int ComId)
        {
            // CurrentNo != ToNo leaves out publications whose counter has reached the end of their
            // range, so only serials that still have numbers left are listed.
            return Query.Where(c => (c.RegisterTemplate.InvPattern == name && c.RegisterTemplate.ComId == ComId && (c.Status == 2 || c.Status == 1) && c.CurrentNo != c.ToNo)).Select(c => c.InvSerial).Distinct().ToList();
        }


        public PublishInvoice CurrentPubInv(int idCom, string pattern, string serial, int status)
        {
            try
            {
                var temp = Query.Where(p => p.RegisterTemplate.ComId == idCom
                    && p.RegisterTemplate.InvPattern == pattern && p.InvSerial == serial && p.Status == status);
                // First throws when nothing matches, and the catch rethrows it unchanged, so
                // callers must handle the empty case. The one-argument-shorter overload below
                // returns null instead.
                return temp.OrderBy(a => a.StartDate).First();
            }
            catch (Exception)
            {

                throw;
            }
        }


        public PublishInvoice CurrentPubInv(int comId, string pattern, string Serial)
        {
            // The second OrderBy replaces the first as the primary sort, so the lowest id decides
            // which row is returned. Status 1 and 2 are both accepted.
            return Query.Where(pi => pi.RegisterTemplate.ComId == comId && pi.RegisterTemplate.InvPattern == pattern && pi.InvSerial == Serial && (pi.Status == 1 || pi.Status == 2))
                .OrderBy(pi => pi.StartDate).OrderBy(pi => pi.id).FirstOrDefault();
        }
        public RegisterTemp GetCurrentRegTemp(int comId, string pattern, string Serial)
        {
            try
            {
                var pub = Query.Where(pi => pi.RegisterTemplate.ComId == comId && pi.RegisterTemplate.InvPattern == pattern
                    && pi.InvSerial == Serial && (pi.Status == 1 || pi.Status == 2))
                    .OrderBy(pi => pi.StartDate).OrderBy(pi => pi.id).FirstOrDefault();
                // If no publication matched, pub is null and reading RegisterID fails.
                // SingleOrDefault also throws if more than one register shares the id.
                return FX.Core.IoC.Resolve<IRegisterTempService>().Query.Where(r => r.Id == pub.RegisterID).SingleOrDefault();
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// GET INVOICE TEMP NAME
        /// </summary>
        /// <param name="comId"></param>
        /// <param name="pattern"></param>
        /// <param name="serial"></param>
        /// <returns></returns>
        public string GetInvName(int comId, string pattern, string serial)
        {
            try
            {
                var pubs = Query.Where(pi => (pi.RegisterTemplate.ComId == comId && pi.RegisterTemplate.InvPattern == pattern));
                // A blank or whitespace serial skips this filter, so the earliest publication of
                // the pattern is used whatever its serial.
                if (!string.IsNullOrWhiteSpace(serial)) pubs = pubs.Where(pi => pi.InvSerial == serial);
                pubs = pubs.OrderBy(pi => pi.id);
                var pub = pubs.FirstOrDefault();
                // With no matching publication, or no register for its RegisterID, the null result
                // makes the next line throw.
                var reg = FX.Core.IoC.Resolve<IRegisterTempService>().Query.Where(r => r.Id == pub.RegisterID).FirstOrDefault();
                return reg.NameInvoice;
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// GET LIST PATTERN BY COM ID AND STATUS
        /// </summary>
        /// <param name="comId"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        public List<string> LstByPattern(int comId, int status)
        {
            try
            {
                // The comparison includes status itself. For example, status 1 keeps rows with
                // status 1, 2 and higher.
                var pattern = Query.Where(p => p.RegisterTemplate.ComId == comId && p.Status >= status).Select(p => p.RegisterTemplate.InvPattern);
                return pattern.Distinct().ToList();
            }
            catch (Exception)
            {
                // Any failure is replaced by a plain Exception with this fixed message, so the
                // original exception is not passed on.
                throw new Exception("Chưa có mẫu phát hành được chấp nhận");
            }
        }


        public List<string> LstBySerial(int comId, string pattern, int status)
        {
            // Unlike LstByPattern this comparison is strict. For example, status 1 keeps only rows
            // with status above 1.
            return Query.Where(p => p.RegisterTemplate.ComId == comId && p.RegisterTemplate.InvPattern == pattern && p.Status > status).Select(p => p.InvSerial).Distinct().ToList();
        }

        public IList<PublishInvoice> GetPubOfReg(int regID, int ComId)
        {
            return Query.Where(p => p.RegisterID == regID && p.RegisterTemplate.ComId == ComId).ToList();
        }

        public IList<PublishInvoice> GetPublishedPub(int cateID, int ComId)
        {
            // CurrentNo < ToNo keeps only ranges that still have unused numbers.
            return Query.Where(pi => pi.RegisterTemplate.InvCateID == cateID && pi.RegisterTemplate.ComId == ComId
                && (pi.Status == 2 || pi.Status == 1)
                && pi.CurrentNo < pi.ToNo).ToList();
        }

        public PublishInvoice GetPub(int comID, string invPattern, decimal fromNo, decimal toNo, string invSerial)
        {
            // Matches the publication whose next free number is fromNo. For example, CurrentNo 50
            // matches fromNo 51. Stopped publications are excluded.
            return Query.Where(p => p.RegisterTemplate.ComId == comID && p.RegisterTemplate.InvPattern == invPattern && (p.CurrentNo + 1) == fromNo && p.ToNo == toNo && p.InvSerial == invSerial && p.Status != EInvoiceStatus.StoppedPub).FirstOrDefault();
        }


        public IList<PublishInvoice> GetbyPattern(int ComID, string invPattern, params int[] status)
        {
            // A null or empty status array drops the status filter. In both branches, publications
            // with a future StartDate are excluded.
            if (status != null && status.Length > 0)
                return Query.Where(p => p.RegisterTemplate.InvPattern == invPattern && p.RegisterTemplate.ComId == ComID && status.Contains(p.Status)
                    && p.StartDate <= DateTime.Now).OrderBy(p => p.Status).ThenBy(p => p.id).ThenBy(p => p.StartDate).ToList();
            else
                return Query.Where(p => p.RegisterTemplate.InvPattern == invPattern && p.RegisterTemplate.ComId == ComID && p.StartDate <= DateTime.Now).OrderBy(p => p.Status).ThenBy(p => p.StartDate).ThenBy(p => p.id).ToList();
        }

        /// <summary>
        /// Rows sort by StartDate first, so the earliest-starting publication comes first. Status
        /// only breaks ties between rows with the same start date and id.
        /// </summary>
        public IList<PublishInvoice> PublishByPattern(int ComID, string invPattern, params int[] status)
        {
            if (status != null && status.Length > 0)
                return Query.Where(p => p.RegisterTemplate.InvPattern == invPattern && p.RegisterTemplate.ComId == ComID && status.Contains(p.Status)
                    && p.StartDate <= DateTime.Now).OrderBy(p => p.StartDate).ThenBy(p => p.id).ThenByDescending(p => p.Status).ToList();
            else
                return Query.Where(p => p.RegisterTemplate.InvPattern == invPattern && p.RegisterTemplate.ComId == ComID && p.StartDate <= DateTime.Now).OrderBy(p => p.StartDate).ThenBy(p => p.id).ThenByDescending(p => p.Status).ThenBy(p => p.id).ToList();
        }

        /// <summary>
        /// SEARCH BY CONDITION
        /// </summary>
        /// <param name="Pattern"></param>
        /// <param name="Serial"></param>
        /// <param name="DateFrom"></param>
        /// <param name="DateTo"></param>
        /// <param name="ComId"></param>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <param name="recordItem"></param>
        /// <returns></returns>
        public IList<PublishInvoice> SeachPubInvInfo(string Pattern, string Serial, DateTime? DateFrom, DateTime? DateTo, int ComId, int pageIndex, int pageSize, out int recordItem)
        {
            // Rows with status 0 or below never appear in search results.
            var query = Query.Where(p => p.RegisterTemplate.ComId == ComId && p.Status > 0);
            if (!string.IsNullOrEmpty(Pattern))
            {
                query = query.Where(p => p.RegisterTemplate.InvPattern == Pattern);
            }
            if (!string.IsNullOrEmpty(Serial))
            {
                query = query.Where(p => p.InvSerial == Serial);
            }
            if (DateFrom.HasValue)
                query = query.Where(inv => inv.StartDate >= DateFrom.Value);
            if (DateTo.HasValue)
                query = query.Where(inv => inv.StartDate < DateTo.Value.AddDays(1));

            query = query.OrderByDescending(c => c.id);
            // The total is counted before paging, so recordItem is the number of matches across
            // all pages.
            recordItem = query.Count();
            // pageIndex is zero-based. For example, pageIndex 2 with pageSize 10 skips 20 rows and
            // returns rows 21 to 30, newest id first.
            return query.Skip(pageIndex * pageSize).Take(pageSize).ToList();
        }
        #endregion
    }
}
