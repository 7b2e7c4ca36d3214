/*
 * Two codes: NoAccountant is zero and Accountant is one.
 */
namespace EInvoice.Core.Domain
{
    public enum custype
    {
        NoAccountant=0,
        Accountant=1
    }
}
