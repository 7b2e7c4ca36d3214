/*
 * Searches invoices by payment state and marks batches as paid or unpaid. SearchPayment filters
 * one company's invoices of a pattern, skipping deleted and rolled-back ones, and pages them with
 * the same read-ahead count as the conversion search. Each ConfirmPayment and UnConfirmPayment
 * overload splits its input into MAX_SECTION-sized chunks and runs one UPDATE per chunk inside a
 * single transaction, appending the given note to each invoice's Note. The id-based overloads go
 * through UpdatePayment, while the Fkey overload writes its SQL directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FX.Data;
using EInvoice.Core.Domain;
using log4net;
using System.Data;

namespace EInvoice.Core.IService
{
    public abstract partial class InvoiceBaseService<I> : BaseService<I, int>, EInvoice.Core.IService.IInvoiceService where I : EInvoice.Core.Domain.IInvoice
    {
        #region signed
        /// <summary>
        /// PaymentStatus is a params array: passing none keeps every payment state, and passing
        /// several keeps any of them. An explicit null array throws at its Length check.
        /// </summary>
        public virtual IList<IInvoice> SearchPayment(Int32 ComId,
                                                    String Pattern, String Serial, String CusName, String Buyer, String CusCode, DateTime? FromDate, DateTime? ToDate,
                                                    Int32 pageIndex, Int32 pageSize,
                                                    out Int32 totalRecords, params Payment[] PaymentStatus)
        {
            var filters = new
            {
                ComId = ComId,
                Pattern = Pattern,
                Serial = Serial,
                CusName = CusName,
                Buyer = Buyer,
                CusCode = CusCode,
                FromDate = FromDate,
                ToDate = ToDate,
                PaymentStatus = PaymentStatus,
            };

            // The excluded states differ from the conversion search: new, replaced and cancelled
            // invoices are listed here, and only Deleted, Delete and Rollbacked are left out.
            var queryFX = from inv in Query
                          where inv.ComID == filters.ComId && inv.Pattern == filters.Pattern
                              && inv.Status != InvoiceStatus.Deleted && inv.Status != InvoiceStatus.Delete && inv.Status != InvoiceStatus.Rollbacked
                          select new InvSearch
                          {
                              id = inv.id,
                              InvCateID = inv.InvCateID,
                              Pattern = inv.Pattern,
                              Serial = inv.Serial,
                              CreateDate = inv.CreateDate,
                              ComID = inv.ComID,
                              Status = inv.Status,
                              Type = inv.Type,
                              CusName = inv.CusName,
                              CusCode = inv.CusCode,
                              CusTaxCode = inv.CusTaxCode,
                              Fkey = inv.Fkey,
                              No = inv.No,
                              PublishDate = inv.PublishDate,
                              PaymentMethod = inv.PaymentMethod,
                              PaymentStatus = inv.PaymentStatus,
                              Converted = inv.Converted,
                              CusSignStatus = inv.CusSignStatus,
                              CreateBy = inv.CreateBy,
                              Buyer = inv.Buyer,
                              PublishBy = inv.PublishBy
                          };

            if (!string.IsNullOrWhiteSpace(filters.Serial))
                queryFX = queryFX.Where(inv => inv.Serial == filters.Serial);

            if (filters.FromDate.HasValue)
                queryFX = queryFX.Where(inv => inv.PublishDate >= filters.FromDate.Value);
            if (filters.ToDate.HasValue)
                queryFX = queryFX.Where(inv => inv.PublishDate < filters.ToDate.Value.AddDays(1));
            if (filters.PaymentStatus.Length > 0)
                queryFX = queryFX.Where(inv => filters.PaymentStatus.Contains(inv.PaymentStatus));

            // The customer name is matched case-insensitively through ToUpper and Buyer through
            // ToLower; both find the text anywhere in the field.
            if (!string.IsNullOrWhiteSpace(filters.CusName))
                queryFX = queryFX.Where(inv => inv.CusName.ToUpper().Contains(filters.CusName.ToUpper()));
            if (!string.IsNullOrWhiteSpace(filters.Buyer))
                queryFX = queryFX.Where(inv => inv.Buyer.ToLower().Contains(filters.Buyer.ToLower()));
            if (!string.IsNullOrWhiteSpace(filters.CusCode))
                queryFX = queryFX.Where(inv => inv.CusCode.Equals(filters.CusCode));

            queryFX = queryFX.OrderByDescending(inv => inv.No);

            IQueryable<IInvoice> result = queryFX;
            if (pageSize > 0)
            {
                // Same read-ahead as SearchByConvertStatus: pageIndex 0 takes up to 4 pages plus
                // one row. With pageSize 20, a full fetch of 81 rows reports totalRecords 81 while
                // only the first 20 are returned.
                Int32 fetchPages = pageIndex <= 1 ? 4 - pageIndex : 2;
                var ret = result.Skip(pageIndex * pageSize).Take(pageSize * fetchPages + 1).ToList();
                totalRecords = pageIndex * pageSize + ret.Count;
                return ret.Take(pageSize).ToList();
            }
            else
            {
                // A pageSize of 0 or less turns paging off, and totalRecords is then the exact
                // count.
                var ret = result.ToList();
                totalRecords = ret.Count;
                return ret;
            }
        }

        /// <summary>
        /// Marks the given invoices Paid and appends noteappends to their Note. No company or
        /// status check is made; the ids are used as given, and an empty list returns false.
        /// </summary>
        public bool ConfirmPayment(IList<IInvoice> lstInvoice, string noteappends = "")
        {
            if (lstInvoice.Count > 0)
            {
                Int32 SumIntVouchers = lstInvoice.Count;
                Int32 MaxSecsion = MAX_SECTION;//chia thanh 1000 records
                // Ceiling division into chunks: 2500 invoices with a section size of 1000 give 3
                // sections, the last holding 2500 % 1000 = 500 ids.
                Int32 total_Section = SumIntVouchers % MaxSecsion == 0 ? SumIntVouchers / MaxSecsion : (SumIntVouchers / MaxSecsion) + 1;
                Int32 sectionLastNo = SumIntVouchers % MaxSecsion;
                Int32[] ls_id = lstInvoice.Select(inv => inv.id).ToArray<Int32>();
                //update
                try
                {
                    BeginTran();
                    Int32[] sectionIds;
                    for (Int32 i = 0; i < total_Section; i++)
                    {
                        Int32 nIndex = i * MaxSecsion;
                        if (i == (total_Section - 1) && sectionLastNo != 0)
                        {
                            sectionIds = new Int32[sectionLastNo];
                            Array.Copy(ls_id, nIndex, sectionIds, 0, sectionLastNo);
                        }
                        else
                        {
                            sectionIds = new Int32[MaxSecsion];
                            Array.Copy(ls_id, nIndex, sectionIds, 0, MaxSecsion);
                        }
                        // Any false result undoes the chunks already written in this transaction.
                        if (!UpdatePayment(sectionIds, Payment.Paid, noteappends))
                        {
                            RolbackTran();
                            return false;
                        }
                    }
                    CommitTran();
                    return true;
                }
                catch (Exception ex)
                {
                    // Only the message is logged before the rollback; the caller gets false.
                    log.Error(ex.Message);
                    RolbackTran();
                    return false;
                }
            }
            else
                return false;
        }

        /// <summary>
        /// Same as the list overload but takes ids directly. Here BeginTran runs before the try, so
        /// an exception from it reaches the caller instead of being logged and turned into false.
        /// </summary>
        public bool ConfirmPayment(Int32[] ids, string noteappends)
        {
            if (ids.Length > 0)
            {
                Int32 SumIntVouchers = ids.Length;
                Int32 MaxSecsion = MAX_SECTION;//chia thanh 1000 records
                Int32 total_Section = SumIntVouchers % MaxSecsion == 0 ? SumIntVouchers / MaxSecsion : (SumIntVouchers / MaxSecsion) + 1;
                Int32 sectionLastNo = SumIntVouchers % MaxSecsion;

                BeginTran();
                try
                {
                    Int32[] sectionIds;
                    for (Int32 i = 0; i < (total_Section); i++)
                    {
                        Int32 nIndex = i * MaxSecsion;
                        if (i == (total_Section - 1) && sectionLastNo != 0)
                        {
                            sectionIds = new Int32[sectionLastNo];
                            Array.Copy(ids, nIndex, sectionIds, 0, sectionLastNo);
                        }
                        else
                        {
                            sectionIds = new Int32[MaxSecsion];
                            Array.Copy(ids, nIndex, sectionIds, 0, MaxSecsion);
                        }
                        if (!UpdatePayment(sectionIds, Payment.Paid, noteappends))
                        {
                            RolbackTran();
                            return false;
                        }
                    }
                    CommitTran();
                    return true;
                }
                catch (Exception ex)
                {
                    log.Error(ex.Message);
                    RolbackTran();
                    return false;
                }
            }
            else
                return false;
        }

        /// <summary>
        /// Works on Fkey values instead of ids and updates every row of the table whose fkey is
        /// listed, with no company or status filter.
        /// </summary>
        public virtual bool ConfirmPayment(string[] fkeys, string noteappends = "")
        {
            if (fkeys.Length > 0)
            {
                Int32 SumIntVouchers = fkeys.Length;
                Int32 MaxSecsion = MAX_SECTION;//chia thanh 1000 records
                try
                {
                    BeginTran();
                    Int32 i = 0;
                    while (i < SumIntVouchers)
                    {
                        // Shrinks the chunk for the tail. With 2500 keys and a size of 1000, the
                        // passes take 1000 keys, then 1000, then MaxSecsion becomes 500 and the
                        // last pass takes keys 2000 to 2499.
                        if (SumIntVouchers < i + MaxSecsion)
                        {
                            MaxSecsion = SumIntVouchers - i;
                        }
                        // Status and note are bound as parameters, and the current chunk of keys
                        // is passed as the _fkeys parameter.
                        String sql = "Update " + typeof(I).Name + " set PAYMENTSTATUS=:_paymentstatus, Note= Note || :_note  where fkey in (:_fkeys)";
                        ExcuteNonQuery(sql, true,
                            new SQLParam("_paymentstatus", (Int32)Payment.Paid),
                            new SQLParam("_note", noteappends),
                            new SQLParam("_fkeys", fkeys.Skip(i).Take(MaxSecsion).ToArray()));

                        // i advances by the chunk size, which may have shrunk, so the last pass
                        // ends exactly at SumIntVouchers.
                        i += MaxSecsion;
                    }
                    CommitTran();
                    return true;
                }
                catch (Exception ex)
                {
                    log.Error(ex.Message);
                    RolbackTran();
                    return false;
                }
            }
            else
                return false;
        }

        /// <summary>
        /// Mirror of the list ConfirmPayment that sets Unpaid and appends the note. Unlike the Fkey
        /// UnConfirmPayment in the edit code, it takes the invoices as given and checks neither
        /// company nor status.
        /// </summary>
        public bool UnConfirmPayment(IList<IInvoice> lstInvoice, string noteappends = "")
        {
            if (lstInvoice.Count() > 0)
            {
                Int32 SumIntVouchers = lstInvoice.Count;
                Int32 MaxSecsion = MAX_SECTION;//chia thanh 1000 records
                Int32 total_Section = SumIntVouchers % MaxSecsion == 0 ? SumIntVouchers / MaxSecsion : (SumIntVouchers / MaxSecsion) + 1;
                Int32 sectionLastNo = SumIntVouchers % MaxSecsion;
                Int32[] ls_id = lstInvoice.Select(inv => inv.id).ToArray<Int32>();
                //update
                try
                {
                    BeginTran();
                    Int32[] sectionIds;
                    for (Int32 i = 0; i < total_Section; i++)
                    {
                        Int32 nIndex = i * MaxSecsion;
                        if (i == (total_Section - 1) && sectionLastNo != 0)
                        {
                            sectionIds = new Int32[sectionLastNo];
                            Array.Copy(ls_id, nIndex, sectionIds, 0, sectionLastNo);
                        }
                        else
                        {
                            sectionIds = new Int32[MaxSecsion];
                            Array.Copy(ls_id, nIndex, sectionIds, 0, MaxSecsion);
                        }
                        if (!UpdatePayment(sectionIds, Payment.Unpaid, noteappends))
                        {
                            RolbackTran();
                            return false;
                        }
                    }
                    CommitTran();
                    return true;
                }
                catch (Exception ex)
                {
                    log.Error(ex.Message);
                    RolbackTran();
                    return false;
                }
            }
            else
                return false;
        }
        #endregion
    }
}
