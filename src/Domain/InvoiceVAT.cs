/*
 * Converts a VAT invoice between its object form and XML. SerializeToXML builds an invoice, replacement
 * or adjustment document with System.Xml. DeserializeFromXML reads incoming XML with LINQ to XML: it
 * first fills the seller fields from the current company, then lets any matching elements override
 * them. Each line item is parsed by deserializeProduct. Whether the root and each Product carry an
 * id element decides whether items are appended to Products, kept, or removed from it. The gross
 * and VAT totals with numeric suffixes are stored values here, set only during deserialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using system = System;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Xml.Linq;
using System.Xml.Serialization;
using FX.Data;
namespace EInvoice.Core.Domain
{
    /// <summary>
    /// Both the XML serializer and the data contract use the name "Invoice" with an empty
    /// namespace, so serialized output does not carry the class name InvoiceVAT.
    /// </summary>
    [XmlTypeAttribute(AnonymousType = false, TypeName = "Invoice")]
    [DataContractAttribute(Name = "Invoice", Namespace = "")]
    public class InvoiceVAT : InvoiceBase
    {
        /// <summary>
        /// Backing fields for the properties below; none is computed from the line items, they hold
        /// whatever was last assigned or parsed.
        /// </summary>
        private string extra;
        private float vatRate;
        private string kindOfService;
        /// <summary>
        /// The six suffixed fields that follow are read from the same-named elements in
        /// DeserializeFromXML, and SerializeToXML never writes them.
        /// </summary>
        private decimal grossValue;
        private decimal grossValue0;
        private decimal vatAmount0;
        private decimal grossValue5;
        private decimal vatAmount5;
        private decimal grossValue10;
        private decimal vatAmount10;

        /// <summary>
        /// Data-contract order 28 places Extra after Products (order 27) in contract output.
        /// </summary>
        [DataMember(Name = "Extra", Order = 28)]
        [XmlElement(ElementName = "Extra")]
        public virtual string Extra
        {
            get => extra;
            set => extra = value;
        }

        /// <summary>
        /// The data-contract name "VAT_Rate" differs from the XML element name "VATRate", so the
        /// two formats spell this field differently.
        /// </summary>
        [XmlElement("VATRate")]
        [DataMember(Name = "VAT_Rate")]
        public virtual float VATRate
        {
            get => vatRate;
            set => vatRate = value;
        }

        [DataMember(Name = "KindOfService", Order = 5)]
        [XmlElement("KindOfService")]
        public virtual string KindOfService
        {
            get => kindOfService;
            set => kindOfService = value;
        }

        /// <summary>
        /// Read-only view used for serialization; it builds a new list on every get, so adding to
        /// the returned list does not change Products.
        /// </summary>
        [DataMember(Name = "Products", Order = 27)]
        [XmlArray("Products")]
        public virtual List<ProductInv> ProductList
        {
            get
            {
                // The `as` cast yields null for any entry of Products that is not a ProductInv, so
                // such entries appear as null items rather than raising an error.
                return (from pr in this.Products
                        select pr as ProductInv).ToList();
            }
        }

        /// <summary>
        /// Writes a fixed sequence of elements under a root chosen by Type, with one Product
        /// element per item in Products, and returns the document's OuterXml. No XML declaration is
        /// added.
        /// </summary>
        public override string SerializeToXML()
        {
            string result = "";
            try
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                System.Xml.XmlNode invRoot = doc.CreateElement("Invoice");
                // ForReplace gets the root ReplaceInv; the three adjustment kinds (accrete, info,
                // reduce) share the root AdjustInv; any other invoice keeps the root Invoice.
                if (Type == InvoiceType.ForReplace)
                {
                    invRoot = doc.CreateElement("ReplaceInv");
                }
                else if (Type == InvoiceType.ForAdjustAccrete || Type == InvoiceType.ForAdjustInfo || Type == InvoiceType.ForAdjustReduce)
                {
                    invRoot = doc.CreateElement("AdjustInv");
                }
                if (invRoot != null) doc.AppendChild(invRoot);
                // The customer-side and payment fields follow in a fixed order; only ComAddress is
                // written from the seller details, and the key element carries Fkey.
                System.Xml.XmlNode fkey = doc.CreateElement("key");
                fkey.InnerText = this.Fkey;
                invRoot.AppendChild(fkey);
                System.Xml.XmlNode ComAddress = doc.CreateElement("ComAddress");
                ComAddress.InnerText = this.ComAddress;
                invRoot.AppendChild(ComAddress);
                System.Xml.XmlNode CusCode = doc.CreateElement("CusCode");
                CusCode.InnerText = this.CusCode;
                invRoot.AppendChild(CusCode);
                System.Xml.XmlNode CusName = doc.CreateElement("CusName");
                CusName.InnerText = this.CusName;
                invRoot.AppendChild(CusName);
                System.Xml.XmlNode Buyer = doc.CreateElement("Buyer");
                Buyer.InnerText = this.Buyer;
                invRoot.AppendChild(Buyer);
                System.Xml.XmlNode CusAddress = doc.CreateElement("CusAddress");
                CusAddress.InnerText = this.CusAddress;
                invRoot.AppendChild(CusAddress);
                System.Xml.XmlNode CusPhone = doc.CreateElement("CusPhone");
                CusPhone.InnerText = this.CusPhone;
                invRoot.AppendChild(CusPhone);
                System.Xml.XmlNode CusTaxCode = doc.CreateElement("CusTaxCode");
                CusTaxCode.InnerText = this.CusTaxCode;
                invRoot.AppendChild(CusTaxCode);
                System.Xml.XmlNode PaymentMethod = doc.CreateElement("PaymentMethod");
                PaymentMethod.InnerText = this.PaymentMethod;
                invRoot.AppendChild(PaymentMethod);
                System.Xml.XmlNode KindOfService = doc.CreateElement("KindOfService");
                KindOfService.InnerText = this.KindOfService;
                invRoot.AppendChild(KindOfService);
                System.Xml.XmlNode prolist = doc.CreateElement("Products");
                invRoot.AppendChild(prolist);
                // Each item is read through IProductInv, and only name, price, quantity, unit and
                // amount are written, so Code, VATRate, Discount and the other fields that
                // deserializeProduct reads are not emitted.
                foreach (IProductInv pro in this.Products)
                {
                    System.Xml.XmlNode product = doc.CreateElement("Product");
                    prolist.AppendChild(product);
                    System.Xml.XmlNode ProdName = doc.CreateElement("ProdName");
                    ProdName.InnerText = pro.Name;
                    product.AppendChild(ProdName);
                    System.Xml.XmlNode ProdPrice = doc.CreateElement("ProdPrice");
                    // Numbers are formatted with the current thread culture, so under a
                    // comma-decimal culture 1.5 becomes "1,5". Convert.ToDecimal in
                    // deserializeProduct also parses with the current culture, so both directions
                    // agree only when they run under the same culture.
                    ProdPrice.InnerText = pro.Price.ToString();
                    product.AppendChild(ProdPrice);
                    System.Xml.XmlNode ProdQuantity = doc.CreateElement("ProdQuantity");
                    ProdQuantity.InnerText = pro.Quantity.ToString();
                    product.AppendChild(ProdQuantity);
                    System.Xml.XmlNode ProdUnit = doc.CreateElement("ProdUnit");
                    ProdUnit.InnerText = pro.Unit;
                    product.AppendChild(ProdUnit);
                    System.Xml.XmlNode Amount = doc.CreateElement("Amount");
                    Amount.InnerText = pro.Amount.ToString();
                    product.AppendChild(Amount);

                }
                // The invoice-level totals are copied as stored and are not recomputed from the
                // products written above.
                System.Xml.XmlNode Total = doc.CreateElement("Total");
                Total.InnerText = this.Total.ToString();
                invRoot.AppendChild(Total);
                System.Xml.XmlNode VATRate = doc.CreateElement("VATRate");
                VATRate.InnerText = this.VATRate.ToString();
                invRoot.AppendChild(VATRate);
                System.Xml.XmlNode VATAmount = doc.CreateElement("VATAmount");
                VATAmount.InnerText = this.VATAmount.ToString();
                invRoot.AppendChild(VATAmount);
                // A second element named Amount is written at root level; it is separate from the
                // per-product Amount elements inside each Product.
                System.Xml.XmlNode Amount1 = doc.CreateElement("Amount");
                Amount1.InnerText = this.Amount.ToString();
                invRoot.AppendChild(Amount1);
                System.Xml.XmlNode AmountInWords = doc.CreateElement("AmountInWords");
                AmountInWords.InnerText = this.AmountInWords;
                invRoot.AppendChild(AmountInWords);
                System.Xml.XmlNode Extra = doc.CreateElement("Extra");
                Extra.InnerText = this.Extra;
                invRoot.AppendChild(Extra);
                System.Xml.XmlNode TypeNode = doc.CreateElement("Type");
                // The enum is written as its underlying integer, not its name, so readers must map
                // the number back to InvoiceType.
                TypeNode.InnerText = ((int)this.Type).ToString();
                invRoot.AppendChild(TypeNode);
                System.Xml.XmlNode ArisingDate = doc.CreateElement("ArisingDate");
                // Day-first pattern that matches the ParseExact format DeserializeFromXML uses for
                // ArisingDate.
                ArisingDate.InnerText = this.ArisingDate.ToString("dd/MM/yyyy");
                invRoot.AppendChild(ArisingDate);

                System.Xml.XmlNode Note = doc.CreateElement("Note");
                Note.InnerText = this.Note;
                invRoot.AppendChild(Note);
                result = doc.OuterXml;
                return result;
            }
            catch (Exception ex)
            {
                result = ex.Message;
                throw ex;
            }
        }

        #region Deserialize

        /// <summary>
        /// Maps one Product element to a new ProductInv. Text fields are copied whenever the
        /// element exists, even when it is empty. Numeric fields are parsed only when the text is
        /// not blank, so a missing or blank value leaves the ProductInv default. Non-numeric text
        /// throws FormatException from Convert.
        /// </summary>
        private ProductInv deserializeProduct(XElement el)
        {
            var pro = new ProductInv();
            if (el.Element("ProdName") != null)
                pro.Name = el.Element("ProdName").Value;
            if (el.Element("Code") != null)
                pro.Code = el.Element("Code").Value;
            if (el.Element("Remark") != null)
                pro.Remark = el.Element("Remark").Value;
            if (el.Element("Total") != null && !string.IsNullOrWhiteSpace(el.Element("Total").Value))
                pro.Total = Convert.ToDecimal(el.Element("Total").Value);
            if (el.Element("ProdPrice") != null && !string.IsNullOrWhiteSpace(el.Element("ProdPrice").Value))
                pro.Price = Convert.ToDecimal(el.Element("ProdPrice").Value);
            if (el.Element("ProdQuantity") != null && !string.IsNullOrWhiteSpace(el.Element("ProdQuantity").Value))
                pro.Quantity = Convert.ToDecimal(el.Element("ProdQuantity").Value);
            if (el.Element("ProdUnit") != null)
                pro.Unit = el.Element("ProdUnit").Value;
            if (el.Element("Amount") != null && !string.IsNullOrWhiteSpace(el.Element("Amount").Value))
                pro.Amount = Convert.ToDecimal(el.Element("Amount").Value);
            // VATRate and Discount are parsed as integers, so text with a fractional part such as
            // "7.5" fails here instead of being rounded.
            if (el.Element("VATRate") != null && !string.IsNullOrWhiteSpace(el.Element("VATRate").Value))
                pro.VATRate = Convert.ToInt32(el.Element("VATRate").Value);
            if (el.Element("Discount") != null && !string.IsNullOrWhiteSpace(el.Element("Discount").Value))
                pro.Discount = Convert.ToInt32(el.Element("Discount").Value);
            if (el.Element("VATAmount") != null && !string.IsNullOrWhiteSpace(el.Element("VATAmount").Value))
                pro.VATAmount = Convert.ToDecimal(el.Element("VATAmount").Value);
            if (el.Element("DiscountAmount") != null && !string.IsNullOrWhiteSpace(el.Element("DiscountAmount").Value))
                pro.DiscountAmount = Convert.ToDecimal(el.Element("DiscountAmount").Value);
            // Unlike Name, Code, Remark and Unit, the two extra fields skip blank text, so an
            // empty Extra1 leaves the property unset rather than setting it to an empty string.
            if (el.Element("Extra1") != null && !string.IsNullOrWhiteSpace(el.Element("Extra1").Value))
                pro.Extra1 = el.Element("Extra1").Value;
            if (el.Element("Extra2") != null && !string.IsNullOrWhiteSpace(el.Element("Extra2").Value))
                pro.Extra2 = el.Element("Extra2").Value;
            // Every product read from XML is given ProdType 1, whatever the input says.
            pro.ProdType = 1;
            return pro;
        }

        /// <summary>
        /// Fills this invoice from XML in three stages: company defaults, scalar header fields,
        /// then reconciliation of Products. Elements that are absent leave the current value
        /// untouched, so calling this on an existing invoice merges the XML into it.
        /// </summary>
        public override void DeserializeFromXML(string XML)
        {
            //add company information
            var company = ((EInvoiceContext)FX.Core.FXContext.Current).CurrentCompany;
            // ComID always comes from the current company and cannot be overridden by the XML.
            this.ComID = company.id;
            // The company defaults are applied only when ComName is null, which treats an invoice
            // with no seller name as new. An invoice that already has a name keeps its seller
            // fields unless the XML supplies them below.
            if (this.ComName == null)
            {
                this.ComName = company.Name;
                this.ComAddress = company.Address;
                this.ComBankName = company.BankName;
                this.ComBankNo = company.BankNumber;
                this.ComTaxCode = company.TaxCode;
                this.ComPhone = company.Phone;
            }
            // XElement.Parse throws XmlException on malformed input before any field from the XML
            // is applied; the company fields set above stay applied.
            XElement invoice = XElement.Parse(XML);
            if (invoice.Element("ComName") != null)
                this.ComName = invoice.Element("ComName").Value;
            if (invoice.Element("ComAddress") != null)
                this.ComAddress = invoice.Element("ComAddress").Value;
            if (invoice.Element("ComPhone") != null)
                this.ComPhone = invoice.Element("ComPhone").Value;
            if (invoice.Element("ComBankName") != null)
                this.ComBankName = invoice.Element("ComBankName").Value;
            if (invoice.Element("ComBankNo") != null)
                this.ComBankNo = invoice.Element("ComBankNo").Value;
            if (invoice.Element("ComTaxCode") != null)
                this.ComTaxCode = invoice.Element("ComTaxCode").Value;
            if (invoice.Element("CusName") != null)
                this.CusName = invoice.Element("CusName").Value;
            if (invoice.Element("Buyer") != null)
                this.Buyer = invoice.Element("Buyer").Value;
            if (invoice.Element("CusAddress") != null)
                this.CusAddress = invoice.Element("CusAddress").Value;
            if (invoice.Element("CusCode") != null)
                this.CusCode = invoice.Element("CusCode").Value;
            if (invoice.Element("CusTaxCode") != null)
                this.CusTaxCode = invoice.Element("CusTaxCode").Value;
            if (invoice.Element("CusBankName") != null)
                this.CusBankName = invoice.Element("CusBankName").Value;
            if (invoice.Element("CusBankNo") != null)
                this.CusBankNo = invoice.Element("CusBankNo").Value;
            if (invoice.Element("CusPhone") != null)
                this.CusPhone = invoice.Element("CusPhone").Value;
            if (invoice.Element("PaymentMethod") != null)
                this.PaymentMethod = invoice.Element("PaymentMethod").Value;
            if (invoice.Element("AmountInWords") != null)
                this.AmountInWords = invoice.Element("AmountInWords").Value;
            if (invoice.Element("Name") != null)
                this.Name = invoice.Element("Name").Value;
            if (invoice.Element("Serial") != null)
                this.Serial = invoice.Element("Serial").Value;
            if (invoice.Element("Pattern") != null)
                this.Pattern = invoice.Element("Pattern").Value;
            // CreateDate and PublishDate use DateTime.Parse with the current culture, unlike
            // ArisingDate, which uses a fixed day-first format.
            if (invoice.Element("CreateDate") != null)
                this.CreateDate = DateTime.Parse(invoice.Element("CreateDate").Value);
            if (invoice.Element("PublishDate") != null)
                this.PublishDate = DateTime.Parse(invoice.Element("PublishDate").Value);
            // VATRate is parsed as an integer and stored into the float property.
            if (invoice.Element("VATRate") != null && !string.IsNullOrWhiteSpace(invoice.Element("VATRate").Value))
                this.VATRate = Convert.ToInt32(invoice.Element("VATRate").Value);
            if (invoice.Element("GrossValue") != null && !string.IsNullOrWhiteSpace(invoice.Element("GrossValue").Value))
                this.GrossValue = Convert.ToDecimal(invoice.Element("GrossValue").Value);
            if (invoice.Element("GrossValue0") != null && !string.IsNullOrWhiteSpace(invoice.Element("GrossValue0").Value))
                this.GrossValue0 = Convert.ToDecimal(invoice.Element("GrossValue0").Value);
            if (invoice.Element("VatAmount0") != null && !string.IsNullOrWhiteSpace(invoice.Element("VatAmount0").Value))
                this.VatAmount0 = Convert.ToDecimal(invoice.Element("VatAmount0").Value);
            if (invoice.Element("GrossValue5") != null && !string.IsNullOrWhiteSpace(invoice.Element("GrossValue5").Value))
                this.GrossValue5 = Convert.ToDecimal(invoice.Element("GrossValue5").Value);
            if (invoice.Element("VatAmount5") != null && !string.IsNullOrWhiteSpace(invoice.Element("VatAmount5").Value))
                this.VatAmount5 = Convert.ToDecimal(invoice.Element("VatAmount5").Value);
            if (invoice.Element("GrossValue10") != null && !string.IsNullOrWhiteSpace(invoice.Element("GrossValue10").Value))
                this.GrossValue10 = Convert.ToDecimal(invoice.Element("GrossValue10").Value);
            if (invoice.Element("VatAmount10") != null && !string.IsNullOrWhiteSpace(invoice.Element("VatAmount10").Value))
                this.VatAmount10 = Convert.ToDecimal(invoice.Element("VatAmount10").Value);
            if (invoice.Element("VATAmount") != null && !string.IsNullOrWhiteSpace(invoice.Element("VATAmount").Value))
                this.VATAmount = Convert.ToDecimal(invoice.Element("VATAmount").Value);
            if (invoice.Element("Amount") != null && !string.IsNullOrWhiteSpace(invoice.Element("Amount").Value))
                this.Amount = Convert.ToDecimal(invoice.Element("Amount").Value);
            if (invoice.Element("KindOfService") != null)
                this.KindOfService = invoice.Element("KindOfService").Value;
            if (invoice.Element("Total") != null && !string.IsNullOrWhiteSpace(invoice.Element("Total").Value))
                this.Total = Convert.ToDecimal(invoice.Element("Total").Value);
            if (invoice.Element("Extra") != null)
                this.Extra = invoice.Element("Extra").Value;
            // The integer is cast straight to Payment; a number with no matching member is
            // still stored as that numeric value.
            if (invoice.Element("PaymentStatus") != null && !string.IsNullOrWhiteSpace(invoice.Element("PaymentStatus").Value))
                this.PaymentStatus = (Payment)Convert.ToInt32(invoice.Element("PaymentStatus").Value);
            // With no usable ArisingDate, today is formatted and parsed back with the same
            // pattern, which yields today's date at midnight with the time of day removed.
            if (invoice.Element("ArisingDate") != null && !string.IsNullOrWhiteSpace(invoice.Element("ArisingDate").Value))
                this.ArisingDate = DateTime.ParseExact(invoice.Element("ArisingDate").Value, "dd/MM/yyyy", new System.Globalization.CultureInfo("en-US"));
            else
                this.ArisingDate = DateTime.ParseExact(DateTime.Now.ToString("dd/MM/yyyy"), "dd/MM/yyyy", new System.Globalization.CultureInfo("en-US"));
            if (invoice.Element("Note") != null)
                this.Note = invoice.Element("Note").Value;

            // List Product element
            var products = invoice.Element("Products");
            // The Products element is required: products is dereferenced without a null check, so
            // input without it throws here.
            List<XElement> element_products = (from c in products.Elements("Product") select c).ToList();
            // List Product exist
            List<XElement> list_id = (from c in products.Elements("Product").Elements("id") select c).ToList();
            // Concatenates the text of every Product/id element into one string, with no separator
            // between the ids.
            string list_idstring = string.Concat<XNode>(list_id.Nodes());
            // A stored product counts as still present when its id, written as text, occurs
            // anywhere in that concatenated string; every other stored product goes to deleted.
            // Both lists are built before any new items are added below.
            var original = this.Products.Where(p => list_idstring.Contains(p.id.ToString())).ToList(); // Product exist
            var deleted = this.Products.Where(p => !list_idstring.Contains(p.id.ToString())).ToList(); // Product not exist

            // A root id element separates updating an existing invoice from creating one; without
            // it, every Product element is appended and nothing is removed.
            if (invoice.Element("id") == null) //Create
            {
                foreach (XElement el in element_products)
                {
                    ProductInv ProductInv = deserializeProduct(el);
                    this.Products.Add(ProductInv);
                }
            }
            else
            {
                // Update path: Product elements without an id are appended as new items, and those
                // with an id trigger the removal pass and the reparse below.
                foreach (XElement el in element_products)
                {
                    if (el.Element("id") == null) // new product
                    {
                        ProductInv ProductInv = deserializeProduct(el);
                        this.Products.Add(ProductInv);
                    }
                    else //Update
                    {
                        // Products in deleted are removed from Products; the loop runs again for
                        // every Product element that has an id.
                        foreach (var delete in deleted)
                        {
                            ProductInv ProductInvd = (ProductInv)delete;
                            this.Products.Remove(ProductInvd);
                        }
                        // The element is parsed into a fresh ProductInv; the loop below puts it, with the
                        // stored id, in Products in place of the stored product with its id.
                        ProductInv ProductInvu = deserializeProduct(el);
                        for (int i = 0; i < original.Count; i++)
                        {
                            if (original[i].id.ToString() != el.Element("id").Value) continue;
                            ProductInvu.id = original[i].id;
                            this.Products[this.Products.IndexOf(original[i])] = ProductInvu;
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// The gross and VAT totals are plain overrides backed by fields in this class, with no
        /// calculation from the line items.
        /// </summary>
        public override decimal GrossValue
        {
            get => grossValue;
            set => grossValue = value;
        }

        /// <summary>
        /// The 0, 5 and 10 variants follow the same pattern, and each pairs with its same-named
        /// element in DeserializeFromXML.
        /// </summary>
        public override decimal GrossValue0
        {
            get => grossValue0;
            set => grossValue0 = value;
        }

        public override decimal VatAmount0
        {
            get => vatAmount0;
            set => vatAmount0 = value;
        }

        public override decimal GrossValue5
        {
            get => grossValue5;
            set => grossValue5 = value;
        }

        public override decimal VatAmount5
        {
            get => vatAmount5;
            set => vatAmount5 = value;
        }

        public override decimal GrossValue10
        {
            get => grossValue10;
            set => grossValue10 = value;
        }

        public override decimal VatAmount10
        {
            get => vatAmount10;
            set => vatAmount10 = value;
        }
    }
}
