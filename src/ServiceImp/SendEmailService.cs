/*
 * Query service over SendMail records. It offers a filtered, paged search limited to one company
 * and a lookup by token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using FX.Data;
using EInvoice.Core;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;

namespace EInvoice.Core.ServiceImp
{
    public class SendEmailService : BaseService<SendMail, int>, EInvoice.Core.IService.ISendEmailService
    {
        public SendEmailService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        {
        }
        public IList<SendMail> SearchByMail(int ComId,string Subject, DateTime? FromDate, DateTime? ToDate, int Status, string EmailTo, int pageIndex, int pageSize, out int totalRecords)
        {
            

            // Company scoping compares GroupName with the company id as text.
            var qr = from s in Query
                     where s.GroupName == ComId.ToString()
                     select s;

            if (FromDate.HasValue) qr = qr.Where(s => s.SendedDate >= FromDate.Value);
            // The upper bound covers the whole ToDate day up to the next midnight.
            if (ToDate.HasValue) qr = qr.Where(s => s.SendedDate < ToDate.Value.AddDays(1));
            // A negative Status turns off the status filter.
            if (Status >= 0) qr = qr.Where(s => s.Status == Status);

            if (!string.IsNullOrWhiteSpace(Subject)) qr = qr.Where(s => s.Subject.Contains(Subject));
            if (!string.IsNullOrWhiteSpace(EmailTo)) qr = qr.Where(s => s.Email.Contains(EmailTo));

            qr = qr.OrderByDescending(s => s.id);

            if (pageSize > 0)
            {
                // Rows are not counted. Instead, a few pages ahead are fetched: pageQueryNum is 4
                // at index 0, 3 at index 1 and 2 after that. With pageIndex 0 and pageSize 20, up
                // to 81 rows are read, so totalRecords is at most 81, and 81 means more rows
                // exist.
                int pageQueryNum = pageIndex <= 1 ? 4 - pageIndex : 2;
                List<SendMail> tempEntities = qr.Skip(pageIndex * pageSize).Take(pageSize * pageQueryNum + 1).ToList();
                totalRecords = pageIndex * pageSize + tempEntities.Count;
                return tempEntities.Take(pageSize).ToList();
            }
            else
            {
                List<SendMail> tempEntities = qr.ToList();
                totalRecords = tempEntities.Count;
                return tempEntities;
            }
        }

        public SendMail searchByTokenString(String tokenString)
        {
            var qr = Query.Where(inv => inv.InvToken.Equals(tokenString));
            // Returns the first matching record, or null when none matches.
            return  qr.FirstOrDefault();
        }
    }
}
