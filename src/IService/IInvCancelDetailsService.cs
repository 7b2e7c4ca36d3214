/*
 * Finds one cancellation detail by pattern, serial and ending number, with an optional company
 * condition.
 */
using FX.Data;
using EInvoice.Core.Domain;

namespace EInvoice.Core.IService
{
    public interface IInvCancelDetailsService : IBaseService<InvCancelDetails, int>
    {
        InvCancelDetails GetCancelByPatternSerial(string pattern, string serial, decimal ToNo);
        InvCancelDetails GetCancelByPatternSerialComID(string pattern, string serial, decimal ToNo, int comid);
    }
}
