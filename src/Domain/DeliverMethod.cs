/*
 * Delivery codes: Email, SMS, both together, and Null as minus one.
 */
namespace EInvoice.Core.Domain
{
    public enum DeliverMethod
    {
        Email=0,
        SMS=1,
        EmailSMS=2,
        Null=-1
    }
}
