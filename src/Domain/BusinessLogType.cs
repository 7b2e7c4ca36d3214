/*
 * Integer codes zero to five for six actions, plus Unknow as minus one.
 */
namespace EInvoice.Core.Domain
{
    public enum BusinessLogType
    { 
        Cancel=0,
        Replace=1,
        Adjust=2,
        CancelNo=3,
        ConfirmPayment=4,
        UnconfirmPayment=5,
        Unknow=-1
    }
}
