/*
 * Holds one company's registered invoice template as a mutable record: identifiers, category, an
 * ordering value, pattern and display names, the linked InvTemplate, three CSS strings and two
 * server-signing settings. Every property is a virtual get/set pair over a private field with no
 * checks, so any value, including null, is accepted. Being virtual, each member can be overridden
 * by a subclass or proxy.
 */
using FX.Core;
using System.Security.Cryptography.X509Certificates;
namespace EInvoice.Core.Domain
{
    public class RegisterTemp
    {
        private int _Id;
        private int _ComId;
        private int _InvCateID;
        private decimal _PatternOrder;
        private string _InvPattern;
        private string _Name;
        private InvTemplate _InvoiceTemp;
        /// <summary>
        /// The three CSS strings start as empty strings rather than null. A new instance can
        /// therefore be concatenated or rendered without a null check until a caller assigns null.
        /// </summary>
        private string _CssData = string.Empty;
        private string _CssLogo = string.Empty;
        private string _CssBackgr = string.Empty;

        private string _nameInvoice;

        public virtual string NameInvoice
        {
            get { return _nameInvoice; }
            set { _nameInvoice = value; }
        }
        public virtual int Id
        {
            get { return _Id; }
            set { _Id = value; }
        }
        public virtual int ComId
        {
            get { return _ComId; }
            set { _ComId = value; }
        }
        public virtual int InvCateID
        {
            get { return _InvCateID; }
            set { _InvCateID = value; }
        }
        public virtual decimal PatternOrder
        {
            get { return _PatternOrder; }
            set { _PatternOrder = value; }
        }
        public virtual string InvPattern
        {
            get { return _InvPattern; }
            set { _InvPattern = value; }
        }
        public virtual string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }
        public virtual InvTemplate InvoiceTemp
        {
            get { return _InvoiceTemp; }
            set { _InvoiceTemp = value; }
        }

        #region Tham so them
        public virtual string CssData
        {
            get { return _CssData; }
            set { _CssData = value; }
        }
        public virtual string CssLogo
        {
            get { return _CssLogo; }
            set { _CssLogo = value; }
        }
        public virtual string CssBackgr
        {
            get { return _CssBackgr; }
            set { _CssBackgr = value; }
        }
        #endregion

        #region Bien ky server
        /// <summary>
        /// Both signing settings keep their defaults until set: IsCertify starts false and
        /// ICertifyProvider starts null.
        /// </summary>
        private bool _IsCertify; public virtual bool IsCertify { get => _IsCertify; set => _IsCertify = value; }
        private string _ICertifyProvider; public virtual string ICertifyProvider { get => _ICertifyProvider; set => _ICertifyProvider = value; }
        #endregion
    }
}
