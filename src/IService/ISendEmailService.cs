/*
 * Extends the Int32-keyed base service for SendMail with a paged mail search and a lookup by token
 * string.
 */
using EInvoice.Core.Domain;
using FX.Data;
using System;
using System.Collections.Generic;

namespace EInvoice.Core.IService
{
    public interface ISendEmailService : IBaseService<SendMail, Int32>
    {
        IList<SendMail> SearchByMail(int ComId, string Subject, DateTime? FromDate, DateTime? ToDate, int Status, string EmailTo, int pageIndex, int pageSize, out int totalRecords);
        /// <summary>
        /// Returns a single SendMail for a token string.
        /// </summary>
        SendMail searchByTokenString(string tokenString);
    }
}
