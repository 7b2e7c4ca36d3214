/*
 * Certificate lookups on BaseService. GetCertFromSerial returns the first certificate with a given
 * serial, or null. LstCer uses OwnCA to choose between two raw SQL statements from SQLCommon. It
 * maps each row onto Certificate by column alias, counts the full list and pages it in memory.
 */
using System.Collections.Generic;
using System.Linq;
using FX.Data;
using NHibernate.Cfg;
using NHibernate;
using EInvoice.Core.IService;
using EInvoice.Core.Domain;
using IdentityManagement.IService;
using FX.Utils;
using FX.Context;

namespace EInvoice.Core.ServiceImp
{
    public class CertificateService : BaseService<Certificate, int>, ICertificateService
    {
        public CertificateService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        { }

        public Certificate GetCertFromSerial(string serial)
        {
            // FirstOrDefault gives null when no serial matches; with duplicate serials and no
            // ordering, any one of them may be returned.
            Certificate cer = this.Query.Where(p => p.Serial == serial).FirstOrDefault();

            return cer;

        }

        public IList<Certificate> LstCer(string OwnCA,int ComId, int pageIndex, int pageSize, out int totalRecord)
        {
            // The existence check picks the SQL: a non-revoked certificate owned by OwnCA leads to
            // Certifykekhai, and none leads to Certifykekhai2.
            Certificate cer = this.Query.Where(p => p.OwnCA == OwnCA&&p.Revoked==false).FirstOrDefault();
            if (cer != null)
            {
                IQuery query = this.Session.CreateSQLQuery(SQLCommon.Certifykekhai);
                // AliasToBeanResultTransformer fills the Certificate properties whose names match
                // the SQL column aliases, so the statement's aliases must use those property
                // names.
                IList<Certificate> result = query.SetResultTransformer(new NHibernate.Transform.AliasToBeanResultTransformer(typeof(Certificate))).List<Certificate>();

                // totalRecord holds the full row count before any paging.
                totalRecord = result.Count;

                if (result != null)
                {
                    // Paging runs in memory after every row is loaded. For example, pageIndex 1
                    // with pageSize 20 returns rows 21 to 40, while a negative pageIndex or a
                    // pageSize of 0 or less returns the whole list.
                    if (pageIndex != null && pageIndex >= 0 && pageSize != null && pageSize > 0)
                    {
                        return result.Skip(pageIndex * pageSize).Take(pageSize).ToList<Certificate>();
                    }
                    totalRecord = result.Count;
                    return result;
                }
                else
                {
                    totalRecord = result.Count;
                    return result;
                }
            }
            else
            {

                // Same mapping, counting and paging as above, applied to the second statement.
                IQuery query = this.Session.CreateSQLQuery(SQLCommon.Certifykekhai2);
                IList<Certificate> result = query.SetResultTransformer(new NHibernate.Transform.AliasToBeanResultTransformer(typeof(Certificate))).List<Certificate>();

                totalRecord = result.Count;

                if (result != null)
                {
                    if (pageIndex != null && pageIndex >= 0 && pageSize != null && pageSize > 0)
                    {
                        return result.Skip(pageIndex * pageSize).Take(pageSize).ToList<Certificate>();
                    }
                    totalRecord = result.Count;
                    return result;
                }
                else
                {
                    totalRecord = result.Count;
                    return result;
                }
            }
        }
    }
}
