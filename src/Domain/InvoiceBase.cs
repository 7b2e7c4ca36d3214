using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.Xml;
using System.IO;
using FX.Data;
using FX.Utils;
using FX.Core;
using System.Xml.Linq;
using System.Xml.XPath;

namespace EInvoice.Core.Domain
{
    [KnownType(typeof(InvoiceVAT))]
    [DataContract(Namespace = "")]
    public abstract class InvoiceBase:IInvoice 
    {
        protected InvoiceBase()
        {}


        [DataMember(Name = "ArisingDate")]
        string performanceDateSerialized { get; set; }


        [OnSerializing]
        private void OnSerializing(StreamingContext context)
        {
            performanceDateSerialized = ArisingDate.ToString("dd/MM/yyyy HH:mm:ss");
        }

        /// <summary>
        /// Ngày lập (Ngày viết)
        /// </summary>
        private DateTime _CreateDate = DateTime.Now;
        private DateTime _PublishDate = DateTime.Today;
        private IList<AdjustInv> _Adjusts = new List<AdjustInv>();
        private IList<IProductInv> _Products = new List<IProductInv>();
       


        private DateTime _ArisingDate = Enumerations.MinDate;

        public virtual DateTime ArisingDate
        {
            get
            {
                return _ArisingDate;
            }
            set
            {
                _ArisingDate = value;
            }
        }
        [XmlIgnore]
        [IgnoreDataMember]
        public virtual string ProcessInvNote { get; set; }
        [XmlIgnore]
        [IgnoreDataMember]
        public virtual string Note { get; set; }
        /// <summary>
        /// Id của hoá đơn, Primary Key
        /// </summary>
        [IgnoreDataMember]
        [XmlElement("id")]
        public virtual int id { get; set; }
        /// <summary>
        /// ID của loại hoá đơn (Class EInvoice.Core.Domain.InvoiceCategory)
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public virtual int InvCateID { get; set; }
        /// <summary>
        /// Tên hoá đơn (text html hiển thị
        /// </summary>
        [DataMember(Name = "InvoiceName", Order = 1)]
        [XmlElement("Name")]
        public virtual string Name { get; set; }
        /// <summary>
        /// Số hoá đơn
        /// </summary>
        [XmlElement("No")]
        [DataMember(Name = "InvoiceNo", Order = 4)]
        public virtual decimal No { get; set; }
        /// <summary>
        /// Thời gian hiển thị bắt đầu (+6h GMT)
        /// </summary>
        [XmlElement("CreateDate")]
        [IgnoreDataMember]
        public virtual DateTime CreateDate
        {
            get
            {
                return _CreateDate;
            }
            set
            {
                _CreateDate = value;
            }
        }
        /// <summary>
        /// Dữ liệu XML dạng String
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public virtual string Data { get; set; }
        /// <summary>
        /// Số seri 
        /// </summary>
        [XmlElement("Serial")]
        [DataMember(Name = "SerialNo", Order = 3)]
        public virtual string Serial { get; set; }
        /// <summary>
        /// Ký hiệu Mẫu
        /// </summary>
        [DataMember(Name = "InvoicePattern", Order = 2)]
        [XmlElement("Pattern")]
        public virtual string Pattern { get; set; }
        /// <summary>
        /// ID của công ty phát hành (Class EInvoice.Core.Domain.Company)
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public virtual int ComID { get; set; }
        /// <summary>
        /// Tên công ty phát hành
        /// </summary>
        [DataMember(Name = "ComName", Order = 7)]
        [XmlElement("ComName")]
        public virtual string ComName { get; set; }
        /// <summary>
        /// SDT liên hệ công ty phát hành
        /// </summary>
        [XmlElement("ComPhone")]
        [DataMember(Name = "ComPhone", Order = 10)]
        public virtual string ComPhone { get; set; }
        /// <summary>
        /// Địa chỉ công ty phát hành
        /// </summary>
        [DataMember(Name = "ComAddress", Order = 9)]
        [XmlElement("ComAddress")]
        public virtual string ComAddress { get; set; }
        /// <summary>
        /// MST công ty phát hành
        /// </summary>
        [XmlElement("ComTaxCode")]
        [DataMember(Name = "ComTaxCode", Order = 8)]
        public virtual string ComTaxCode { get; set; }
        /// <summary>
        /// Tên ngân hàng
        /// </summary>
        [DataMember(Name = "ComBankName", Order = 12)]
        [XmlElement("ComBankName")]
        public virtual string ComBankName { get; set; }
        /// <summary>
        /// Tài khoản ngân hàng 
        /// </summary>
        [DataMember(Name = "ComBankNo", Order = 11)]
        [XmlElement("ComBankNo")]
        public virtual string ComBankNo { get; set; }
        /// <summary>
        /// Tên người mua hàng
        /// </summary>
        [XmlElement("Buyer")]
        [DataMember(Name = "Buyer", Order = 29)]
        public virtual string Buyer { get; set; }
        /// <summary>
        /// Mã khách hàng
        /// </summary>
        [DataMember(Name = "CusCode", Order = 13)]
        [XmlElement("CusCode")]
        public virtual string CusCode { get; set; }
        /// <summary>
        /// Tên đơn vị mua hàng
        /// </summary>
        [XmlElement("CusName")]
        [DataMember(Name = "CusName", Order = 14)]
        public virtual string CusName { get; set; }
        /// <summary>
        /// Địa chỉ khách hàng
        /// </summary>
        [XmlElement("CusAddress")]
        [DataMember(Name = "CusAddress", Order = 17)]
        public virtual string CusAddress { get; set; }
        /// <summary>
        /// SDT khách hàng
        /// </summary>
        [DataMember(Name = "CusPhone", Order = 16)]
        [XmlElement("CusPhone")]
        public virtual string CusPhone { get; set; }
        /// <summary>
        /// Tên ngân hàng khách hàng
        /// </summary>
        [DataMember(Name = "CusBankName", Order = 18)]
        [XmlElement("CusBankName")]
        public virtual string CusBankName { get; set; }
        /// <summary>
        /// Tài khoản ngân hàng khách hàng
        /// </summary>
        [DataMember(Name = "CusBankNo", Order = 19)]
        [XmlElement("CusBankNo")]
        public virtual string CusBankNo { get; set; }
        /// <summary>
        /// Mã số thuế khách hàng
        /// </summary>
        [DataMember(Name = "CusTaxCode", Order = 15)]
        [XmlElement("CusTaxCode")]
        public virtual string CusTaxCode { get; set; }
        /// <summary>
        /// Loại hoá đơn (Kế thừa từ Class EInvoice.Core.Domain.InvoiceCategory)
        /// </summary>
        [XmlElement("Type")]
        [IgnoreDataMember]
        public virtual InvoiceType Type { get; set; }
        /// <summary>
        /// Trạng thái hoá đơn (Kế thừa từ Class EInvoice.Core.Domain.InvoiceCategory)
        /// </summary>
        [XmlElement("Status")]
        [IgnoreDataMember]
        public virtual InvoiceStatus Status { get; set; }
        /// <summary>
        /// Trạng thái hoá đơn chuyển đổi tạm thời
        /// </summary>
        [XmlElement("ConversionStatus")]
        [IgnoreDataMember]
        public virtual bool Converted { get; set; }
        /// <summary>
        /// Hình thức thanh toán
        /// </summary>
        [DataMember(Name = "Kind_of_Payment", Order = 6)]
        [XmlElement("PaymentMethod")]
        public virtual string PaymentMethod { get; set; }
        /// <summary>
        /// Ngày viết
        /// </summary>
        [XmlElement("PublishDate")]
        [IgnoreDataMember]
        public virtual DateTime PublishDate
        {
            get
            {
                return _PublishDate;
            }
            set
            {
                _PublishDate = value;
            }
        }
        /// <summary>
        /// Trạng thái thanh toán hoá đơn  (Class EInvoice.Core.Domain.Payment)
        /// </summary>
        [IgnoreDataMember]
        [XmlElement("PaymentStatus")]
        public virtual Payment PaymentStatus { get; set; }

        [XmlIgnore]
        [IgnoreDataMember]
        [IgnoreJsonMember]
        public virtual IList<AdjustInv> Adjusts
        {
            get
            {
                return _Adjusts;
            }
            set
            {
                _Adjusts = value;
            }
        }

        /// <summary>
        /// Trạng thái chữ ký người mua (Class EInvoice.Core.Domain.cusSignStatus)
        /// </summary>
        [IgnoreDataMember]
         [XmlIgnore]
        public virtual cusSignStatus CusSignStatus { get; set; }
        /// <summary>
        /// Username người tạo
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public virtual string CreateBy { get; set; }
        /// <summary>
        /// Username người phát hành
        /// </summary>
        [IgnoreDataMember]
        [XmlIgnore]
        public virtual string PublishBy { get; set; }
         /// <summary>
        /// Dữ liệu XML chữ ký cho HĐ
        /// </summary>
        public virtual string GetXMLData()
        {
            
            List<Type> lstType = new List<Type> {
                typeof(ProductInv)
            };
            if (string.IsNullOrEmpty(Fkey)) Fkey = this.ComID.ToString() + this.Pattern.Replace("/", "") + this.Serial.Replace("/", "") + No.ToString();
            DataContractSerializer dcs = new DataContractSerializer(GetType(), lstType);
            MemoryStream ms = new MemoryStream();
            dcs.WriteObject(ms, this);
            XmlDocument xml = new XmlDocument();
            xml.PreserveWhitespace = true;
            xml.LoadXml(System.Text.Encoding.UTF8.GetString(ms.ToArray()));

            XmlProcessingInstruction nodeStyleSheet;
            InvTemplate template = InvServiceFactory.GetTemplateByPattern(Pattern, ComID);
            string value = "type='text/xsl' href='";
            Company Com = ((EInvoiceContext)FXContext.Current).CurrentCompany;
            string PublishDomain = System.Configuration.ConfigurationManager.AppSettings["PublishDomain"];
            if (Com.Config.Keys.Contains("PublishDomain")) PublishDomain = Com.Config["PublishDomain"];
            if (template.CssData != null) value += PublishDomain + "/InvoiceTemplate/GetXSLTbyPattern/" + this.ComID + "?pattern=" + this.Pattern + "' ";
            else value += PublishDomain + "/InvoiceTemplate/GetXSLTbyTempName/" + template.TemplateName + "' ";

            nodeStyleSheet =
                xml.CreateProcessingInstruction("xml-stylesheet",value
                    );       

            xml.InsertBefore(nodeStyleSheet, xml.DocumentElement);

            XDocument xDoc = Utils.GetXDocument(xml);
            Utils.RemoveAttribte(xDoc);
            Utils.RemoveNamespace(xDoc);
           xml = Utils.GetXmlDocument(xDoc);
           
            XmlNodeList childList = xml.DocumentElement.ChildNodes;
            XmlNode parentNode = xml.DocumentElement.AppendChild(xml.CreateElement("Content"));
            XmlAttribute attrId = xml.CreateAttribute("Id");
            attrId.Value = "SigningData";
            parentNode.Attributes.Append(attrId);

            for (int i = 0; i < childList.Count - 1; i++)
            {
                parentNode.AppendChild(childList[i]);
                i--;
            }

            xml.DocumentElement.RemoveAll();
            xml.DocumentElement.AppendChild(parentNode);
            if (Type == InvoiceType.ForReplace)
            {
                var node = xml.GetElementsByTagName("Content")[0].AppendChild(xml.CreateElement("isReplace"));

                node.InnerText = ProcessInvNote;
            }
            else if (Type == InvoiceType.ForAdjustAccrete
                || Type == InvoiceType.ForAdjustInfo
                 || Type == InvoiceType.ForAdjustReduce)
            {
                var node = xml.GetElementsByTagName("Content")[0].AppendChild(xml.CreateElement("isAdjust"));

                node.InnerText = ProcessInvNote;
            }
            return xml.OuterXml;


        }


        [IgnoreDataMember]
        [XmlIgnore]
        public virtual IList<IProductInv> Products
        {
            get
            {
                return _Products;
            }
            set
            {
                _Products = value;
            }
        }
        public virtual string SerializeToXML()
        {
            return "";
        }

        public virtual void DeserializeFromXML(string XML)
        {
            throw new Exception("this function is not implement");
        }
        
        public virtual string Fkey { get; set; }

        /// <summary>
        /// Tổng tiền (Tiền hàng + tiền thuế)
        /// </summary>
        [XmlElement("Total")]
        [DataMember(Name = "Total", Order = 20)]
        public virtual decimal Total { get; set; }

        /// <summary>
        /// Tiền thuế
        /// </summary>
        [XmlElement("VATAmount")]
        [DataMember(Name = "VAT_Amount", Order = 21)]
        public virtual decimal VATAmount { get; set; }

        /// <summary>
        /// Tiền hàng
        /// </summary>
        [DataMember(Name = "Amount", Order = 25)]
        [XmlElement("Amount")]
        public virtual decimal Amount { get; set; }

        /// <summary>
        /// Số tiền viết bằng chữ
        /// </summary>
        [XmlElement("AmountInWords")]
        [DataMember(Name = "Amount_words", Order = 26)]
        public virtual string AmountInWords { get; set; }
        [XmlElement("GrossValue")]
        [DataMember(Name = "GrossValue", Order = 30)]
        public abstract decimal GrossValue { get; set; }



        [XmlElement("GrossValue0")]
        [DataMember(Name = "GrossValue0", Order = 31)]
        public abstract decimal GrossValue0 { get; set; }

        [XmlElement("VatAmount0")]
        [DataMember(Name = "VatAmount0", Order = 32)]
        public abstract decimal VatAmount0 { get; set; }

        [XmlElement("GrossValue5")]
        [DataMember(Name = "GrossValue5", Order = 33)]
        public abstract decimal GrossValue5 { get; set; }

        [XmlElement("VatAmount5")]
        [DataMember(Name = "VatAmount5", Order = 34)]
        public abstract decimal VatAmount5 { get; set; }

        [XmlElement("GrossValue10")]
        [DataMember(Name = "GrossValue10", Order = 35)]
        public abstract decimal GrossValue10 { get; set; }

        [XmlElement("VatAmount10")]
        [DataMember(Name = "VatAmount10", Order = 36)]
        public abstract decimal VatAmount10 { get; set; }
        public virtual bool Certified { get; set; }
        public virtual string CertifiedID { get; set; }
        public virtual string CertifiedData { get; set; }
        public virtual string CertifiedOriginalID { get; set; }
    }
}
