/*
 * States zero to four plus Null (minus one), the same values as TranSactionStatus.
 */
namespace EInvoice.Core.Domain
{
    public enum PaymentTransactionStatus
    {
        NewUpload=0,
        Processing=1,
        Completed=2,
        NotComplete=3,
        Failed=4,
        Null=-1
    }
}
