/*
 * Five integer codes zero to four, held by IInvoice.CusSignStatus.
 */
namespace EInvoice.Core.Domain
{
    public enum cusSignStatus
    {
        NoSignStatus=0,
        SignStatus=1,
        NocusSignStatus=2,
        ViewNoSignStatus=3,
        ViewNocusSignStatus=4
    }
}
