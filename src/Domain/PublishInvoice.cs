/*
 * Persisted record holding FromNo, ToNo, Quantity and CurrentNo numbers, start and end dates, a
 * register id and name, a serial with prefix and suffix parts, an integer status, and linked
 * RegisterTemp and PublishTemp objects. Every property is virtual over a private backing field,
 * the shape NHibernate uses to build proxies for lazy loading. PublishInvoiceService loads these
 * records by id through the base LINQ Query.
 */
using System;
using System.Collections.Generic;
using FX.Utils;
namespace EInvoice.Core.Domain
{
    public class PublishInvoice
    {
        #region property

        private int _id;
        public virtual int id
        {
            get { return _id; }
            set { _id = value; }
        }

        private int _PublishID;
        public virtual int PublishID
        {
            get { return _PublishID; }
            set { _PublishID = value; }
        }

        private decimal _Quantity;
        public virtual decimal Quantity
        {
            get { return _Quantity; }
            set { _Quantity = value; }
        }
        private decimal _FromNo;
        public virtual decimal FromNo
        {
            get { return _FromNo; }
            set { _FromNo = value; }
        }

        private decimal _ToNo;
        public virtual decimal ToNo
        {
            get { return _ToNo; }
            set { _ToNo = value; }
        }

        /// <summary>
        /// StartDate is set to the local time at construction, so a new record that is never given
        /// a start keeps its creation time.
        /// </summary>
        private DateTime _StartDate=DateTime.Now;
        public virtual DateTime StartDate
        {
            get { return _StartDate; }
            set { _StartDate = value; }
        }

        private int _RegisterID;
        public virtual int RegisterID
        {
            get { return _RegisterID; }
            set { _RegisterID = value; }
        }

        private string _RegisterName;
        public virtual string RegisterName
        {
            get { return _RegisterName; }
            set { _RegisterName = value; }
        }

        /// <summary>
        /// EndDate starts at Enumerations.MinDate instead of the DateTime default, so code
        /// comparing against that shared value can tell an end date that was never set.
        /// </summary>
        private DateTime _EndDate=Enumerations.MinDate;
        public virtual DateTime EndDate
        {
            get { return _EndDate; }
            set { _EndDate = value; }
        }
        private decimal _CurrentNo;
        public virtual decimal CurrentNo
        {
            get { return _CurrentNo; }
            set { _CurrentNo = value; }
        }

        private string _InvSerial;
        public virtual string InvSerial
        {
            get { return _InvSerial; }
            set { _InvSerial = value; }
        }

        private string _InvSerialPrefix;
        public virtual string InvSerialPrefix
        {
            get { return _InvSerialPrefix; }
            set { _InvSerialPrefix = value; }
        }

        private string _InvSerialSuffix;
        public virtual string InvSerialSuffix
        {
            get { return _InvSerialSuffix; }
            set { _InvSerialSuffix = value; }
        }

        /// <summary>
        /// Status is a plain int here, so no enum limits the values it can hold.
        /// </summary>
        private int _Status;
        public virtual int Status
        {
            get { return _Status; }
            set { _Status = value; }
        }

        [IgnoreJsonMember]
        public virtual RegisterTemp RegisterTemplate
        {
            get { return _RegisterTemplate; }
            set { _RegisterTemplate = value; }
        }

        private RegisterTemp _RegisterTemplate;

        /// <summary>
        /// PubTemp has no initializer and stays null until it is assigned or loaded.
        /// </summary>
        private IList<PublishTemp> _PubTemp;
        public virtual IList<PublishTemp> PubTemp
        {
            get { return _PubTemp; }
            set { _PubTemp = value; }
        } 
        #endregion
    }
}
