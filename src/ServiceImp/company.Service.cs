/*
 * Company records and their user accounts. The lookups match by name substring, exact tax code or
 * exact site domain. DeleteCom refuses when the company is missing or when SQLCommon.CheckTranCom
 * counts rows for it, and otherwise deletes it. CreateAccCom and UpdateAccCom call the identity
 * manager inside a SecurityTransaction. They roll back when the returned error flag is set and
 * commit otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FX.Data;
using NHibernate.Cfg;
using NHibernate;
using EInvoice.Core.IService;
using EInvoice.Core.Domain;
using FX.Utils;
using IdentityManagement.IService;
using FX.Context;

namespace EInvoice.Core.ServiceImp
{
    public class CompanyService : BaseService<Company, int>, ICompanyService
    {
        public CompanyService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        { }

        public IList<Company> SearhByName(string ComName, int pageIndex, int pageSize, out int totalRecords)
        {
            // Contains is a substring match, so a short ComName matches every company name
            // containing it. The total is counted before paging, and a pageSize of 0 or less
            // returns every match.
            IQueryable<Company> Query = this.Query.Where(p => p.Name.Contains(ComName));
            totalRecords = Query.Count();

            if (pageSize > 0)
                return Query.Skip(pageIndex * pageSize).Take(pageSize).ToList<Company>();
            else
                return Query.ToList<Company>();
        }
        public Company SearhByTaxcode(string ComTaxCode)
        {
            IQueryable<Company> Query = this.Query.Where(p => p.TaxCode == ComTaxCode);
            // Returns null when no company has that tax code; duplicates give whichever row comes
            // first.
            return Query.FirstOrDefault<Company>();
        }

        public Company GetByDomain(string sitedomain)
        {
            IQueryable<Company> Query = this.Query.Where(p => p.SiteDomain == sitedomain);
            return Query.FirstOrDefault<Company>();
        }

        public bool DeleteCom(int id, out string ErrorMessage)
        {
            Company com = this.Get(id);
            // A missing company returns false with a message before any SQL runs.
            if (com == null)
            {
                ErrorMessage = "Không tồn tại doanh nghiệp";
                return false;
            }
            // CheckTranCom returns a Transtotal column read as Int32; any count above zero blocks
            // the deletion.
            var query = this.Session.CreateSQLQuery(SQLCommon.CheckTranCom)
                .AddScalar("Transtotal", NHibernateUtil.Int32);
            query.SetInt32("CompanyId", id);
            int count = query.UniqueResult<int>();

            if (count > 0)
            {
                ErrorMessage = "Doanh nghiệp đã sinh bảng kê";
                return false;
            }
            try
            {
                this.First();
                this.Delete(id);
                ErrorMessage = "";
                return true;
            }
            catch (Exception ex)
            {
                ErrorMessage = "Có lỗi hệ thống";
                // On an exception the base RollBack runs and false is returned with a generic
                // message.
                this.RollBack();
                return false;
            }
        }

        public bool CreateAccCom(user NUser, string[] AssignRoles, int ComId, out string ErrorMessage)
        {
            error rt;
            FX.Context.SecurityTransaction tran=new SecurityTransaction();
            try
            {
                var usr = tran.BeginTransaction();
                usr._CreateUser(NUser, AssignRoles, ComId, out rt);
                // rt carries the outcome: when rt.error is set, rt.code becomes ErrorMessage and
                // the transaction is rolled back instead of committed.
                if (rt.error)
                {
                    ErrorMessage = rt.code;
                    tran.RollBack();
                    return false;
                }
                tran.Commit();
                ErrorMessage = "";
                return true;
            }
            catch (Exception ex)
            {
                ErrorMessage = "Có lỗi hệ thống";
                return false;
            }
        }

        public bool UpdateAccCom(user OUser, string[] AssignRoles, int ComId, out string ErrorMessage)
        {
            error rt;
            FX.Context.SecurityTransaction tran = new SecurityTransaction();
            try
            {
                var usr = tran.BeginTransaction();
                usr._UpdateUser(OUser, "", AssignRoles, false, ComId, "", out rt);
                // The same error-flag rule as CreateAccCom decides between rollback and commit.
                if (rt.error)
                {
                    ErrorMessage = rt.code;
                    tran.RollBack();
                    return false;
                }
                tran.Commit();
                ErrorMessage = "";
                return true;
            }
            catch (Exception ex)
            {
                ErrorMessage = "Có lỗi hệ thống";
                return false;
            }
        }
    }

}
