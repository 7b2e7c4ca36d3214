/*
 * Certificate lookups: one by serial, and a paged list that reports its total through an out
 * parameter.
 */
using System.Collections.Generic;
using FX.Data;
using EInvoice.Core.Domain;

namespace EInvoice.Core.IService
{
    public interface ICertificateService : IBaseService<Certificate, int>
    {
        Certificate GetCertFromSerial(string serial);
        IList<Certificate> LstCer(string OwnCA, int ComId, int pageIndex, int pageSize, out int totalRecord);
    }
}
