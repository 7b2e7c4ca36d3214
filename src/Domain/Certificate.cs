/*
 * Holds one certificate record as a plain property bag: each virtual property reads and writes its
 * own private field with no checks, so values come back exactly as they were set. Nothing here
 * compares ValidFrom with ValidTo or changes Used, so any such rule is kept by the code that fills
 * the object.
 */
using System;

namespace EInvoice.Core.Domain
{
    public class Certificate
    {
        private int _id;
        private int _ComID;
        private string _SerialCert;
        private string _Cert;
        /// <summary>
        /// Defaults to false until set.
        /// </summary>
        private bool _Used;
        private string _OwnCA;
        private string _OrganizationCA;
        /// <summary>
        /// Both dates read as DateTime.MinValue on a new instance until they are assigned.
        /// </summary>
        private DateTime _ValidFrom;
        private DateTime _ValidTo;
        #region Properties
        public virtual int id
        {
            get { return this._id; }
            set { this._id = value; }
        }

        public virtual int ComID
        {
            get { return _ComID; }
            set { _ComID = value; }
        }
        public virtual string SerialCert
        {
            get { return this._SerialCert; }
            set { this._SerialCert = value; }
        }

        public virtual string Cert
        {
            get { return this._Cert; }
            set { this._Cert = value; }
        }

        public virtual bool Used
        {
            get { return this._Used; }
            set { this._Used = value; }
        }

        public virtual string OwnCA
        {
            get { return this._OwnCA; }
            set { this._OwnCA = value; }
        }

        public virtual string OrganizationCA
        {
            get { return this._OrganizationCA; }
            set { this._OrganizationCA = value; }
        }

        public virtual DateTime ValidFrom
        {
            get { return this._ValidFrom; }
            set { this._ValidFrom = value; }
        }

        public virtual DateTime ValidTo
        {
            get { return this._ValidTo; }
            set { this._ValidTo = value; }
        }
        #endregion
    }
}
