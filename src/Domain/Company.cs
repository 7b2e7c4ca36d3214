/*
 * Holds one company's details as virtual properties over private fields, with no validation in any
 * accessor. Most members are strings that start as null. Three fields start with values instead:
 * Config starts as an empty dictionary, Approved starts true, and IsUsed starts false. The id
 * field defaults to 0 until assigned.
 */
using System.Collections.Generic;

namespace EInvoice.Core.Domain
{
    public class Company
    {
        private int _id;
        private string _Name;
        private string _Address;
        private string _BankAccountName;
        private string _BankName;
        private string _BankNumber;
        private string _ContactPerson;
        private string _Descriptions;
        private string _Email;
        private string _Fax;
        private string _Phone;
        private string _RepresentPerson;
        private string _TaxAuthorityCode;
        private string _TaxCode;
        private string _AccountName;
        private string _SignatureImage;
        private string _Domain;
        /// <summary>
        /// The dictionary is created with the object, so Config[key] = value works on a fresh
        /// instance without creating a map first.
        /// </summary>
        private IDictionary<string, string> _Config = new Dictionary<string, string>();
        /// <summary>
        /// New companies count as approved unless a caller sets this to false.
        /// </summary>
        private bool _Approved = true;
        #region Properties
        public virtual int id
        {
            get { return _id; }
            set { _id = value; }
        }
        public virtual string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }
        public virtual string Address
        {
            get { return _Address; }
            set { _Address = value; }
        }
        public virtual string BankAccountName
        {
            get { return _BankAccountName; }
            set { _BankAccountName = value; }
        }
        public virtual string BankName
        {
            get { return _BankName; }
            set { _BankName = value; }
        }
        public virtual string BankNumber
        {
            get { return _BankNumber; }
            set { _BankNumber = value; }
        }
        public virtual string ContactPerson
        {
            get { return _ContactPerson; }
            set { _ContactPerson = value; }
        }
        public virtual string Descriptions
        {
            get { return _Descriptions; }
            set { _Descriptions = value; }
        }
        public virtual string Email
        {
            get { return _Email; }
            set { _Email = value; }
        }
        public virtual string Fax
        {
            get { return _Fax; }
            set { _Fax = value; }
        }
        public virtual string Phone
        {
            get { return _Phone; }
            set { _Phone = value; }
        }
        public virtual string RepresentPerson
        {
            get { return _RepresentPerson; }
            set { _RepresentPerson = value; }
        }
        public virtual string TaxAuthorityCode
        {
            get { return _TaxAuthorityCode; }
            set { _TaxAuthorityCode = value; }
        }
        public virtual string TaxCode
        {
            get { return _TaxCode; }
            set { _TaxCode = value; }
        }
        public virtual string AccountName
        {
            get { return _AccountName; }
            set { _AccountName = value; }
        }
        public virtual string SignatureImage
        {
            get { return _SignatureImage; }
            set { _SignatureImage = value; }
        }
        public virtual string Domain
        {
            get { return _Domain; }
            set { _Domain = value; }
        }
        /// <summary>
        /// The setter swaps in the caller's dictionary reference itself. Later edits through either
        /// reference affect the same map. Assigning null removes the empty default, so a following
        /// read returns null.
        /// </summary>
        public virtual IDictionary<string, string> Config
        {
            get { return _Config; }
            set { _Config = value; }
        }
        public virtual bool Approved
        {
            get { return _Approved; }
            set { _Approved = value; }
        }
        /// <summary>
        /// Declared apart from the other fields but works the same way, and it reads false until
        /// set.
        /// </summary>
        private bool _IsUsed;
        public virtual bool IsUsed
        {
            get { return _IsUsed; }
            set { _IsUsed = value; }
        }
        #endregion
    }
}
