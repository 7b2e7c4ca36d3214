/*
 * Stores invoice bytes for an IInvoice, returning a string, and reads them back.
 */
using EInvoice.Core.Domain;
using log4net;
using System;

namespace EInvoice.Core.Launching
{
    public interface IRepositoryINV
    {
        String Store(byte[] INVData, IInvoice inv);
        byte[] GetData(IInvoice inv);
    }
}
