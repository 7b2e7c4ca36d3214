/*
 * Manages a company's customer records together with the login account each customer gets.
 * Customers are always looked up within one company (ComID), except the email lookup, which
 * matches on code alone. Create, update and delete each run inside one transaction opened through
 * the base service, so the account, customer and certificate writes commit or roll back together.
 * A new customer is given a configured or random password, which is then mailed to the customer
 * after the records are written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EInvoice.Core.IService;
using EInvoice.Core.Domain;
using FX.Core;
using FX.Data;
using System.Web.Security;
using IdentityManagement.Service;
using IdentityManagement.WebProviders;
using IdentityManagement.Domain;
using FX.Utils.EmailService;
namespace EInvoice.Core.ServiceImp
{
    /// <summary>
    /// Customer persistence keyed by int; Query, CreateNew, Save, Delete and the transaction calls
    /// all come from the base service.
    /// </summary>
    public class CustomerService : BaseService<Customer, int>, ICustomerService
    {        
        public CustomerService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        {
        }

        /// <summary>
        /// Paging is zero-based, because the query skips pageIndex * pageSize rows. The totalRecord
        /// it reports counts only the rows seen so far plus a short look-ahead, not every match.
        /// </summary>
        public IList<Customer> SearchByNameCode(String CusName, String Code, int company, int pageIndex, int pageSize, out int totalRecord)
        {

            var Rs = from c in this.Query
                     where c.ComID == company
                     select c;
            // Name and code filters apply only when non-blank, and each one is a case-insensitive
            // substring match on the trimmed term.
            if ((CusName != null) && (CusName.Trim() != String.Empty))
            {
                // Long search names are cut to 200 characters before they are matched.
                CusName = CusName.Length > 200 ? CusName.Substring(0, 200) : CusName;
                Rs = Rs.Where(c => c.Name.ToUpper().Contains(CusName.ToUpper().Trim()));
            }
            if ((Code != null) && (Code.Trim() != String.Empty))
            {
                Rs = Rs.Where(c => c.Code.ToUpper().Contains(Code.ToUpper().Trim()));
            }
            // Newest ids come first, which gives Skip/Take a stable order.
            Rs = Rs.OrderByDescending(c => c.id);
            if (pageSize > 0)
            {
                // Look-ahead pages: index 0 reads 4, index 1 reads 3, and later pages read 2.
                // Example: pageIndex 0, pageSize 10, 57 matches: 41 rows are fetched, totalRecord
                // is 41 and 10 rows are returned.
                int maxPage = pageIndex <= 1 ? 4 - pageIndex : 2;
                var ListTruocMax = Rs.Skip(pageIndex * pageSize).Take(pageSize * maxPage + 1).ToList();
                totalRecord = (pageIndex * pageSize + ListTruocMax.Count);
                return ListTruocMax.Take(pageSize).ToList();
            }
            else
            {
                // A pageSize of zero or less returns every match, and totalRecord is then exact.
                var ListTruocMax = Rs.ToList();
                totalRecord = ListTruocMax.Count();
                return ListTruocMax;
            }
        }

        public Customer SearchID(int id, int Comid)
        {
            return (from cus in Query where cus.id == id && cus.ComID == Comid select cus).FirstOrDefault();
        }

        public Customer SearchUserName(string username, int ComId)
        {
            return (from a in Query where a.AccountName.Equals(username.Trim()) && a.ComID == ComId select a).FirstOrDefault();
        }

        /// <summary>
        /// get mail cus
        /// </summary>
        public string Email(string codecus)
        {
            try
            {
                // If no customer has this code, FirstOrDefault yields null and the exception is
                // caught. The method then returns an empty string instead of throwing.
                return (from cus in Query where cus.Code.Equals(codecus) select cus).FirstOrDefault().Email;
            }
            catch (Exception)
            {
                return "";
            }

        }

        public Customer SearchCusCode(string cusCode, int comID)
        {
            return Query.Where(c => c.Code == cusCode && c.ComID == comID).FirstOrDefault();
        }

        public bool CreateCus(Customer Cus, Certificate Cer, int Comid, out string ErrorMessage)
        {
            ErrorMessage = "";
            // The company comes from the ambient EInvoice context, so this must run where a
            // current company is set.
            Company currentCompany = (FXContext.Current as EInvoiceContext).CurrentCompany;
            string DefaultPass = "";
            // The company config key SetDefaultCusPass, when present, gives every new customer the
            // same password; otherwise an 8-character random one is generated.
            if (currentCompany.Config.Keys.Contains("SetDefaultCusPass"))
                DefaultPass = currentCompany.Config["SetDefaultCusPass"];
            else
                DefaultPass = RBACMembershipProvider.CreateRandomPassword(8);
            IRBACMembershipProvider rbacProvider = IoC.Resolve<IRBACMembershipProvider>();
            base.BeginTran();
            try
            {
                IuserService userService = IoC.Resolve<IuserService>();
                // The account is looked up by username within the group named after the customer's
                // company id. A match stops creation before anything is written.
                user u = userService.Query.Where(o => o.username == Cus.AccountName && o.GroupName == Cus.ComID.ToString()).FirstOrDefault();
                if (u != null)
                {
                    ErrorMessage = "Tài khoản có trong hệ thống";
                    base.RolbackTran();
                    return false;
                }
                // Customer codes must be unique per company.
                var cusdup = (from cus in Query where cus.Code == Cus.Code && cus.ComID == Cus.ComID select cus);
                if (cusdup.Count() != 0)
                {
                    ErrorMessage = "Mã khách hàng có trong hệ thống";
                    base.RolbackTran();
                    return false;
                }
                u = new user();
                IuserService memProvider = IoC.Resolve<IuserService>();
                u.username = Cus.AccountName;
                // The password is stored as an MD5 hash through FormsAuthentication, and the salt
                // and format fields record that scheme.
                u.password = FormsAuthentication.HashPasswordForStoringInConfigFile(DefaultPass, "MD5");
                u.email = Cus.Email;
                u.IsApproved = true;
                u.GroupName = Comid.ToString();
                u.PasswordSalt = "MD5";
                u.PasswordFormat = 1;

                u.ApplicationList = new List<Applications>();

                IApplicationsService appService = IoC.Resolve<IApplicationsService>();
                Applications app = appService.GetByName("EInvoice");
                // The account is linked to the application registered as "EInvoice".
                u.ApplicationList.Add(app);

                // The account is written before the customer, both inside the same open
                // transaction.
                memProvider.CreateNew(u);
                if (u != null)
                    CreateNew(Cus);
                else
                {
                    ErrorMessage = "Không tạo được khách hàng";
                    return false;
                }
                if (Cer.SerialCert != null && Cer.SerialCert.Trim() != String.Empty)
                {
                    ICertificateService CerService = IoC.Resolve<ICertificateService>();
                    // The existing-certificate check compares against the customer's SerialCert,
                    // case-insensitively, within the company. Only when nothing matches is the
                    // passed certificate saved, stamped with Comid.
                    var c = from a in CerService.Query where a.SerialCert.ToUpper() == Cus.SerialCert.ToUpper() && a.ComID == Comid select a;
                    if (c.Count() == 0)
                    {
                        Cer.ComID = Comid;
                        CerService.CreateNew(Cer);
                    }
                }
                // gui mail
                try
                {
                    // The welcome mail fills the RegisterCustomer template with the customer name,
                    // username and plain password. Its sender is the company's LabelMail config
                    // value or a fixed fallback.
                    if (!string.IsNullOrEmpty(Cus.Email))
                    {
                        var email = IoC.Resolve<IEmailService>();
                        Dictionary<string, string> subject = new Dictionary<string, string>(1);
                        subject.Add("$subject", "");
                        Dictionary<string, string> body = new Dictionary<string, string>(3);
                        body.Add("$cusname", Cus.Name);
                        body.Add("$username", u.username);
                        body.Add("$password", DefaultPass);
                        string LabelMail = currentCompany.Config.ContainsKey("LabelMail") ? currentCompany.Config["LabelMail"] : "noreply@mailer.example";
                        email.ProcessEmail(LabelMail, Cus.Email, "RegisterCustomer", subject, body);
                    }
                }
                catch (Exception ex)
                { }
                base.CommitTran();
                return true;
            }
            catch (Exception ex)
            {
                base.RolbackTran();
                ErrorMessage = ex.Message;
                return false;
            }
        }

        public bool UpdateCus(Customer Cus, Certificate Cer, int Comid, out string ErrorMessage)
        {
            base.BeginTran();
            try
            {
                ErrorMessage = "";
                IRBACMembershipProvider rbacProvider = IoC.Resolve<IRBACMembershipProvider>();
                // The account is fetched through the membership provider by AccountName. Only the
                // email is synced, and only when it differs.
                user u = rbacProvider.GetUser(Cus.AccountName, true);
                if (u.email != Cus.Email)
                {
                    u.email = Cus.Email;
                    rbacProvider.UpdateUser(u);
                }
                if (Cer.SerialCert != null && Cer.SerialCert.Trim() != String.Empty)
                {
                    ICertificateService CerService = IoC.Resolve<ICertificateService>();
                    // This check matches the serial exactly, unlike the case-insensitive one used
                    // on create.
                    var c = from a in CerService.Query where a.SerialCert == Cus.SerialCert && a.ComID == Comid select a;
                    if (c.Count() == 0)
                    {
                        Cer.ComID = Comid;
                        CerService.CreateNew(Cer);
                    }
                }
                else
                {
                    // A blank certificate serial resets the customer's CusType to 0 before saving.
                    Cus.CusType = 0;
                }

                Save(Cus);
                base.CommitTran();
                return true;
            }
            catch (Exception ex)
            {
                base.RolbackTran();
                ErrorMessage = ex.Message;
                return false;
            }
        }

        public bool DeleteCus(int id, out string ErrorMessage)
        {
            base.BeginTran();
            try
            {
                ErrorMessage = "";
                // The account is found by the customer's AccountName within the group named after
                // its ComID. It is deleted before the customer row, in the same transaction.
                Customer model = Getbykey(id);
                IuserService rbacService = IoC.Resolve<IuserService>();
                user deleteUser = rbacService.Query.Where(u => u.username == model.AccountName && u.GroupName == model.ComID.ToString()).FirstOrDefault();
                rbacService.Delete(deleteUser);
                Delete(model);
                base.CommitTran();
                return true;
            }
            catch (Exception ex)
            {
                base.RolbackTran();
                ErrorMessage = ex.Message;
                return false;
            }
        }
    }
}
