/*
 * Three integer codes: Newpub is zero, Waiting is one and InUse is two.
 */
namespace EInvoice.Core.Domain
{
    public enum PublishStatus
    {
        Newpub=0,
        Waiting=1,
        InUse=2
    }
}
