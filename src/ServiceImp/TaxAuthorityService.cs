/*
 * Searches tax authorities by name, one page at a time. It also reports how many records match in
 * total, counted before paging.
 */
namespace EInvoice.Core.ServiceImp
{
    using EInvoice.Core.Domain;
    using EInvoice.Core.IService;
    using FX.Data;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class TaxAuthorityService : BaseService<TaxAuthority, string>, ITaxAuthorityService, IBaseService<TaxAuthority, string>
    {
        public TaxAuthorityService(string sessionFactoryConfigPath) : base(sessionFactoryConfigPath)
        {
        }

        public IList<TaxAuthority> SearchByName(string TaxName, int pageIndex, int pageSize, out int totalRecords)
        {
            IQueryable<TaxAuthority> source = base.Query;
            // A null or empty TaxName returns every authority. Otherwise both sides are
            // upper-cased, so the match ignores case.
            if ((TaxName != string.Empty) && (TaxName != null))
            {
                source = from tax in source
                    where tax.Name.ToUpper().Contains(TaxName.ToUpper().Trim())
                    select tax;
            }
            totalRecords = source.Count<TaxAuthority>();
            // pageIndex starts at zero: with pageIndex 2 and pageSize 10 it skips 20 records and
            // returns matches 21 to 30. A negative pageIndex returns every match.
            if (pageIndex >= 0)
            {
                return source.Skip<TaxAuthority>(pageIndex * pageSize).Take<TaxAuthority>(pageSize).ToList<TaxAuthority>();
            }
            return source.ToList<TaxAuthority>();
        }
    }
}
