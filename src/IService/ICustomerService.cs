/*
 * Customer operations: lookups by name and code, by id, by username and by code within a company,
 * plus an email lookup by customer code. Create, update and delete also handle the customer's
 * login account and certificate, and report a message through an out string.
 */
using System.Collections.Generic;
using FX.Data;
using EInvoice.Core.Domain;

namespace EInvoice.Core.IService
{
    public interface ICustomerService : IBaseService<Customer, int>
    {
        IList<Customer> SearchByNameCode(string CusName, string Code, int company, int pageIndex, int pageSize, out int totalRecord);
        Customer SearchID(int id, int Comid);
        Customer SearchUserName(string username, int ComId);
        string Email(string codecus);
        Customer SearchCusCode(string cusCode, int comID);
        bool CreateCus(Customer Cus, Certificate Cer, int Comid, out string ErrorMessage);
        bool UpdateCus(Customer Cus, Certificate Cer, int Comid, out string ErrorMessage);
        bool DeleteCus(int id, out string ErrorMessage);
    }
}
