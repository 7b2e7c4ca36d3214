/*
 * Implements company lookups and administration on top of BaseService with NHibernate LINQ
 * queries. Searches page through companies by name, match a tax code or match a site domain.
 * DeleteCom removes a company together with its membership account, configuration and menus, and
 * CreateAccCom and UpdateAccCom attach an administrator account to a company and record its user
 * name there. Each operation that changes data reports failure through a bool result and an
 * ErrorMessage out parameter instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FX.Data;
using FX.Utils;
using NHibernate;
using NHibernate.Criterion;
using System.Collections;
using System.Linq.Expressions;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using IdentityManagement.WebProviders;
using IdentityManagement.Domain;
using FX.Core;
using System.Web.Security;
using System.Data.SqlClient;
using System.Data;

namespace EInvoice.Core.ServiceImp
{
    public class CompanyService : BaseService<Company, int>, ICompanyService
    {


        public CompanyService(string sessionFactoryConfigPath) : base(sessionFactoryConfigPath) { }

        public IList<Company> SearhByName(string ComName, int pageIndex, int pageSize, out int totalRecords)
        {
            IQueryable<Company> query;
            if (ComName != null && ComName.Trim() != string.Empty)
            {
                // The match is case-insensitive and can fall anywhere in the name; a null or
                // all-blank name returns every company.
                query = Query.Where(c => c.Name.ToUpper().Contains(ComName.ToUpper()));
            }
            else
            {
                query = from c in Query
                       select c;
            }
            // Newest ids come first, and totalRecords counts all matches before paging. pageIndex
            // is zero-based, so pageIndex 2 with pageSize 10 skips 20 and takes 10, while a
            // negative pageIndex returns everything.
            query = query.OrderByDescending(com => com.id);
            totalRecords = query.Count();
            if (pageIndex >= 0)
            {
                return query.Skip(pageIndex * pageSize).Take(pageSize).ToList();
            }

            return query.ToList();
        }

        public Company SearhByTaxcode(string ComTaxCode)
        {
            IQueryable<Company> query;
            if (!string.IsNullOrEmpty(ComTaxCode) && ComTaxCode.Trim() != string.Empty)
            {
                // Exact match on TaxCode; a null or blank code returns null without querying.
                query = Query.Where(c => c.TaxCode.Equals(ComTaxCode));
            }
            else
            {
                return null;
            }
            return query.FirstOrDefault(); ;
        }
        public Company GetByDomain(string sitedomain)
        {
            string sdomain = "(" + sitedomain.Replace("http://", "").Replace("https://", "") + ")"; ;
            return Query.Where(p => p.Domain.Contains(sdomain) && p.Approved).FirstOrDefault();
        }
        public bool DeleteCom(int id, out string ErrorMessage)
        {
            ErrorMessage = "";
            ICompanyService cnp = IoC.Resolve<ICompanyService>();
            try
            {
                IRBACMembershipProvider acp = IoC.Resolve<IRBACMembershipProvider>();
                Company com = cnp.Getbykey(id);
                // A company flagged IsUsed is never deleted.
                if (com.IsUsed)
                {
                    ErrorMessage = "Đơn vị đang phát hành hóa đơn, không được phép xóa";
                    return false;
                }
                cnp.Delete(com);

                // The company is committed before its account, config and menus are removed.
                // Failures to delete the account or the menus still return true with only
                // ErrorMessage set, so callers must check both.
                cnp.CommitChanges();

                if (!string.IsNullOrEmpty(com.AccountName))
                {
                    if (!acp.DeleteUser(com.AccountName, true)) ErrorMessage = "Không xóa thành công tài khoản!";
                }
                //Delete config
                IMenusService menusService = FX.Core.IoC.Resolve<IMenusService>();
                IConfigService config = IoC.Resolve<IConfigService>();
                config.Delete(id);
                if (!menusService.Delete(id)) ErrorMessage = "Chưa xóa được menu của công ty!";
                
                return true;
            }
            catch (Exception ex)
            {
                ErrorMessage = "Lỗi hệ thống:" + ex.Message;
                return false;
            }
        }
        public bool CreateAccCom(user NUser, string[] AssignRoles, int ComId, out string ErrorMessage)
        {
            ErrorMessage = "";
            IRBACMembershipProvider acp = IoC.Resolve<IRBACMembershipProvider>();
            IRBACRoleProvider acr = IoC.Resolve<IRBACRoleProvider>();
            try
            {
                #region valid user
                // The role list must include exactly "Admin"; the array check is case-sensitive.
                if (AssignRoles == null || !AssignRoles.Contains("Admin"))
                {
                    ErrorMessage = "Phải chọn role Admin khi tạo tài khoản cho công ty";
                    return false;
                }
                #endregion

                string RetMsg = "";
                // The company id is passed as text; EInvoiceContext resolves a user's company by
                // parsing GroupName as an int.
                acp.CreateUser(NUser.username, NUser.password, NUser.email, NUser.PasswordQuestion, NUser.PasswordAnswer, NUser.IsApproved, NUser.userid, ComId.ToString(), out RetMsg);
                // Any provider message other than "Success" is returned as the error, and roles
                // and company are then left untouched.
                if (RetMsg != "Success")
                {
                    ErrorMessage = RetMsg;
                    return false;
                }
                acr.UpdateUsersToRoles(NUser.username, AssignRoles);
                ICompanyService cnp = FX.Core.IoC.Resolve<ICompanyService>();
                Company com = cnp.Getbykey(ComId);
                com.AccountName = NUser.username;
                this.Save(com);
                CommitChanges();

                return true;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                return false;
            }
        }

        public bool UpdateAccCom(user OUser, string[] AssignRoles, int ComId, out string ErrorMessage)
        {
            ErrorMessage = "";
            IRBACMembershipProvider acp = IoC.Resolve<IRBACMembershipProvider>();
            IRBACRoleProvider acr = IoC.Resolve<IRBACRoleProvider>();
            try
            {
                #region valid user
                if (AssignRoles == null || !AssignRoles.Contains("Admin"))
                {
                    ErrorMessage = "Phải chọn role Admin khi tạo tài khoản cho công ty";
                    return false;
                }

                #endregion
                // Same Admin rule as CreateAccCom, but here the existing user is updated instead
                // of created, and the company is read through this service itself.
                acp.UpdateUser(OUser);
                acr.UpdateUsersToRoles(OUser.username, AssignRoles);
                Company com = Getbykey(ComId);
                com.AccountName = OUser.username;
                Update(com);
                CommitChanges();
                return true;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                return false;
            }
        }


    }
}
