/*
 * Combines BusinessLog storage, inherited from the int-keyed base service, with FileInfo listing
 * from a folderPath and methods that write logs.
 */
using System;
using System.IO;
using System.Collections.Generic;
using EInvoice.Core.Domain;
using FX.Data;

namespace EInvoice.Core.IService
{
    public interface ILogSystemService : IBaseService<BusinessLog, int>
    {
        /// <summary>
        /// Both GetbyDate methods return FileInfo entries from folderPath, one for a given DateMod
        /// and one with no date argument.
        /// </summary>
        IList<FileInfo> GetbyDateMod(DateTime DateMod, string folderPath);
        IList<FileInfo> GetbyDateNow(string folderPath);
        /// <summary>
        /// One overload takes the fields of a single invoice one by one, while the other takes a
        /// pattern, a serial and a list of invoices.
        /// </summary>
        void WriteLogCancel(int comID, string username, string pattern, string serial, string noData, DateTime PublishDate, decimal Amount, string CusName, string CusAddress, string CusCode, string CusTaxCode, BusinessLogType type);
        void WriteLogCancel(int comID, string username, string pattern, string serial, IList<IInvoice> invoices);
        /// <summary>
        /// Takes pairs of old and new pattern, serial, number, publish date and amount, plus the
        /// new customer fields and a BusinessLogType.
        /// </summary>
        void WriteLogReplaceAdjust(int comID, string oldPattern, string oldSerial, decimal oldNo, DateTime oldPublishDate, decimal oldAmount,
            string newPattern, string newSerial, decimal newNo, DateTime newPublishDate, decimal newAmount, string newCusName, string CusAddress,
            string CusCode, string CusTaxCode, string username, BusinessLogType type);

        /// <summary>
        /// fromDate and toDate are nullable.
        /// </summary>
        IList<BusinessLog> getByDate(int ComID,string username, DateTime? fromDate, DateTime? toDate, BusinessLogType type);
    }
}
