/*
 * Specializes the generic InvoiceBaseService for InvExport records, so this service works on that
 * entity type and overrides the monthly and quarterly report-detail queries declared by the base
 * class.
 */
using System;
using System.Collections.Generic;

using FX.Core;

using log4net;

using EInvoice.Core.Domain;
using EInvoice.Core.IService;

namespace EInvoice.Core.ServiceImp
{
    public class InvExportService : InvoiceBaseService<InvExport>
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(InvExportService));

        /// <summary>
        /// Passes the configuration path unchanged to the base constructor and does nothing else,
        /// leaving session setup to the base class.
        /// </summary>
        public InvExportService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        {
        }

        public override IList<InvStatement> GetReportDetail(int comId, string parttern, int year, int month)
        {
            throw new Exception("have not implement");
        }

        public override IList<InvStatement> GetReportDetailQuarter(int comId, string parttern, int year, int quarter)
        {
            throw new NotImplementedException();
        }


    }
}
