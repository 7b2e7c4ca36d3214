/*
 * Extends the Int32-keyed base service for Publish with a paged date search and create, update,
 * delete, send-for-approval and approve steps. Each step returns a bool and gives an out
 * ERRMessage.
 */
using EInvoice.Core.Domain;
using FX.Data;
using System;
using System.Collections.Generic;

namespace EInvoice.Core.IService
{
    public interface IPublishService : IBaseService<Publish, Int32>
    {
        IList<Publish> SearchByDate(int ComID, DateTime fromdate, DateTime todate, int status, int pageIndex, int pageSize, out int totalRecords);
        /// <summary>
        /// CreateNew and Update take the Publish together with its list of PublishInvoice entries.
        /// </summary>
        bool CreateNew(Publish newPublish, IList<PublishInvoice> publishInvoices, out string ERRMessage);
        bool Update(Publish mPublish, IList<PublishInvoice> publishInvoices, out string ERRMessage);
        bool DeletePub(int id, out string ERRMessage);
        bool SendforApprove(Publish pub, out string ERRMessage);
        bool Approve(Publish pub, out string ERRMessage);
    }
}
