/*
 * Lists log files by their last write date and reads and writes BusinessLog audit rows for a
 * company. Cancellation, replacement and adjustment entries store their details as a small XML
 * string in Data. The type is checked against the pair each method allows, and other types are
 * saved with Type -1. Every writer logs exceptions through log4net and swallows them. The
 * single-entry writers only call CreateNew and don't commit. The list overload of WriteLogCancel
 * adds one row per invoice and then commits once.
 */
namespace EInvoice.Core.ServiceImp
{
    using EInvoice.Core.Domain;
    using EInvoice.Core.IService;
    using FX.Data;
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    public class LogSystemService : BaseService<BusinessLog, int>, ILogSystemService, IBaseService<BusinessLog, int>
    {
        public LogSystemService(string sessionFactoryConfigPath) : base(sessionFactoryConfigPath)
        {
        }

        /// <summary>
        /// Compares only the date part of each file's local last write time. A DateMod of 5 March
        /// 2014 at 15:00 matches a file written on 5 March 2014 at 00:01. GetFiles lists only the
        /// top-level folder and throws if the folder doesn't exist.
        /// </summary>
        public IList<FileInfo> GetbyDateMod(DateTime DateMod, string folderPath)
        {
            DirectoryInfo info = new DirectoryInfo(folderPath);
            return (from p in info.GetFiles()
                where ((p.LastWriteTime.Day == DateMod.Day) && (p.LastWriteTime.Month == DateMod.Month)) && (p.LastWriteTime.Year == DateMod.Year)
                select p).ToList<FileInfo>();
        }

        public IList<FileInfo> GetbyDateNow(string folderPath)
        {
            DirectoryInfo info = new DirectoryInfo(folderPath);
            // Keeps files written from midnight today up to now, so a file stamped in the future
            // is left out.
            return (from p in info.GetFiles() where (p.LastWriteTime >= DateTime.Today) && (p.LastWriteTime <= DateTime.Now) select p).ToList<FileInfo>();
        }

        public IList<BusinessLog> getByDate(int ComID, string username, DateTime? fromDate, DateTime? toDate, BusinessLogType type)
        {
            IQueryable<BusinessLog> query = base.Query.Where<BusinessLog>(p => (p.Comid == ComID) && (p.Type == ((int)type)));
            if (fromDate.HasValue)
            {
                // AddDays(-1) followed by AddHours(24) gives back fromDate itself. Because the
                // comparison is strict, an entry stamped exactly at fromDate is left out.
                DateTime time = fromDate.Value.AddDays(-1.0).AddHours(24.0);
                query = from p in query
                    where p.Datetime > time
                    select p;
            }
            if (toDate.HasValue)
            {
                // The upper bound is one day past toDate. With toDate at midnight on 5 March,
                // entries before midnight on 6 March are kept, so all of 5 March counts. Any time
                // part in toDate moves the bound by the same amount.
                DateTime time2 = toDate.Value.AddDays(1.0);
                query = from p in query
                    where p.Datetime < time2
                    select p;
            }
            // A username that is null or only whitespace applies no user filter; otherwise the
            // trimmed name is matched as a substring.
            if (!string.IsNullOrWhiteSpace(username))
            {
                query = from businesslog in query
                    where businesslog.UserName.Contains(username.Trim())
                    select businesslog;
            }
            // Newest entries come first, ordered by descending Id.
            return query.OrderByDescending<BusinessLog, int>(businesslog => businesslog.Id).ToList<BusinessLog>();
        }

        public void WriteLogCancel(int comID, string username, string pattern, string serial, string noData, DateTime PublishDate, decimal Amount, string CusName, string CusAddress, string CusCode, string CusTaxCode, BusinessLogType type)
        {
            try
            {
                // Customer name and address are wrapped in CDATA; the other values go into the XML
                // unescaped. PublishDate of DateTime.MinValue becomes an empty element, and Amount
                // is formatted with the current culture.
                BusinessLog log = new BusinessLog {
                    UserName = username,
                    Comid = comID,
                    Datetime = DateTime.Now,
                    Data = string.Format("<Log><Pattern>{0}</Pattern><Serial>{1}</Serial><NoData>{2}</NoData><PublishDate>{3}</PublishDate><Amount>{4}</Amount><CusName><![CDATA[{5}]]></CusName><CusAddress><![CDATA[{6}]]></CusAddress><CusCode>{7}</CusCode><CusTaxCode>{8}</CusTaxCode></Log>", new object[] { pattern, serial, noData, (PublishDate == DateTime.MinValue) ? "" : PublishDate.Date.ToString("dd/MM/yyyy"), Amount, CusName, CusAddress, CusCode, CusTaxCode })
                };
                if (type.Equals(BusinessLogType.Cancel) || type.Equals(BusinessLogType.CancelNo))
                {
                    log.Type = (int) type;
                }
                else
                {
                    // A row with a disallowed type is still saved, with Type -1, after an error is
                    // logged.
                    log.Type = (int)BusinessLogType.Unknow;
                    logger.Error("WriteLogCancel: BusinessLogType incorrect " + log.Data);
                }
                this.CreateNew(log);
            }
            catch (Exception exception)
            {
                // The caller gets no sign that the write failed.
                logger.Error("WriteLogCancel: ", exception);
            }
        }

        public void WriteLogCancel(int comID, string username, string pattern, string serial, IList<IInvoice> invoices)
        {
            try
            {
                foreach (IInvoice invoice in invoices)
                {
                    // Every invoice is logged as Cancel. Because this overload catches its own
                    // errors, one failed invoice doesn't stop the rest.
                    this.WriteLogCancel(comID, username, pattern, serial, invoice.No.ToString(), invoice.PublishDate, invoice.Amount, string.IsNullOrEmpty(invoice.CusName) ? invoice.Buyer : invoice.CusName, invoice.CusAddress, invoice.CusCode, invoice.CusTaxCode, BusinessLogType.Cancel);
                }
                // A single commit covers all rows added in the loop.
                base.CommitChanges();
            }
            catch (Exception exception)
            {
                logger.Error("WriteLogCancel: ", exception);
            }
        }

        public void WriteLogReplaceAdjust(int comID, string oldPattern, string oldSerial, decimal oldNo, DateTime oldPublishDate, decimal oldAmount, string newPattern, string newSerial, decimal newNo, DateTime newPublishDate, decimal newAmount, string newCusName, string CusAddress, string CusCode, string CusTaxCode, string username, BusinessLogType type)
        {
            try
            {
                BusinessLog log = new BusinessLog {
                    Comid = comID,
                    UserName = username,
                    Datetime = DateTime.Now
                };
                StringBuilder builder = new StringBuilder();
                // Unlike WriteLogCancel, the dates here have no MinValue check, so
                // DateTime.MinValue is written as 01/01/0001.
                builder.AppendFormat("<Log><OldPattern>{0}</OldPattern><OldSerial>{1}</OldSerial><OldNo>{2}</OldNo><OldPublishDate>{3}</OldPublishDate><OldAmount>{4}</OldAmount>", new object[] { oldPattern, oldSerial, oldNo, oldPublishDate.Date.ToString("dd/MM/yyyy"), oldAmount });
                builder.AppendFormat("<NewPattern>{0}</NewPattern><NewSerial>{1}</NewSerial><NewNo>{2}</NewNo><NewPublishDate>{3}</NewPublishDate><NewAmount>{4}</NewAmount><NewCusName><![CDATA[{5}]]></NewCusName><CusAddress><![CDATA[{6}]]></CusAddress><NewCusCode>{7}</NewCusCode><NewCusTaxCode>{8}</NewCusTaxCode></Log>", new object[] { newPattern, newSerial, newNo, newPublishDate.Date.ToString("dd/MM/yyyy"), newAmount, newCusName, CusAddress, CusCode, CusTaxCode });
                log.Data = builder.ToString();
                // Only Adjust and Replace are accepted here; any other type gets the same -1
                // handling as in WriteLogCancel.
                if (type.Equals(BusinessLogType.Adjust) || type.Equals(BusinessLogType.Replace))
                {
                    log.Type = (int) type;
                }
                else
                {
                    log.Type = (int)BusinessLogType.Unknow;
                    logger.Error("WriteLogReplaceAdjust: BusinessLogType incorrect " + log.Data);
                }
                this.CreateNew(log);
            }
            catch (Exception exception)
            {
                logger.Error("WriteLogReplaceAdjust: ", exception);
            }
        }


        private static readonly ILog logger = LogManager.GetLogger("LogSystemService");
    }
}
