using System.Collections.Generic;
using System.Linq;
using EInvoice.Core.Domain;
using FX.Data;
using System.Linq.Expressions;
using System;


namespace EInvoice.Core.IService
{
    public abstract partial class InvoiceBaseService<I> : BaseService<I, int>, IInvoiceService where I:IInvoice
    {
        private const int MAX_SECTION = 1000;
     
        public abstract IList<InvStatement> GetReportDetail(int comId, string parttern, int year, int month);
        public abstract IList<InvStatement> GetReportDetailQuarter(int comId, string parttern, int year, int quarter);
     
        public InvoiceBaseService(string sessionFactoryConfigPath)
            : base(sessionFactoryConfigPath)
        {
        }
        /// <summary>
        /// A null entity fails the type test, so it throws the same "not supported" exception as a
        /// wrong type.
        /// </summary>
        public IInvoice CreateNew(IInvoice entity)
        {
            if (entity is I)
                return base.CreateNew((I)entity);
            else
                throw new Exception("The Type Is not Support. Type must is " + typeof(I).Assembly);
        }
        public IInvoice Delete(IInvoice entity)
        {
            if (entity is I)
            {
                // Only invoices still in NewInv status may be deleted. Any other status throws
                // before base.Delete runs, so nothing is removed.
                if (entity.Status != InvoiceStatus.NewInv)
                        throw new Exception("Can't delete published Invoice.");
                else return base.Delete((I)entity);
            }
            else
                throw new Exception("The Type Is not Support. Type must is " + typeof(I).Assembly);
        }
        public IInvoice Delete(int id)
        {
            // Loads the stored invoice first, so that the status check uses the saved state rather
            // than a caller's copy.
            IInvoice inv = Getbykey(id);
            if (inv.Status != InvoiceStatus.NewInv)
            {
                throw new Exception("Can't delete published Invoice.");
            }
            return base.Delete(id);
        }
        public IInvoice Update(IInvoice entity)
        {
            if (entity is I)
                return base.Update((I)entity);
            else
                throw new Exception("The Type Is not Support. Type must is " + typeof(I).Assembly);
        }
        public IInvoice Save(IInvoice entity)
        {
            if (entity is I)
                return base.Save((I)entity);
            else
                throw new Exception("The Type Is not Support. Type must is " + typeof(I).Assembly);
        }
        public T Getbykey<T>(int id) where T : IInvoice
        {
            // Casting through object lets the compiler accept a conversion between unrelated type
            // parameters. At run time it throws InvalidCastException when the loaded entity is not
            // a T.
            return (T)(object)base.Getbykey(id);
        }

        public List<T> GetAll<T>() where T : IInvoice
        {
            // ConvertAll builds a new list, casting each element the same way as Getbykey<T>.
            return base.GetAll().ConvertAll<T>(t => { return (T)(object)t; });
        }
        public List<T> GetbySQLQuery<T>(string Query, params SQLParam[] _params) where T : IInvoice
        {
            return base.GetbySQLQuery(Query, _params).ConvertAll<T>(t => { return (T)(object)t; });
        }
        public List<T> GetbyHQuery<T>(string Query, params SQLParam[] _params) where T : IInvoice
        {
            return base.GetbyHQuery(Query, _params).ConvertAll<T>(t => { return (T)(object)t; });
        }
      
        public IQueryable<T> GetQuery<T>() where  T : IInvoice
        {
            return (IQueryable<T>)(object)base.Query;
        }

        public IQueryable<T> IQuery<T>()where T : IInvoice
        {
            return base.Query.Select(i => (T)(IInvoice)i);
        }
        #region IInvoiceService Members

        public IList<IInvoice> GetByID(int ComId, int[] InvoiceIDs)
        {
            // Requiring ComID as well as the id means ids that belong to another company are left
            // out of the result.
            return Query.Where(
                    inv => (InvoiceIDs.Contains(inv.id) && inv.ComID == ComId)).Select(
                    inv=> inv as IInvoice).ToList();
        }

        public virtual IList<IInvoice> GetListByNo(int ComId, string pattern, string serial, decimal invNo)
        {
            // A null, empty or whitespace serial removes the serial filter. For example, a serial
            // of " " matches that number under every serial of the pattern.
            if (!string.IsNullOrWhiteSpace(serial))
            {
                return Query.Where(
                    inv => (inv.ComID == ComId
                    && inv.Pattern == pattern
                    && inv.Serial == serial
                    && inv.No == invNo)).Select(
                    inv => inv as IInvoice).ToList();
            }
            else
            {
                return Query.Where(
                 inv => (inv.ComID == ComId
                  && inv.Pattern == pattern
                  && inv.No == invNo)).Select(
                 inv => inv as IInvoice).ToList();
            }
        }

        public virtual IInvoice GetByNo(int ComId, string Pattern,string Serial, decimal InvNo)
        {
            // Unlike GetListByNo, the serial is always compared, so an empty serial only matches
            // invoices stored with that exact serial. The method returns null when nothing
            // matches.
            return Query.Where(
                    i => (i.ComID == ComId && i.Pattern == Pattern && i.Serial==Serial && i.No == InvNo)).Select(
                    i => i as IInvoice).FirstOrDefault();
        }

        public virtual IList<IInvoice> GetByNo(int ComId, string Pattern, string Serial, decimal[] InvNo)
        {
            return Query.Where(i => i.ComID == ComId && i.Pattern == Pattern && i.Serial == Serial && InvNo.Contains(i.No)).Select(i => i as IInvoice).ToList();
        }

        public virtual IInvoice GetByID(int comId, string pattern, int id)
        {
            return Query.Where(i => i.ComID == comId && i.Pattern == pattern && i.id == id).Select(i => i as IInvoice).FirstOrDefault();
        }

        public virtual IInvoice GetByFkey(int ComID, string Fkey)
        {
            // Fkey is unique only by convention here. If several invoices match, the provider's
            // order decides which one is returned.
            return Query.Where(i => i.ComID == ComID && i.Fkey == Fkey).Select(i => i as IInvoice).FirstOrDefault();
        }

        public virtual IList<IInvoice> GetByFkey(int ComID, string[] Fkey)
        {
            return Query.Where(i => i.ComID == ComID && Fkey.Contains(i.Fkey)).Select(i => i as IInvoice).ToList();
        }
        #endregion
       
    }
}
