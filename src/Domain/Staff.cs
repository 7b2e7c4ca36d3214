/*
 * Holds one staff member's record: identity, contact details, division, account name, owning
 * company and a free description. Each value is a private field behind a get/set property.
 */
using FX.Data;

namespace EInvoice.Core.Domain
{
    /// <summary>
    /// Every property is virtual and there is a public parameterless constructor, both of which
    /// NHibernate needs to build proxies and load rows into the class.
    /// </summary>
    public class Staff
    {
        public Staff() { }

        private int _ID;
        private string _FullName;
        private string _Address;
        private string _Division;
        private string _Email;
        private string _Mobile;
        private string _AccountName;
        /// <summary>
        /// The owning company is kept as a plain int, not a reference to a company entity, and it
        /// is 0 until set.
        /// </summary>
        private int _ComID;
        private string _Description;

        public virtual int ID
        {
            get { return _ID; }
            set { _ID = value; }
        }

        public virtual string FullName
        {
            get { return _FullName ; }
            set { _FullName = value; }
        }

        public virtual string Address
        {
            get { return _Address; }
            set { _Address = value; }
        }
        public virtual string Division
        {
            get { return _Division ; }
            set { _Division = value; }
        }

        public virtual string Email
        {
            get { return _Email; }
            set { _Email = value; }
        }

        public virtual string Mobile
        {
            get { return _Mobile; }
            set { _Mobile = value; }
        }

        public virtual string AccountName
        {
            get { return _AccountName; }
            set { _AccountName = value; }
        }

        public virtual int ComID
        {
            get { return _ComID; }
            set { _ComID = value; }
        }

        public virtual string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }

    }
}
