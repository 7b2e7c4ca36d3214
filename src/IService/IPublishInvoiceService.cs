/*
 * Extends the Int32-keyed base service for PublishInvoice with lookups by company, pattern,
 * serial, status and number range. The results come back as entities, string lists or a
 * RegisterTemp.
 */
using EInvoice.Core.Domain;
using FX.Data;
using System;
using System.Collections.Generic;

namespace EInvoice.Core.IService
{
    public interface IPublishInvoiceService : IBaseService<PublishInvoice, Int32>
    {
        List<string> GetSerialByPatter(string name, int ComId);
        /// <summary>
        /// One overload filters by an int status and the other takes no status.
        /// </summary>
        PublishInvoice CurrentPubInv(int idCom, string pattern, string serial, int status);
        PublishInvoice CurrentPubInv(int comId, string pattern, string Serial);
        RegisterTemp GetCurrentRegTemp(int comId, string pattern, string Serial);
        string GetInvName(int comId, string pattern, string serial);
        List<string> LstByPattern(int comId, int status);
        /// <summary>
        /// status defaults to 0 when omitted.
        /// </summary>
        List<string> LstBySerial(int comId, string pattern, int status = 0);
        IList<PublishInvoice> GetPubOfReg(int regID, int ComId);
        IList<PublishInvoice> GetPublishedPub(int cateID, int ComId);
        /// <summary>
        /// Looks up a single entry by pattern, serial and a decimal fromNo to toNo range.
        /// </summary>
        PublishInvoice GetPub(int comID, string invPattern, decimal fromNo, decimal toNo, string invSerial);
        /// <summary>
        /// GetbyPattern and PublishByPattern share a signature, with status as a params int array.
        /// </summary>
        IList<PublishInvoice> GetbyPattern(int ComID, string invPattern, params int[] status);
        IList<PublishInvoice> PublishByPattern(int ComID, string invPattern, params int[] status);

        IList<PublishInvoice> SeachPubInvInfo(string Pattern, string Serial, DateTime? DateFrom, DateTime? DateTo, int ComId, int pageIndex, int pageSize, out int recordItem);


    }
}
