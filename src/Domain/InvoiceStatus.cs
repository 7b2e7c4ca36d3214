/*
 * Invoice status codes; several names are aliases, e.g. PublishInv equals SignedInv (1) and Delete
 * equals Deleted (6).
 */
namespace EInvoice.Core.Domain
{
    public enum InvoiceStatus
    {
        NewInv=0,
        SignedInv=1,
        InUseInv=2,
        ReplacedInv=3,
        AdjustedInv=4,
        CanceledInv=5,
        Null=-1,
        PublishInv=SignedInv,
        Replaced=ReplacedInv,
        Adjusted=AdjustedInv,
        Canceled=CanceledInv,
        Deleted=6,
        Delete=Deleted,
        Rollbacked=7
    }
}
