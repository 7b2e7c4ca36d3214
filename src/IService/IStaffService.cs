/*
 * Extends the int-keyed base service for Staff with a paged search, an account lookup, and create
 * and delete calls that give an out ErrorMessage.
 */
using EInvoice.Core.Domain;
using FX.Data;
using System.Collections.Generic;

namespace EInvoice.Core.IService
{
    public interface IStaffService : IBaseService<Staff, int>
    {
        IList<Staff> SearchByName(string StaffName, string division, string account, int company, int pageIndex, int pageSize, out int totalRecord);
        Staff SearchByAccountName(string AccountName, int company);
        bool CreateStaff(Staff sta, int Comid, out string ErrorMessage);
        bool DeleteStaff(int id, out string ErrorMessage);
    }
}
