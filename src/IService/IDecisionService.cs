/*
 * Decision listing filtered by company and status with paging, plus send and approve operations
 * that change the status and return a message.
 */
using System.Collections.Generic;
using FX.Data;
using EInvoice.Core.Domain;

namespace EInvoice.Core.IService
{
    public interface IDecisionService : IBaseService<Decision, int>
    {
        IList<Decision> SearhByName(int Comid, int status, int pageIndex, int pageSize, out int totalRecords);
        bool SendDecision(Decision Dec, out string ERRMessage);
        bool ApproveDecision(Decision Dec, out string ERRMessage);
    }
}
