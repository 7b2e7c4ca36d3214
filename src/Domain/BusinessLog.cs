/*
 * Holds one log record as a plain data object: an integer Id, a user name, a timestamp, a
 * free-text Data payload, an integer Type code and an integer Comid. Every property is a virtual
 * get/set pair over its own private field with no checks, so values, including null strings, are
 * stored exactly as given.
 */
using System;

namespace EInvoice.Core.Domain
{
    public class BusinessLog
    {
        private int _Id;

        private string _UserName;

        /// <summary>
        /// DateTime is a value type, so an entry whose time was never set reads DateTime.MinValue
        /// rather than null.
        /// </summary>
        private System.DateTime _Datetime;

        private string _Data;

        private int _Type;

        private int _Comid;

        public virtual int Id
        {
            get
            {
                return _Id;
            }
            set
            {
                _Id = value;
            }
        }

        public virtual string UserName
        {
            get
            {
                return _UserName;
            }
            set
            {
                _UserName = value;
            }
        }

        public virtual System.DateTime Datetime
        {
            get
            {
                return _Datetime;
            }
            set
            {
                _Datetime = value;
            }
        }

        public virtual string Data
        {
            get
            {
                return _Data;
            }
            set
            {
                _Data = value;
            }
        }

        public virtual int Type
        {
            get
            {
                return _Type;
            }
            set
            {
                _Type = value;
            }
        }

        public virtual int Comid
        {
            get
            {
                return _Comid;
            }
            set
            {
                _Comid = value;
            }
        }
    }
}
