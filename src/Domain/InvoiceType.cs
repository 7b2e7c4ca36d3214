/*
 * Invoice kind codes: normal, replacement, three adjustment kinds, and Null (minus one).
 */
namespace EInvoice.Core.Domain
{
    public enum InvoiceType
    {
        Nomal=0,
        ForReplace=1,
        ForAdjustAccrete=2,
        ForAdjustReduce=3,
        ForAdjustInfo=4,
        Null=-1
    }
}
