/*
 * Holds the shared fields of a coupon record behind IInvoice and produces its signing XML. Invoice
 * members that do not apply to coupons are fixed: their getters return a constant (0, false,
 * Unpaid, Nomal or a new empty list) and their setters throw. PaymentMethod throws on both get and
 * set. GetXMLData serializes the runtime type with DataContractSerializer, adds an xml-stylesheet
 * instruction pointing at a template XSLT URL, passes the document through Utils helpers, and
 * wraps every child in a Content element with Id SigningData. Here SerializeToXML returns empty
 * text and DeserializeFromXML throws NotSupportedException; Coupon overrides both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Xml.Linq;
using System.Xml;
using System.IO;
using System.Configuration;

namespace EInvoice.Core.Domain
{

    /// <summary>
    /// KnownType lets a DataContractSerializer declared for CouponBase accept Coupon instances.
    /// </summary>
    [DataContract(Namespace = "")]
    [KnownType(typeof(Coupon))]
    public class CouponBase : IInvoice
    {
        #region Properties


        /// <summary>
        /// Without DataMember, id is left out of DataContract output, since DataContract
        /// serialization is opt-in. XmlSerializer works the other way and includes public members
        /// not marked XmlIgnore.
        /// </summary>
        public virtual int id { get; set; }
        

        /// <summary>
        /// Always reads 0 and throws on assignment. Code that copies every IInvoice property onto a
        /// coupon must skip this and the other fixed members below.
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public virtual int InvCateID { get { return 0; } set { throw new Exception("Field cannot set;"); } }

        [XmlIgnore]
        [IgnoreDataMember]
        public virtual int ComID { get; set; }
        [DataMember(Name = "ComName")]
        public virtual string ComName { get; set; }

        [DataMember(Name = "ComPhone")]
        public virtual string ComPhone { get; set; }

        [DataMember(Name = "ComAddress")]
        public virtual string ComAddress { get; set; }

        [DataMember(Name = "ComTaxCode")]
        public virtual string ComTaxCode { get; set; }

        [DataMember(Name = "ComBankName")]
        public virtual string ComBankName { get; set; }

        [DataMember(Name = "ComBankNo")]
        public virtual string ComBankNo { get; set; }

        /// <summary>
        /// Serialized as InvoiceName rather than Name; No likewise appears as InvoiceNo.
        /// </summary>
        [DataMember(Name = "InvoiceName")]
        public virtual string Name { get; set; }

        [DataMember(Name = "InvoiceNo")]
        public virtual decimal No { get; set; }

        public virtual string Buyer { get; set; }

        [IgnoreDataMember]
        [XmlIgnore]
        public virtual string Data { get; set; }

        [XmlIgnore]
        [IgnoreDataMember]
        public virtual string Serial { get; set; }

        /// <summary>
        /// Pattern is left out of DataContract output, but GetXMLData uses it to look up the
        /// template and to build the pattern-based XSLT URL.
        /// </summary>
        [IgnoreDataMember]
        public virtual string Pattern { get; set; }

        /// <summary>
        /// Defaults to the day the instance is constructed, at midnight, until it is set.
        /// </summary>
        [IgnoreDataMember]
        public virtual DateTime CreateDate
        {
            get { return _CreateDate; }
            set { _CreateDate = value; }
        }

        [IgnoreDataMember]
        public virtual DateTime PublishDate
        {
            get { return _PublishDate; }
            set { _PublishDate = value; }
        }

        [DataMember(Name = "CusName")]
        public virtual string CusName { get; set; }

        [XmlIgnore]
        [IgnoreDataMember]
        public virtual string CusCode { get; set; }

        [XmlIgnore]
        [IgnoreDataMember]
        public virtual string CusPhone { get; set; }

        [DataMember(Name = "CusAddress")]
        public virtual string CusAddress { get; set; }

        [XmlIgnore]
        [IgnoreDataMember]
        public virtual string CusTaxCode { get; set; }

        [XmlIgnore]
        [IgnoreDataMember]
        public virtual string CusBankName { get; set; }

        [XmlIgnore]
        [IgnoreDataMember]
        public virtual string CusBankNo { get; set; }

        [XmlIgnore]
        [IgnoreDataMember]
        public virtual string PaymentMethod
        {
            // Even reading PaymentMethod throws, so any generic pass that reads all properties
            // must skip it.
            get { throw new Exception("Field cannot get;"); }
            set { throw new Exception("Field cannot set;"); }
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public virtual InvoiceStatus Status { get; set; }

        [XmlIgnore]
        [IgnoreDataMember]
        public virtual Payment PaymentStatus { get { return Payment.Unpaid; } set { throw new Exception("Field cannot set;"); } }

        [IgnoreDataMember]
        [XmlIgnore]
        public virtual bool Converted { get { return false; } set { throw new Exception("Field cannot set;"); } }

        /// <summary>
        /// Each read returns a fresh empty list, so items added to the returned list are lost.
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public virtual IList<IProductInv> Products { get { return new List<IProductInv>(); } set { throw new Exception("Field cannot set;"); } }

        [XmlIgnore]
        [IgnoreDataMember]
        public virtual cusSignStatus CusSignStatus { get; set; }

        [XmlIgnore]
        [IgnoreDataMember]
        public virtual string CreateBy { get; set; }


        [IgnoreDataMember]
        [XmlIgnore]
        public virtual string PublishBy { get; set; }

        /// <summary>
        /// Note is named Reasons in both serializers, matching the element that
        /// Coupon.SerializeToXML writes.
        /// </summary>
        [DataMember(Name = "Reasons")]
        [XmlElement("Reasons")]
        public virtual string Note { get; set; }

        [IgnoreDataMember]
        [XmlIgnore]
        public virtual string ProcessInvNote { get; set; }

        [DataMember(Name = "Amount")]
        public virtual decimal Amount { get; set; }

        [IgnoreDataMember]
        [XmlIgnore]
        public virtual decimal Total { get; set; }

        /// <summary>
        /// The DataContract name Amount_words differs from the AmountInWords element that Coupon's
        /// own XML methods use.
        /// </summary>
        [DataMember(Name = "Amount_words")]
        public virtual string AmountInWords { get; set; }

        [XmlIgnore]
        [IgnoreDataMember]
        public virtual InvoiceType Type { get { return InvoiceType.Nomal; } set { throw new Exception("Field cannot set;"); } }

        /// <summary>
        /// ArisingDate has no DataMember itself. DataContract output carries it only through
        /// performanceDateSerialized, which defaults from Enumerations.MinDate until it is set.
        /// </summary>
        public virtual DateTime ArisingDate
        {
            get { return _ArisingDate; }
            set { _ArisingDate = value; }
        }

        /// <summary>
        /// A private member can still be a DataMember. This string is what appears as ArisingDate
        /// in GetXMLData output.
        /// </summary>
        [DataMember(Name = "ArisingDate")]
        private string performanceDateSerialized { get; set; }

        /// <summary>
        /// Thực hiện chuyển đổi ArisingDate sang performanceDateSerialized đúng định dạng trước khi Serialize
        /// </summary>
        [OnSerializing]
        private void OnSerializing(StreamingContext context)
        {
            // Includes the time, unlike Coupon's dd/MM/yyyy format, so the DataContract date text
            // carries hours, minutes and seconds.
            performanceDateSerialized = this.ArisingDate.ToString("dd/MM/yyyy HH:mm:ss");
        }

        /// <summary>
        /// Requires a current EInvoiceContext company and a template for Pattern and ComID. The
        /// template's CssData is read without a null check, so a missing template throws here.
        /// Returns the whole document with the stylesheet instruction and a single Content wrapper
        /// under the root.
        /// </summary>
        public virtual string GetXMLData()
        {
            DataContractSerializer ser = new DataContractSerializer(this.GetType());
            MemoryStream subReqMs = new MemoryStream();
            ser.WriteObject(subReqMs, this);

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.PreserveWhitespace = true;
            // GetBuffer returns the whole internal buffer, which can be larger than the data. Only
            // the first Length bytes are decoded.
            xmlDoc.LoadXml(Encoding.UTF8.GetString(subReqMs.GetBuffer(), 0, (int)subReqMs.Length));

            XmlProcessingInstruction xproc = null;
            InvTemplate template = InvServiceFactory.GetTemplateByPattern(this.Pattern, this.ComID);
            string attribute = "type='text/xsl' href='";

            // Truyền vào XSLT thông qua 1 trang tạo XSLT động
            Company com = (FX.Core.FXContext.Current as EInvoiceContext).CurrentCompany;

            string LocalURL = ConfigurationManager.AppSettings["PublishDomain"];

            // A company-level PublishDomain config entry overrides the application setting.
            if (com.Config.Keys.Contains("PublishDomain")) LocalURL = com.Config["PublishDomain"];

            // When CssData is present, the XSLT is generated per company and pattern, giving
            // href='<domain>/InvoiceTemplate/GetXSLTbyPattern/<ComID>?pattern=<Pattern>'.
            // Otherwise the XSLT is looked up by template name. The trailing quote closes the href
            // value.
            if (template.CssData != null)
                attribute += LocalURL + "/InvoiceTemplate/GetXSLTbyPattern/" + this.ComID + "?pattern=" + Pattern + "' ";
            else
                attribute += LocalURL + "/InvoiceTemplate/GetXSLTbyTempName/" + template.TemplateName + "' ";

            xproc = xmlDoc.CreateProcessingInstruction("xml-stylesheet", attribute);

            // Inserted before the root element, because an xml-stylesheet instruction must precede
            // the document element.
            xmlDoc.InsertBefore(xproc, xmlDoc.DocumentElement);

            //remove namespace
            XDocument XDoc = Utils.GetXDocument(xmlDoc);
            // The document is converted to XDocument for the Utils helpers and then back, so from
            // here xmlDoc is a new instance.
            Utils.RemoveAttribte(XDoc);
            Utils.RemoveNamespace(XDoc);
            xmlDoc = Utils.GetXmlDocument(XDoc);

            // ChildNodes is a live list. It shrinks as nodes move and includes Content once
            // Content is appended on the next line.
            XmlNodeList NodeList = xmlDoc.DocumentElement.ChildNodes;
            XmlNode content = xmlDoc.DocumentElement.AppendChild(xmlDoc.CreateElement("Content"));

            XmlAttribute att = xmlDoc.CreateAttribute("Id");
            att.Value = "SigningData";
            content.Attributes.Append(att);

            // Each AppendChild moves the current first child into Content, and i-- cancels the
            // i++, so i stays at 0. With children A, B and Content, Count goes 3 then 2. The loop
            // stops when Content is the only child left, after moving A and B.
            for (int i = 0; i < NodeList.Count - 1; i++)
            {
                content.AppendChild(NodeList[i]);
                i--;
            }

            // RemoveAll drops the root's attributes as well as its children. Content, which now
            // holds all the data, is then reattached as the root's sole child.
            xmlDoc.DocumentElement.RemoveAll();
            xmlDoc.DocumentElement.AppendChild(content);

            return xmlDoc.OuterXml;
        }

        public virtual string SerializeToXML()
        {
            return "";
        }
        public virtual void DeserializeFromXML(string XML)
        {
            throw new NotSupportedException();
        }

        public virtual string Fkey { get; set; }

        public virtual bool Certified { get; set; }

        public virtual string CertifiedID { get; set; }

        public virtual string CertifiedData { get; set; }

        [XmlIgnore]
        [IgnoreDataMember]
        public virtual decimal VATAmount { get { return 0; } set { throw new Exception("Field cannot set;"); } }

        [IgnoreDataMember]
        [XmlIgnore]
        public virtual decimal GrossValue { get { return 0; } set { throw new Exception("Field cannot set;"); } }

        [IgnoreDataMember]
        [XmlIgnore]
        public virtual decimal GrossValue0 { get { return 0; } set { throw new Exception("Field cannot set;"); } }

        [XmlIgnore]
        [IgnoreDataMember]
        public virtual decimal VatAmount0 { get { return 0; } set { throw new Exception("Field cannot set;"); } }

        [XmlIgnore]
        [IgnoreDataMember]
        public virtual decimal GrossValue5 { get { return 0; } set { throw new Exception("Field cannot set;"); } }

        [XmlIgnore]
        [IgnoreDataMember]
        public virtual decimal VatAmount5 { get { return 0; } set { throw new Exception("Field cannot set;"); } }

        [IgnoreDataMember]
        [XmlIgnore]
        public virtual decimal GrossValue10 { get { return 0; } set { throw new Exception("Field cannot set;"); } }

        [IgnoreDataMember]
        [XmlIgnore]
        public virtual decimal VatAmount10 { get { return 0; } set { throw new Exception("Field cannot set;"); } }

        public virtual string CertifiedOriginalID { get; set; }

        #endregion Properties

        private DateTime _CreateDate = DateTime.Today;
        private DateTime _PublishDate = DateTime.Today;

        private DateTime _ArisingDate = Enumerations.MinDate;

       
    }
}
