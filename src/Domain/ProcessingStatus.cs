/*
 * Adjustment record states; AdjustInvService leaves out rows whose Status is Null (minus one).
 */
namespace EInvoice.Core.Domain
{
    public enum ProcessingStatus
    {
        ReplacedInv=0,
        AdjustedInv=1,
        Null=-1
    }
}
