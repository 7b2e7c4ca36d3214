/*
 * Holds the export variant of the invoice model and converts it to and from XML. SerializeToXML
 * writes the whole object through XmlSerializer. DeserializeFromXML instead reads a fixed set of
 * child elements by hand. It fills company details from the current context's company when the XML
 * carries no ComName, then merges the Products element into the inherited Products collection. The
 * two methods are not symmetric: the writer emits every serializable member, while the reader
 * picks only the element names it names explicitly. The VAT and gross figures are plain stored
 * values, and nothing in this class derives them from the product lines.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;


namespace EInvoice.Core.Domain
{
    /// <summary>
    /// Both the XML type and the data contract are named Invoice, with an empty data contract
    /// namespace, so serialized output is labelled Invoice rather than with the class name.
    /// </summary>
    [XmlType("Invoice"), DataContract(Name = "Invoice", Namespace = "")]
	public class InvExport : InvoiceBase
	{
		/// <summary>
		/// Defaults to the moment the object is constructed. DeserializeFromXML never reads a
		/// ContractDate element, so after a parse this value keeps that default unless a caller
		/// sets it.
		/// </summary>
		private System.DateTime _ContractDate = System.DateTime.Now;

		/// <summary>
		/// String data type
		/// </summary>
		private string _ComMail;

		/// <summary>
		/// String data type
		/// </summary>
		private string _CusFax;

		/// <summary>
		/// String data type
		/// </summary>
		private string _ContractNo;

		/// <summary>
		/// String data type
		/// </summary>
		private string _DeliveryPlace;

		/// <summary>
		/// String data type
		/// </summary>
		private string _ReceivingPlace;

		/// <summary>
		/// String data type
		/// </summary>
		private string _Transport;

		/// <summary>
		/// Decimal data type
		/// </summary>
		private decimal _VATAmount;

		/// <summary>
		/// Decimal data type
		/// </summary>
		private decimal _AmountWithoutVAT;

		/// <summary>
		/// Decimal data type
		/// </summary>
		private decimal _GrossValue;

		/// <summary>
		/// Decimal data type
		/// </summary>
		private decimal _GrossValue0;

		/// <summary>
		/// Decimal data type
		/// </summary>
		private decimal _VatAmount0;

		/// <summary>
		/// Decimal data type
		/// </summary>
		private decimal _GrossValue5;

		/// <summary>
		/// Decimal data type
		/// </summary>
		private decimal _VatAmount5;

		/// <summary>
		/// Decimal data type
		/// </summary>
		private decimal _GrossValue10;

		/// <summary>
		/// Decimal data type
		/// </summary>
		private decimal _VatAmount10;

		public InvExport()
		{
		}
        [XmlElement("ComMail")]
        [DataMember(Name = "ComMail")]
		public virtual string ComMail
		{
			get
			{
				return _ComMail;
			}
			set
			{
				_ComMail = value;
			}
		}

        [DataMember(Name = "CusFax")]
        [XmlElement("CusFax")]
		public virtual string CusFax
		{
			get
			{
				return _CusFax;
			}
			set
			{
				_CusFax = value;
			}
		}

        [DataMember(Name = "ContractNo")]
        [XmlElement("ContractNo")]
		public virtual string ContractNo
		{
			get
			{
				return _ContractNo;
			}
			set
			{
				_ContractNo = value;
			}
		}

        [XmlElement("ContractDate")]
        [DataMember(Name = "ContractDate")]
		public virtual System.DateTime ContractDate
		{
			get
			{
				return _ContractDate;
			}
			set
			{
				_ContractDate = value;
			}
		}

        [XmlElement("DeliveryPlace")]
        [DataMember(Name = "DeliveryPlace")]
		public virtual string DeliveryPlace
		{
			get
			{
				return _DeliveryPlace;
			}
			set
			{
				_DeliveryPlace = value;
			}
		}

        [XmlElement("ReceivingPlace")]
        [DataMember(Name = "ReceivingPlace")]
		public virtual string ReceivingPlace
		{
			get
			{
				return _ReceivingPlace;
			}
			set
			{
				_ReceivingPlace = value;
			}
		}

        [DataMember(Name = "Transport")]
        [XmlElement("Transport")]
		public virtual string Transport
		{
			get
			{
				return _Transport;
			}
			set
			{
				_Transport = value;
			}
		}

        /// <summary>
        /// Read-only projection of the inherited Products collection, written under a Products
        /// array element. Each item is cast with as, so an entry that is not a ProductInv appears
        /// as null. The list is rebuilt on every get, so adding to or removing from the returned
        /// list does not change Products.
        /// </summary>
        [XmlArray("Products")]
        [DataMember(Name = "Products")]
        public virtual List<ProductInv> ProductList
        {
            get
            {
                return this.Products.Select(pr => pr as ProductInv).ToList();
            }
        }

        /// <summary>
        /// Produces an XML fragment. The declaration is omitted, and mapping the empty prefix to
        /// the empty namespace stops the serializer from adding the xsi and xsd namespace
        /// attributes to the root element.
        /// </summary>
        public override string SerializeToXML()
        {
            StringBuilder builder = new StringBuilder();

            XmlWriterSettings defaultSettings = new XmlWriterSettings()
            {
                OmitXmlDeclaration = true,
            };
            XmlSerializerNamespaces emptyNamepsaces = new XmlSerializerNamespaces();
            emptyNamepsaces.Add("", "");

            var writer = XmlWriter.Create(builder, defaultSettings);
            var serializer = new XmlSerializer(typeof(InvExport));
            serializer.Serialize(writer, this, emptyNamepsaces);
            return builder.ToString();
        }

        /// <summary>
        /// Fills this invoice from an XML string whose root holds the fields as child elements.
        /// Each scalar field is copied only when its element exists, so an absent element leaves
        /// the current value untouched. Dates use DateTime.Parse and numbers use Convert.ToDecimal
        /// or Convert.ToInt32, all under the current culture, and each throws FormatException on
        /// text it cannot read.
        /// </summary>
        public override void DeserializeFromXML(string XML)
        {
            // The current context must be an EInvoiceContext. Its company supplies ComID and the
            // fallback company details further down.
            var com = ((EInvoiceContext)FX.Core.FXContext.Current).CurrentCompany;

            // XElement.Parse throws XmlException on malformed input before any field of this
            // object is changed.
            XElement elements = XElement.Parse(XML);
            if (elements.Element("ComName") != null)
                this.ComName = elements.Element("ComName").Value;
            if (elements.Element("ComAddress") != null)
                this.ComAddress = elements.Element("ComAddress").Value;
            if (elements.Element("ComPhone") != null)
                this.ComPhone = elements.Element("ComPhone").Value;
            if (elements.Element("ComBankName") != null)
                this.ComBankName = elements.Element("ComBankName").Value;
            if (elements.Element("ComBankNo") != null)
                this.ComBankNo = elements.Element("ComBankNo").Value;
            if (elements.Element("ComMail") != null)
                this.ComMail = elements.Element("ComMail").Value;

            if (elements.Element("CusName") != null)
                this.CusName = elements.Element("CusName").Value;
            if (elements.Element("CusAddress") != null)
                this.CusAddress = elements.Element("CusAddress").Value;
            if (elements.Element("CusCode") != null)
                this.CusCode = elements.Element("CusCode").Value;
            if (elements.Element("CusTaxCode") != null)
                this.CusTaxCode = elements.Element("CusTaxCode").Value;
            if (elements.Element("CusBankName") != null)
                this.CusBankName = elements.Element("CusBankName").Value;
            if (elements.Element("CusBankNo") != null)
                this.CusBankNo = elements.Element("CusBankNo").Value;
            if (elements.Element("CusPhone") != null)
                this.CusPhone = elements.Element("CusPhone").Value;
            if (elements.Element("PaymentMethod") != null)
                this.PaymentMethod = elements.Element("PaymentMethod").Value;
            if (elements.Element("AmountInWords") != null)
                this.AmountInWords = elements.Element("AmountInWords").Value;

            if (elements.Element("Name") != null)
                this.Name = elements.Element("Name").Value;
            if (elements.Element("Serial") != null)
                this.Serial = elements.Element("Serial").Value;
            if (elements.Element("Pattern") != null)
                this.Pattern = elements.Element("Pattern").Value;

            if (elements.Element("CreateDate") != null)
                this.CreateDate = DateTime.Parse(elements.Element("CreateDate").Value);
            if (elements.Element("PublishDate") != null)
                this.PublishDate = DateTime.Parse(elements.Element("PublishDate").Value);

            if (elements.Element("Amount") != null)
                this.Amount = Convert.ToDecimal(elements.Element("Amount").Value);

            // ComID is never read from the XML; it is always set to the current company's id. The
            // company block below is copied only when ComName is still null after parsing. A
            // present but empty ComName element yields an empty string, which skips the fallback.
            this.ComID = com.id;
            if (ComName == null)
            {
                this.ComName = com.Name;
                this.ComAddress = com.Address;
                this.ComBankName = com.BankName;
                this.ComBankNo = com.BankNumber;
                this.ComTaxCode = com.TaxCode;
                this.ComPhone = com.Phone;
                this.ComMail = com.Email;
            }

            
            // Expects a Products element: without one, productsElem is null and the Elements call
            // on the next line throws NullReferenceException.
            var productsElem = elements.Element("Products");
            var procducts = productsElem.Elements("Product").ToList();
            var ids = productsElem.Elements("Product").Elements("id").ToList();
            // innerXml is the text of every Product/id element joined without separators, and it
            // is used only for the substring tests below.
            var innerXml = string.Concat(ids.Nodes());
            // Existing products are split by whether their id text occurs anywhere in innerXml.
            // For example, incoming ids 5 and 7 give innerXml 57, so existing product 5 goes to
            // update and existing product 9 goes to removes. Both lists are built before any
            // additions, so new lines added below are never in them.
            List<IProductInv> removes = this.Products.Where(p => !innerXml.Contains(p.id.ToString())).ToList();
            List<IProductInv> update = this.Products.Where(p => innerXml.Contains(p.id.ToString())).ToList();
            // With no id element on the invoice root, the invoice is treated as new. Every Product
            // element becomes a new ProductInv appended to Products, and existing lines are
            // neither removed nor updated.
            if (elements.Element("id") == null)
            {
                foreach (XElement p in procducts)
                {
                    ProductInv pInv = new ProductInv();
                    if (p.Element("Name") != null)
                        pInv.Name = p.Element("Name").Value;
                    if (p.Element("Price") != null)
                        pInv.Price = Convert.ToDecimal(p.Element("Price").Value);
                    if (p.Element("Quantity") != null)
                        pInv.Quantity = Convert.ToDecimal(p.Element("Quantity").Value);
                    if (p.Element("Unit") != null)
                        pInv.Unit = p.Element("Unit").Value;
                    if (p.Element("Amount") != null)
                        pInv.Amount = Convert.ToDecimal(p.Element("Amount").Value);
                    // Discount is parsed as an integer, unlike the other numeric fields, so text
                    // such as 2.5 throws FormatException.
                    if (p.Element("Discount") != null)
                        pInv.Discount = Convert.ToInt32(p.Element("Discount").Value);
                    if (p.Element("DiscountAmount") != null)
                        pInv.DiscountAmount = Convert.ToDecimal(p.Element("DiscountAmount").Value);
                    this.Products.Add(pInv);
                }
            }
            else
            {
                // For an invoice that has an id, Product elements without an id are appended as
                // new lines, while those with an id drive removal and update of existing lines.
                foreach (XElement p in procducts)
                {
                    if (p.Element("id") == null)
                    {
                        ProductInv pInv = new ProductInv();
                        if (p.Element("Name") != null)
                            pInv.Name = p.Element("Name").Value;
                        if (p.Element("Price") != null)
                            pInv.Price = Convert.ToDecimal(p.Element("Price").Value);
                        if (p.Element("Quantity") != null)
                            pInv.Quantity = Convert.ToDecimal(p.Element("Quantity").Value);
                        if (p.Element("Unit") != null)
                            pInv.Unit = p.Element("Unit").Value;
                        if (p.Element("Amount") != null)
                            pInv.Amount = Convert.ToDecimal(p.Element("Amount").Value);
                        if (p.Element("Discount") != null)
                            pInv.Discount = Convert.ToInt32(p.Element("Discount").Value);
                        if (p.Element("DiscountAmount") != null)
                            pInv.DiscountAmount = Convert.ToDecimal(p.Element("DiscountAmount").Value);
                        this.Products.Add(pInv);
                    }
                    else
                    {
                        // Every existing product whose id text is absent from innerXml is removed.
                        // This runs again for each Product element that carries an id, so the
                        // removals happen only when at least one Product element has an id.
                        foreach (IProductInv pp in removes)
                        {
                            var prodInv = (ProductInv)pp;
                            this.Products.Remove(prodInv);
                        }
                        // Updates match by exact string equality between the stored id and the
                        // element's id text, a stricter test than the substring test that built
                        // update.
                        foreach (IProductInv pp in update.Where(u => u.id.ToString() == p.Element("id").Value))
                        {
                            var prodInv = (ProductInv)pp;
                            if (p.Element("Name") != null)
                                prodInv.Name = p.Element("Name").Value;
                            if (p.Element("Price") != null)
                                prodInv.Price = Convert.ToDecimal(p.Element("Price").Value);
                            if (p.Element("Quantity") != null)
                                prodInv.Quantity = Convert.ToDecimal(p.Element("Quantity").Value);
                            if (p.Element("Unit") != null)
                                prodInv.Unit = p.Element("Unit").Value;
                            if (p.Element("Amount") != null)
                                prodInv.Amount = Convert.ToDecimal(p.Element("Amount").Value);
                            if (p.Element("DiscountAmount") != null)
                                prodInv.DiscountAmount = Convert.ToDecimal(p.Element("DiscountAmount").Value);
                        }
                    }
                }
            }
            
        }

        /// <summary>
        /// These VAT, amount and gross properties only hold what callers assign. DeserializeFromXML
        /// sets none of them, so they keep their previous values across a parse.
        /// </summary>
        public override decimal VATAmount
        {
            get { return _VATAmount; }
            set { _VATAmount = value; }
        }

        public virtual decimal AmountWithoutVAT
        {
            get { return _AmountWithoutVAT; }
            set { _AmountWithoutVAT = value; }
        }

        public override decimal GrossValue
        {
            get { return _GrossValue; }
            set { _GrossValue = value; }
        }

        public override decimal GrossValue0
        {
            get { return _GrossValue0; }
            set { _GrossValue0 = value; }
        }

        public override decimal VatAmount0
        {
            get { return _VatAmount0; }
            set { _VatAmount0 = value; }
        }

        public override decimal GrossValue5
        {
            get { return _GrossValue5; }
            set { _GrossValue5 = value; }
        }

        public override decimal VatAmount5
        {
            get { return _VatAmount5; }
            set { _VatAmount5 = value; }
        }

        public override decimal GrossValue10
        {
            get { return _GrossValue10; }
            set { _GrossValue10 = value; }
        }

        public override decimal VatAmount10
        {
            get { return _VatAmount10; }
            set { _VatAmount10 = value; }
        }


	}
}
