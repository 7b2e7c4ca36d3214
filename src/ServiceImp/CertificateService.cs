/*
 * Reads certificate records, either as a single lookup by serial or as a paged, filtered list for
 * one company.
 */
using FX.Data;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using NHibernate;
using NHibernate.Criterion;
using System.Linq.Expressions;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;

namespace EInvoice.Core.ServiceImp
{
    public class CertificateService : BaseService<Certificate, int>, ICertificateService
    {

        public CertificateService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath) { }

        //lay chung thu khi biet so serial
        public Certificate GetCertFromSerial(string serial)
        {

            try
            {
                // The whole serial must match, case aside; no match gives null, and
                // query errors are rethrown unchanged.
                return Query.Where(c => c.SerialCert.ToUpper() == serial.ToUpper()).FirstOrDefault();
            }
            catch (Exception)
            {

                throw;
            }
        }

        //tim kiem chung thu dua tren to chuc cap phat va ma cong ty
        public IList<Certificate> LstCer(string OwnCA, int ComId, int pageIndex, int pageSize, out int totalRecord)
        {
            var cers = Query.Where(c => c.ComID == ComId);
            if (OwnCA != null && OwnCA.Trim() != string.Empty)
            {
                cers = cers.Where(c => c.OwnCA.ToUpper().Contains(OwnCA.ToUpper().Trim()));
            }
             cers = cers.OrderByDescending(c => c.id);
             // totalRecord counts every filtered row before paging, and pageIndex is zero-based:
             // pageIndex 2 with pageSize 10 skips 20 rows and returns rows 21 to 30, newest id
             // first.
             totalRecord = cers.Count();
             return cers.Skip(pageIndex * pageSize)
            .Take(pageSize).ToList();
        }

    }
}
