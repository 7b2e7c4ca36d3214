/*
 * Customer records and the login accounts tied to them. Lookups are scoped to a company, except
 * Email, and go through either the base LINQ Query or QueryOver. CreateCus first checks that the
 * username, the customer code and any certificate serial are unused. Inside a SecurityTransaction
 * it then creates the customer, a user with role "115" and, when Cer.Id is non-zero, the
 * certificate, committing only when the identity manager reports no error. UpdateCus updates the
 * customer and user in the same way and creates, updates or deletes the certificate by CusCode,
 * while DeleteCus removes the user account before the customer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FX.Data;
using NHibernate.Cfg;
using NHibernate;
using EInvoice.Core.IService;
using EInvoice.Core.Domain;
using IdentityManagement.IService;
using FX.Context;

namespace EInvoice.Core.ServiceImp
{
    public partial class CustomerService : BaseService<Customer, int>, ICustomerService
    {
        public CustomerService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        { }
        /// <summary>
        /// Name and code are substring filters that are skipped when empty. pageIndex is
        /// zero-based, e.g. pageIndex 1 with pageSize 15 returns matches 16 to 30, and totalRecords
        /// counts all matches.
        /// </summary>
        public IList<Customer> SearchByNameCode(string CusName, string CusCode, int company, int pageIndex, int pageSize, out int totalRecords)
        {
             IQueryable<Customer> query = this.Query.Where(p => p.ComID == company);
            if(!string.IsNullOrEmpty(CusName))
                query = query.Where(p => p.Name.Contains(CusName));
            if(!string.IsNullOrEmpty(CusCode))
                query = query.Where(p => p.Code.Contains(CusCode));
            totalRecords = query.Count();
            return query.Skip(pageIndex * pageSize).Take(pageSize).ToList<Customer>();
        }

        public Customer SearchID(int id, int Comid)
        {
            IQueryOver<Customer, Customer> qo = this.Session.QueryOver<Customer>();
            // QueryOver restrictions accumulate on qo, so both conditions apply even though the
            // returned builder is discarded; null is returned when nothing matches.
            qo.Where(m => m.id == id).And(m => m.ComID == Comid);
            Customer item=qo.List().FirstOrDefault();
            return item;
        }

        public Customer SearchUserName(string username, int ComId)
        {
            IQueryOver<Customer, Customer> qo = this.Session.QueryOver<Customer>();
            qo.Where(m => m.username == username).And(m => m.ComID == ComId);
            return qo.List().FirstOrDefault();
        }

        public string Email(string codecus)
        {
            // The code is looked up across every company, and the first matching customer's email
            // is returned, or null when none matches.
            Customer cus = this.Query.Where(p => p.Code == codecus).FirstOrDefault();
            if (cus != null)
            {
                return cus.Email;
            }
            else
            {
                return null;
            }
        }

        public Customer SearchCusCode(string cusCode, int comID)
        {
            IQueryOver<Customer, Customer> qo = this.Session.QueryOver<Customer>();
            // The && inside one Where becomes a single AND restriction on code and company.
            qo.Where(m => m.Code == cusCode&&m.ComID==comID);
            return qo.List().FirstOrDefault();
        }

        public bool CreateCus(Customer Cus, Certificate Cer, int Comid, out string ErrorMessage)
        { 
            try
            {
                FX.Context.SecurityTransaction tran = new SecurityTransaction();

                // A UserId above zero means the username already exists in this company's user
                // context, and the call fails before anything is written.
                var user=SecurityManagement.GetUsernameContext(Comid)._GetUser(Cus.username);
                if (user.UserId > 0)
                {
                    ErrorMessage = "Tên đăng nhập đã tồn tại";
                    return false;
                }
                // Customer codes must be unique within the company.
                var _cus = this.SearchCusCode(Cus.Code, Comid);
                if (_cus != null)
                {
                    ErrorMessage = "Mã KH đã tồn tại";
                    return false;
                }
                // The serial check runs only when Cer.Serial is non-empty; a null Cer throws here,
                // and the catch turns that into false.
                if(!string.IsNullOrEmpty(Cer.Serial))
                {

                var cer = _dictionaryservice.Query.Where(p => p.Serial == Cer.Serial).FirstOrDefault();
                if (cer != null)
                {
                    ErrorMessage = "Số của chứng thư số đã tồn tại";
                    return false;
                }
                }
                
                // DeliverMethod 0 corresponds to DeliverMethod.Email.
                Cus.DeliverMethod = 0;

                // Writes begin only after every check has passed, so a rejected request changes
                // nothing.
                tran.BeginTransaction();
                this.Create(Cus);

                IdentityManagement.Domain.user _user = new IdentityManagement.Domain.user();

                _user.username = Cus.username;
                // The initial password is generated from the username by
                // IdentityManagement.Common, and changePass marks the account as needing a
                // password change.
                _user.password = IdentityManagement.Common.CreateRandomPasswordForThisMonth(Cus.username);
                _user.ComID = Comid;
                _user.Email = Cus.Email;
                _user.status = 1;
                _user.LastPassChange = new DateTime(2012, 1, 1);
                _user.changePass = (int)IdentityManagement.Domain.UserChangePass.Need_Change_Pass;
                _user.LastDatePassChange = DateTime.Now;

                string[] AssignRoles = new string[1];
                AssignRoles[0]="115";
                error rt;

                var usr = SecurityManagement.GetUsernameContext(Comid)._CreateUser(_user, AssignRoles, Comid, out rt);

                // The certificate is created only when Cer.Id is non-zero, and this happens before
                // rt.error is examined.
                if (Cer.Id != 0)
                {
                    _dictionaryservice.Create(Cer);
                }
                // rt.error decides between rollback and commit, and on failure its code becomes
                // ErrorMessage.
                if (rt.error)
                {
                    ErrorMessage = rt.code;
                    tran.RollBack();
                    return false;
                }
                else
                {
                    tran.Commit();
                    ErrorMessage = "thiết lập khách hàng thành công";
                    return true;
                }

            }
            catch (Exception ex)
            {
                ErrorMessage = "thiết lập khách hàng thất bại";
                return false;
            }
        
        }

        /// <summary>
        /// No uniqueness checks run here. The customer is updated first, and then the user
        /// identified by Cus.UserId is updated with the same role, its username, email and company
        /// taken from Cus and Comid.
        /// </summary>
        public bool UpdateCus(Customer Cus, Certificate Cer, int Comid, out string ErrorMessage)
        {
            try
            {
                FX.Context.SecurityTransaction tran = new SecurityTransaction();

                tran.BeginTransaction();
                this.Update(Cus);
                user _user = new user();

                _user.username = Cus.username;
                _user.UserId = Cus.UserId;
                _user.ComID = Comid;
                _user.Email = Cus.Email; ;
                string[] AssignRoles = new string[1];
                AssignRoles[0] = "115";
                error rt;
                SecurityManagement.GetUsernameContext(Comid)._UpdateUser(_user, "", AssignRoles, true, Comid, "", out rt);

                // Certificate handling runs only when Cer is given. A non-zero length updates Cer
                // when a certificate with the same CusCode exists and creates it otherwise. A zero
                // length deletes Cer when such a certificate exists.
                if (Cer != null)
                {
                    if (Cer.length != 0)
                    {
                        Certificate Cer2 = _dictionaryservice.Query.Where(p => p.CusCode == Cer.CusCode).FirstOrDefault();
                        if (Cer2 != null)
                        {
                            _dictionaryservice.Update(Cer);
                        }
                        else
                        {
                            _dictionaryservice.Create(Cer);
                        }
                    }
                    else
                    {
                        Certificate Cer2 = _dictionaryservice.Query.Where(p => p.CusCode == Cer.CusCode).FirstOrDefault();
                        if (Cer2 != null)
                        {
                            _dictionaryservice.Delete(Cer);
                        }
                    }
                }
                // As in CreateCus, rt.error decides between rollback and commit.
                if (rt.error)
                {
                    ErrorMessage = rt.code;
                    tran.RollBack();
                    return false;
                }
                else
                {
                    tran.Commit();
                    ErrorMessage = "Cập nhật hồ sơ khách hàng thành công";
                    return true;
                }

            }
            catch (Exception ex)
            {
                ErrorMessage = "Cập nhật hồ sơ khách hàng thất bại";
                return false;
            }
        }

        /// <summary>
        /// Loads the customer and looks up its user by username in the customer's company. It
        /// deletes that user and then the customer. A missing customer or user returns false with a
        /// not-found message.
        /// </summary>
        public bool DeleteCus(int id, out string ErrorMessage)
        {
            try
            {
                Customer SearchCus = this.Get(id);
                if (SearchCus != null)
                {
                    var user=SecurityManagement.GetUsernameContext(SearchCus.ComID)._GetUser(SearchCus.username);
                    if (user != null)
                    {
                        error rt;
                        // When rt.error is set, the method returns before the customer row is
                        // deleted.
                        var usr = SecurityManagement.GetUsernameContext(SearchCus.ComID)._DeleteUser(user.UserId, out rt);
                        if (rt.error)
                        {
                            ErrorMessage = "Có lỗi hệ thống";
                            return false;
                        }
                        else
                        {
                            

                            Get(id);
                            First();
                            Delete(id);
                            ErrorMessage = "";
                            return true;
                        }
                    }
                    else
                    {
                        ErrorMessage = "Không tìm thấy khách hàng";
                        return false;
                    }
                }
                else
                {
                    ErrorMessage = "Không tìm thấy khách hàng";
                    return false;
                }

            }

            catch (Exception ex)
            {
                // Any exception returns false with a generic deletion-failed message.
                ErrorMessage = "Xoá khách hàng thất bại";
                return false;
            }
        }
    }

}
