/*
 * Declares report builders that each return a string for a company and period. The detail and
 * launch reports are paged and fill out totalRecords.
 */
using System;

namespace EInvoice.Core.IService
{
    public interface IReportService
    {
        /// <summary>
        /// Takes the requested quarter and year plus a separate current quarter value, and
        /// ReportByArisingDate has the same signature.
        /// </summary>
        string Report(int comId, int quarter, int year, int currentquater);
        string ReportByArisingDate(int comId, int quarter, int year,int currentquater);
        /// <summary>
        /// The month reports take a current month value alongside the requested month.
        /// </summary>
        string ReportUserMonth(int comId, int month, int year, int currentMonth);
        string ReportMonth(int comId, int month, int year, int curentMonth);
        string ReportDetail(int comId, string Pattern, string Serial, int Status, string ImportReport, DateTime? FromDate, DateTime? ToDate, int pageIndex, int pageSize, out int totalRecords);
        string ReportLaunch(int comId, string Pattern, string Serial, Decimal InvNo, string CreateBy, string PublishBy, DateTime? PublishDate, string ImportReport, int pageIndex, int pageSize, out int totalRecords);
        string ReportQuarter(int comId, int quarter, int year, int curentquarter);
    }
}
