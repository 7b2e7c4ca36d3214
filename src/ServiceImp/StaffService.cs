using System;
using System.Collections.Generic;
using System.Linq;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using FX.Data;

namespace EInvoice.Core.ServiceImp
{
    public class StaffService : BaseService<Staff, int>, IStaffService
    {
        public StaffService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        {
        }

        public IList<Staff> SearchByName(string StaffName, string division, string account, int company, int pageIndex, int pageSize, out int totalRecord)
        {
            var Rs = from s in Query
                     where s.ComID == company
                     select s;
            if (!string.IsNullOrWhiteSpace(StaffName))
                Rs = Rs.Where(s => s.FullName.ToUpper().Contains(StaffName.Trim().ToUpper()));
            if (!string.IsNullOrWhiteSpace(division))
                Rs = Rs.Where(s => s.Division.ToUpper().Contains(division.Trim().ToUpper()));
            if (!string.IsNullOrWhiteSpace(account))
                Rs = Rs.Where(s => s.AccountName.ToUpper().Contains(account.Trim().ToUpper()));
            Rs = Rs.OrderByDescending(s => s.ID);
            totalRecord = Rs.Count();
            if (pageSize > 0)
                return Rs.Skip(pageIndex * pageSize).Take(pageSize).ToList();
            return Rs.ToList();
        }

        public Staff SearchByAccountName(string AccountName, int company)
        {
            return Query.Where(s => s.AccountName == AccountName && s.ComID == company).FirstOrDefault();
        }

        public bool CreateStaff(Staff sta, int Comid, out string ErrorMessage)
        {
            ErrorMessage = "";
            try
            {
                if (!string.IsNullOrEmpty(sta.AccountName) && SearchByAccountName(sta.AccountName, Comid) != null)
                {
                    ErrorMessage = "Tài khoản nhân viên có trong hệ thống";
                    return false;
                }
                sta.ComID = Comid;
                CreateNew(sta);
                CommitChanges();
                return true;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                return false;
            }
        }

        public bool DeleteStaff(int id, out string ErrorMessage)
        {
            ErrorMessage = "";
            try
            {
                Staff model = Getbykey(id);
                if (model == null)
                {
                    ErrorMessage = "Không tìm thấy nhân viên";
                    return false;
                }
                Delete(model);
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
