/*
 * Six string constants name invoice operations, each equal to its own identifier, such as
 * INVCANCEL and INVLAUNCH.
 */
namespace EInvoice.Core
{
    public class LogUtil
    {
        public const string INVCANCEL = "INVCANCEL";
        public const string INVREPLACE = "INVREPLACE";
        public const string INVADJUST = "INVADJUST";
        public const string INVCONVERT = "INVCONVERT";
        public const string INVPAYMENT = "INVPAYMENT";
        public const string INVLAUNCH = "INVLAUNCH";
    }
}
