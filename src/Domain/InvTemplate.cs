/*
 * Holds the settings of one invoice template as a plain data object: identifiers, the category it
 * belongs to, names of the XML, XSLT and schema items, the service, invoice and view types, viewer
 * and generator names, an image path, two flags and three CSS strings. Every property simply reads
 * or writes its field with no checks, and all are virtual, which lets NHibernate, used by this
 * program's services, substitute lazy-loading proxies.
 */
namespace EInvoice.Core.Domain
{
    public class InvTemplate
    {

        // lấy dữ liệu css
        private string _CssData = null;
        /// <summary>
        /// These CSS fields are set to null explicitly, which is already the default for a string
        /// field, so an unset CSS value reads as null rather than empty.
        /// </summary>
        private string _CssLogo = null;
        private string _CssBackgr = null;

        /// <summary>
        /// Id and InvCateID read as 0 until set; no setter here validates or converts its value.
        /// </summary>
        private int _Id;
        public virtual int Id
        {
            get { return _Id; }
            set { _Id = value; }
        }
        private int _InvCateID;
        public virtual int InvCateID
        {
            get { return _InvCateID; }
            set { _InvCateID = value; }
        }
        private string _InvCateName;
        public virtual string InvCateName
        {
            get { return _InvCateName; }
            set { _InvCateName = value; }
        }
        private string _TemplateName;
        public virtual string TemplateName
        {
            get { return _TemplateName; }
            set { _TemplateName = value; }
        }
        private string _XmlFile;
        public virtual string XmlFile
        {
            get { return _XmlFile; }
            set { _XmlFile = value; }
        }
        private string _XsltFile;
        public virtual string XsltFile
        {
            get { return _XsltFile; }
            set { _XsltFile = value; }
        }
        private string _SchemaFile;
        public virtual string SchemaFile
        {
            get { return _SchemaFile; }
            set { _SchemaFile = value; }
        }
        private string _ServiceType;
        public virtual string ServiceType
        {
            get { return _ServiceType; }
            set { _ServiceType = value; }
        }
        private string _InvoiceType;
        public virtual string InvoiceType
        {
            get { return _InvoiceType; }
            set { _InvoiceType = value; }
        }
        private string _InvoiceView;
        public virtual string InvoiceView
        {
            get { return _InvoiceView; }
            set { _InvoiceView = value; }
        }
        private string _IViewer;
        public virtual string IViewer
        {
            get { return _IViewer; }
            set { _IViewer = value; }
        }
        private string _IGenerator;

        /// <summary>
        /// ImagePath, IsPub and IsCertify are auto-properties with no named field, so unset they
        /// read as null, false and false.
        /// </summary>
        public virtual string ImagePath { get; set; }

        public virtual bool IsPub { get; set; }

        public virtual bool IsCertify { get; set; }

        public virtual string IGenerator
        {
            get { return _IGenerator; }
            set { _IGenerator = value; }
        }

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
    }
}
