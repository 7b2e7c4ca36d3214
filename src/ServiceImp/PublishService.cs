/*
 * Manages invoice publish notices and their number ranges for a company. SearchByDate filters and
 * pages notices. CreateNew and Update write a notice together with its ranges inside one
 * transaction. DeletePub removes a notice and its ranges unless the notice is InUse.
 * SendforApprove marks a notice Waiting. Approve checks every range against lower-starting ranges
 * of the same kind before marking the ranges published and the notice InUse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using FX;
using FX.Core;
using FX.Data;

namespace EInvoice.Core.ServiceImp
{
    public class PublishService : BaseService<Publish, int>, IPublishService
    {
        public PublishService(string sessionFactoryConfigPath) :
            base(sessionFactoryConfigPath)
        {
        }

        /// <summary>
        /// DateTime.MinValue, DateTime.MaxValue and a status of -1 each mean "no filter" on that
        /// field. pageSize of 0 or less returns every match. For example, pageIndex 2 with pageSize
        /// 10 skips 20 rows and returns rows 21 to 30, newest id first.
        /// </summary>
        public IList<Publish> SearchByDate(int ComID, DateTime fromdate, DateTime todate, int status, int pageIndex, int pageSize, out int totalRecords)
        {
            var pstatus = (PublishStatus)status;
            IQueryable<Publish> query = from invc in Query
                        where (invc.ComID == ComID)
                        orderby invc.id descending
                        select invc;
            if (fromdate != DateTime.MinValue)
                query = from invc in query
                        where (invc.CreateDate >= fromdate)
                        select invc;

            if (todate != DateTime.MaxValue)
                query = from invc in query
                        where (invc.CreateDate <= todate)
                        select invc;

            if (status > -1)
                query = query.Where(pub => pub.Status == pstatus);

            // The count is taken before Skip/Take, so totalRecords reports every match rather than
            // just the page size.
            totalRecords = query.Count();
            if (pageSize > 0)
                return query.Skip(pageIndex * pageSize).Take(pageSize).ToList();
            else return query.ToList();
        }

        public bool CreateNew(Publish newPublish, IList<PublishInvoice> publishInvoices, out string ERRMessage)
        {
            BeginTran();
            ERRMessage = "";
            try
            {
                var PublishInvoiceSrv = IoC.Resolve<IPublishInvoiceService>();
                // This returns without calling RolbackTran, even though BeginTran has already run.
                if (publishInvoices == null || publishInvoices.Count == 0)
                {
                    ERRMessage = "Chưa chọn giải hóa đơn nào để tạo thông báo phát hành!";
                    return false;
                }
                // The notice is saved first so that each range below can copy newPublish.id into
                // PublishID.
                Save(newPublish);
                foreach (PublishInvoice pi in publishInvoices)
                {
                    pi.PublishID = newPublish.id;
                    // CurrentNo starts one below the first number of the range, so FromNo 1 gives
                    // CurrentNo 0.
                    pi.CurrentNo = pi.FromNo - 1;
                    // The serial is built as prefix, a slash, suffix, then a literal E, so prefix
                    // AA with suffix 13 gives AA/13E.
                    pi.InvSerial = pi.InvSerialPrefix + "/" + pi.InvSerialSuffix + "E";
                    PublishInvoiceSrv.CreateNew(pi);
                }
                CommitTran();
                return true;
            }
            catch (Exception)
            {
                RolbackTran();
                ERRMessage = "Có lỗi xảy ra, vui lòng thực hiện lại.";
                return false;
            }
        }

        public bool Update(Publish mPublish, IList<PublishInvoice> publishInvoices, out string ERRMessage)
        {
            ERRMessage = "";
            BeginTran();
            // Ranges that fail in any step roll back the whole edit, including the notice itself;
            // ex.Message is passed straight back to the caller.
            try {
                // An empty list leaves the existing ranges untouched and only saves the notice, so
                // ranges cannot be removed by sending zero rows.
                if (publishInvoices.Count > 0)
                {
                   var PublishInvoiceSrv = IoC.Resolve<IPublishInvoiceService>();
                    var itemsToUpdate=publishInvoices.Where(p => p.id > 0).ToList();//lấy các item update từ publishInvoices(edit trên grid)
                    var updateListID = itemsToUpdate.Select(p => p.id).ToArray();
                    // Any stored range whose id is not among the incoming ids with id greater than
                    // zero is treated as removed. New rows with id 0 never match a stored id, so
                    // they don't protect anything.
                    var itemsToDelete = mPublish.PublishInvoices.Where(p => !updateListID.Contains(p.id)).ToList();//lấy các items bị xóa khỏi dtg 
                    var itemsToSave = publishInvoices.Where(p => p.id == 0).ToList();//lấy các item mới từ publishInvoices

                    foreach (PublishInvoice item in itemsToDelete)
                        PublishInvoiceSrv.Delete(item);
                    foreach (PublishInvoice p in itemsToUpdate)
                    {
                        // Single throws when an incoming id is not one of this notice's stored
                        // ranges, and that aborts and rolls back the whole update.
                        PublishInvoice pubinv = mPublish.PublishInvoices.Where(Pl => Pl.id == p.id).Single(); // --lấy obj đang có trong công thông báo  và sửa các trường trong pub cũ
                        pubinv.RegisterID = p.RegisterID;
                        pubinv.RegisterName = p.RegisterName;
                        pubinv.CurrentNo = p.FromNo - 1;//công thêm 1 khi cập nhật, trừ đi 1 lần nữa
                        pubinv.InvSerialPrefix = p.InvSerialPrefix;
                        pubinv.InvSerialSuffix = p.InvSerialSuffix;
                        pubinv.InvSerial = p.InvSerialPrefix + "/" + p.InvSerialSuffix + "E";
                        pubinv.Quantity = p.Quantity;
                        pubinv.FromNo = p.FromNo;
                        pubinv.ToNo = p.ToNo;
                        pubinv.StartDate = p.StartDate;
                        // Only the first PubTemp entry is copied across, and both sides must have
                        // at least one entry or indexing throws.
                        pubinv.PubTemp[0].ComName = p.PubTemp[0].ComName;
                        pubinv.PubTemp[0].ComAddress = p.PubTemp[0].ComAddress;
                        pubinv.PubTemp[0].ComBankNumber = p.PubTemp[0].ComBankNumber;
                        pubinv.PubTemp[0].ComPhone = p.PubTemp[0].ComPhone;
                        pubinv.PubTemp[0].ComFax = p.PubTemp[0].ComFax;
                        pubinv.PubTemp[0].ComTaxCode = p.PubTemp[0].ComTaxCode;
                        PublishInvoiceSrv.Save(pubinv);
                    }


                    foreach (PublishInvoice item in itemsToSave)
                    {
                        item.PublishID = mPublish.id;
                        item.CurrentNo = item.FromNo - 1;
                        item.InvSerial = item.InvSerialPrefix + "/" + item.InvSerialSuffix + "E";
                        mPublish.PublishInvoices.Add(item);
                        PublishInvoiceSrv.Save(item);
                    }
                }
                Save(mPublish);
                CommitTran();
            }
            catch (System.Exception ex)
            {
                RolbackTran();
                ERRMessage = ex.Message;
                return false;
            }
            return true;
        }

        public bool DeletePub(int id, out string ERRMessage)
        {
            ERRMessage = "";
            BeginTran();
            try
            {
                var PublishInvoiceSrv = IoC.Resolve<IPublishInvoiceService>();
                Publish pub = Getbykey(id);
                // Any status except InUse may be deleted, which includes Waiting notices.
                if (pub.Status != PublishStatus.InUse)
                {
                    foreach (PublishInvoice pi in pub.PublishInvoices)
                    {
                        PublishInvoiceSrv.Delete(pi);
                        // Changes are committed after each range delete, inside the outer
                        // transaction opened above.
                        PublishInvoiceSrv.CommitChanges();
                    }
                    
                    Delete(pub);
                    CommitTran();
                    return true;
                }
                else
                {
                    ERRMessage = "Không được phép xóa thông báo này!";
                    return false;
                }
            }
            catch (Exception ex)
            {
                RolbackTran();
                ERRMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// No transaction is opened here, so the status change is saved and committed directly.
        /// </summary>
        public bool SendforApprove(Publish pub, out string ERRMessage)
        {
            ERRMessage = "";
            try
            {
                pub.Status = PublishStatus.Waiting;
                Save(pub);
                CommitChanges();
                return true;
            }
            catch (System.Exception ex)
            {
                ERRMessage = ex.Message;
                return false;
            }
        }

        public bool Approve(Publish pub, out string ERRMessage)
        {
            ERRMessage = "";
            BeginTran();
            try
            {
                var PublishInvoiceSrv = IoC.Resolve<IPublishInvoiceService>();
                Company _currentcompany = ((EInvoiceContext)FXContext.Current).CurrentCompany;
                // The ranges are loaded fresh from storage by PublishID rather than taken from
                // pub.PublishInvoices.
                IList<PublishInvoice> publishInvoices = PublishInvoiceSrv.Query.Where(p => p.PublishID == pub.id).ToList();
                foreach (PublishInvoice item in publishInvoices)
                {
                    // Each range is reloaded with a filter on the current company's id taken from
                    // FXContext.
                    var pubinv = PublishInvoiceSrv.Query.Where(pu => pu.id == item.id && pu.RegisterTemplate.ComId == _currentcompany.id).SingleOrDefault();

                    // The minimum FromNo is taken across this company's ranges with the same
                    // status, serial and pattern, and the range itself is included. For example,
                    // if ranges start at 1 and 51, approving the one at 51 finds minimum 1 and is
                    // refused. Approving the one at 1 finds minimum 1, which is not less, so it
                    // passes.
                    var currentMinRange = PublishInvoiceSrv.Query.Where(p => p.RegisterTemplate.ComId == _currentcompany.id && p.Status == pubinv.Status && p.InvSerial == pubinv.InvSerial && p.RegisterTemplate.InvPattern == pubinv.RegisterTemplate.InvPattern).Select(p => p.FromNo).Min();
                    // A single failing range rejects the whole notice before any status is
                    // changed, because the marking loop only runs after every range has passed.
                    if (currentMinRange < pubinv.FromNo)
                    {
                        ERRMessage = "Không thể phát hành do có một dải hóa đơn cùng loại có số bắt đầu của dải nhỏ hơn số bắt đẩu của dải này!";
                        return false;
                    }

                }

                foreach (PublishInvoice item in publishInvoices)
                {
                    // Every range is marked UsePublished only after all of them have passed the
                    // check above.
                    item.Status = (int)InvoiceStatusUse.UsePublished;
                    pub.PublishInvoices.Add(item);
                }
                // InUse is the status that DeletePub refuses to delete, so an approved notice can
                // no longer be removed.
                pub.Status = PublishStatus.InUse;
                Save(pub);
                CommitTran();
                return true;
            }
            catch (System.Exception ex)
            {
                RolbackTran();
                ERRMessage = ex.Message;
                return false;
            }
        }
    }
}
