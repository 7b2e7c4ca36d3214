/*
 * Query contract over AdjustInv records, added to the generic int-keyed IBaseService operations.
 * It offers lookups by pattern and company, lists of invoices that active records do or do not
 * reference, a lookup of the record pointing at one invoice, and a filtered search. The paged
 * search returns AjustSearchModel rows and reports the unpaged total through an out parameter.
 */
using System;
using System.Collections.Generic;
using FX.Data;
using EInvoice.Core.Domain;

namespace EInvoice.Core.IService
{
    public interface IAdjustInvService : IBaseService<AdjustInv, int>
    {
        IList<AdjustInv> SeachAdjust(string pattern, int ComId);
        IList<IInvoice> Search_InvId(string pattern, int Comid);
        IList<IInvoice> Search_AdjustInvId(string pattern, int Comid);
        int GetAdjustInvId(string pattern, int InvId);
        IList<AdjustInv> GetAdjustInv(int ComId, string Pattern, string Serial, DateTime? FromDate, DateTime? ToDate, decimal InvNo,
            ProcessingStatus Status, string CusName, string CusCode, string CusTaxCode);

        IList<AjustSearchModel> SearchAdjust(int ComId, string Pattern, string Serial, DateTime? FromDate, DateTime? ToDate, decimal InvNo,
            ProcessingStatus Status, string CusName, string CusCode, string CusTaxCode,
            int pageIndex, int pageSize, out int totalRecords);
        
    }
}
