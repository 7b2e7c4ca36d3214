/*
 * Declares one method that maps a string to a byte array.
 */
using EInvoice.Core.Domain;
using log4net;

namespace EInvoice.Core.Launching
{
   public interface IGetInvData
    {
       byte[] GetData(string data);
    }
}
