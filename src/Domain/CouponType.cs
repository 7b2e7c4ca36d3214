/*
 * Two integer codes: Nomal is zero and Rereceipts is one.
 */
namespace EInvoice.Core.Domain
{
    public enum CouponType
    {
        Nomal=0,
        Rereceipts=1
    }
}
