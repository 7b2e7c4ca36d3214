/*
 * Holds one invoice transaction as plain data. It records the owning company, as both an object
 * and an id, along with the invoice pattern, serial and number range, raw payload and result
 * bytes, messages, reason, status, lock value and transaction type. Every property is virtual,
 * which NHibernate needs to create lazy-loading proxies. The properties only read and write their
 * backing fields and apply no checks.
 */
namespace EInvoice.Core.Domain
{
    using System;

    public class Transaction
    {
        private string _AccountName;
        private string _AttachedFile;
        private string _BillTime;
        /// <summary>
        /// ComID and Company are stored separately, and nothing here keeps them in step.
        /// </summary>
        private int _ComID;
        private Company _Company;
        /// <summary>
        /// The byte-array properties hand out and store the same array reference, so changing a
        /// returned array changes the entity.
        /// </summary>
        private byte[] _Data;
        private byte[] _CompleteResult;
        private byte[] _FailResult;
        private System.Guid _id;
        private string _InvPattern;
        private string _InvSerial;
        private string _Messages;
        private string _NoRange;
        private string _Reason;
        /// <summary>
        /// CreateDate starts as the local time when the object is built and keeps that value unless
        /// it is set later.
        /// </summary>
        private System.DateTime _CreateDate = DateTime.Now;
        private TranSactionStatus _Status;
        /// <summary>
        /// TranLock is a plain int; no locking is done in this class.
        /// </summary>
        private int _TranLock;
        private int _TransOrder;
        private int _TypeTrans;

        public virtual string AccountName
        {
            get { return this._AccountName; }
            set { this._AccountName = value; }
        }

        public virtual string AttachedFile
        {
            get { return this._AttachedFile; }
            set { this._AttachedFile = value; }
        }

        public virtual string BillTime
        {
            get { return this._BillTime; }
            set { this._BillTime = value; }
        }

        public virtual Company Company
        {
            get { return this._Company; }
            set { this._Company = value; }
        }

        public virtual System.DateTime CreateDate
        {
            get { return this._CreateDate; }
            set { this._CreateDate = value; }
        }

        public virtual int ComID
        {
            get { return this._ComID; }
            set { this._ComID = value; }
        }

        public virtual byte[] Data
        {
            get { return this._Data; }
            set { this._Data = value; }
        }

        public virtual byte[] CompleteResult
        {
            get { return this._CompleteResult; }
            set { this._CompleteResult = value; }
        }

        public virtual byte[] FailResult
        {
            get { return this._FailResult; }
            set { this._FailResult = value; }
        }

        public virtual System.Guid id
        {
            get { return this._id; }
            set { this._id = value; }
        }

        public virtual string InvPattern
        {
            get { return this._InvPattern; }
            set { this._InvPattern = value; }
        }

        public virtual string InvSerial
        {
            get { return this._InvSerial; }
            set { this._InvSerial = value; }
        }

        public virtual string Messages
        {
            get { return this._Messages; }
            set { this._Messages = value; }
        }

        public virtual string NoRange
        {
            get { return this._NoRange; }
            set { this._NoRange = value; }
        }

        public virtual string Reason
        {
            get { return this._Reason; }
            set { this._Reason = value; }
        }

        public virtual TranSactionStatus Status
        {
            get { return this._Status; }
            set { this._Status = value; }
        }

        public virtual int TranLock
        {
            get { return this._TranLock; }
            set { this._TranLock = value; }
        }

        public virtual int TypeTrans
        {
            get { return this._TypeTrans; }
            set { this._TypeTrans = value; }
        }
    }
}
