/*
 * Finds the single cancellation detail record that matches an invoice pattern, serial and ToNo.
 * One method searches across all companies. The other limits the search to cancellations owned by
 * one company: it resolves the cancel service from IoC, collects the ids of that company's
 * InvCancel rows, then filters details by InvCancelID against those ids.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;
using FX.Data;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using FX.Core;
using NHibernate.Criterion;

namespace EInvoice.Core.ServiceImp
{
    /// <summary>
    /// [Function function] asystance for implement methods of the interface IInvCancelDetailsService
    /// </summary>
    public class InvCancelDetailsService : BaseService<InvCancelDetails, int>, IInvCancelDetailsService
    {
        #region Constructors
        /// <summary>
        /// Constructor with properties
        /// </summary>
        /// <param name="sessionFactoryConfigPath">the path of sessionFactory</param>
        public InvCancelDetailsService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        {
        }
        #endregion

        #region Methods
        /// <summary>
        /// [Function function] implement methods of the class InvCancelDetailsService
        /// </summary>
        public InvCancelDetails GetCancelByPatternSerial(string pattern, string serial, decimal ToNo)
        {
            // FirstOrDefault returns null when nothing matches and the first record found when
            // several companies share the same pattern, serial and ToNo.
            return Query.Where(c => c.InvPattern == pattern && c.InvSerial == serial && c.ToNo == ToNo).FirstOrDefault();
        }
        public InvCancelDetails GetCancelByPatternSerialComID(string pattern, string serial, decimal ToNo, int comid)
        {
            IInvCancelService _invCancelService = IoC.Resolve<IInvCancelService>();
            IList<InvCancel> ListCancelAll = _invCancelService.Query.Where(invCancel => invCancel.ComID == comid).ToList();
            List<int> cancels = new List<int>();
            // If the company has no cancellations the id list stays empty, so the final query
            // matches nothing and returns null.
            if (ListCancelAll != null)
                cancels = ListCancelAll.Select(e => e.id).ToList();
            // Keeps only details whose InvCancelID is among the collected ids; for example, ids
            // {4, 9} keep details with InvCancelID 4 or 9.
            return Query.Where(c => c.InvPattern == pattern && c.InvSerial == serial && c.ToNo == ToNo && cancels.Contains(c.InvCancelID)).SingleOrDefault();
        }
        #endregion

    }
}
