using EInvoice.Core.Domain;
using EInvoice.Core.Generator;
using FX.Context;
using log4net;

namespace EInvoice.Core.Launching
{
   public interface IGetInvData
    {
       byte[] GetData(string data);
    }
}
