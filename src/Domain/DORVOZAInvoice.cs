/*
 * Maps one ticket-style invoice between three XML forms: a hand-built element tree from
 * SerializeToXML whose root name follows the invoice Type, an inbound document that
 * DeserializeFromXML merges into the current object, and DataContractSerializer output from
 * GetXMLData that is wrapped for signing and display. DeserializeFromXML first seeds seller fields
 * from the current company in FXContext, then overwrites each field whose element is present. Once
 * TicketType is known, it splits each new product amount into net and 10% VAT while adding to
 * VATAmount and Total. Products live in the base Products collection, which deserializeProduct
 * fills and ProductList exposes as ProductInv. GetXMLData reads the company context and the
 * invoice template, so Pattern and ComID must be set before it runs, plus Serial and No when Fkey
 * is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using FX.Core;

namespace EInvoice.Core.Domain
{
    /// <summary>
    /// Class Invocie
    /// </summary>
    [DataContract(Name = "Invoice", Namespace = "")]
    [XmlType("Invoice")]
    public class DORVOZAInvoice : EInvoice.Core.Domain.InvoiceBase
    {
        /// <summary>
        /// Only the attribute-driven serializers carry this value; the hand-written SerializeToXML
        /// and DeserializeFromXML neither write nor read it.
        /// </summary>
        [DataMember(Name = "Extra")]
        [XmlElement("Extra")]
        public virtual string Extra{ get; set; }

        /// <summary>
        /// The data-contract name VAT_Rate differs from the XmlSerializer name VATRate, so each
        /// form uses its own element name; the hand-built XML uses VATRate. DeserializeFromXML
        /// parses it with Convert.ToInt32, so a fractional rate such as "10.5" throws
        /// FormatException, and at the end that method sets it to 10 whatever was parsed.
        /// </summary>
        [DataMember(Name = "VAT_Rate")]
        [XmlElement("VATRate")]
        public virtual float VATRate{ get; set; }

        /// <summary>
        /// When the inbound XML has no TicketCode element, DeserializeFromXML derives one from a
        /// SHA-1 hash of the XML text, so identical input text yields the same code.
        /// </summary>
        [XmlElement("TicketCode")]
        [DataMember(Name = "TicketCode")]
        public virtual string TicketCode{ get; set; }

        [XmlElement("CVCode")]
        [DataMember(Name = "CVCode")]
        public virtual string CVCode{ get; set; }

        /// <summary>
        /// Selects how DeserializeFromXML prices each new product: values below 7 and 7 through 12
        /// use the same one-eleventh VAT split, 13 through 17 add fee and insurance handling, and
        /// any other value leaves the amount untouched and outside the totals.
        /// </summary>
        [XmlElement("TicketType")]
        [DataMember(Name = "TicketType")]
        public virtual int TicketType{ get; set; }

        [XmlElement("StaffCode")]
        [DataMember(Name = "StaffCode")]
        public virtual string StaffCode{ get; set; }

        /// <summary>
        /// SerializeToXML writes this with decimal ToString and DeserializeFromXML reads it with
        /// Convert.ToDecimal, both in the current culture, so writer and reader must agree on the
        /// decimal separator.
        /// </summary>
        [DataMember(Name = "InsurranceRate")]
        [XmlElement("InsurranceRate")]
        public virtual decimal InsurranceRate{ get; set; }

        [XmlArray("Products")]
        [DataMember(Name = "Products")]
        public virtual List<ProductInv> ProductList
        {
            // Builds a new list on every read, casting each Products entry with as, so an entry
            // that is not a ProductInv appears as null, and adding to the returned list leaves
            // Products unchanged.
            get{ return Products.Select(pr=> pr as ProductInv).ToList(); }
        }

        /// <summary>
        /// Element names and order are fixed here rather than by a serializer: header and customer
        /// fields, the Products list, then totals, type, date and note. Numbers use
        /// culture-dependent ToString, Type is written as its integer value, and ArisingDate as
        /// dd/MM/yyyy with no time part.
        /// </summary>
        public override string SerializeToXML()
        {
            string xml = "";
            try
            {
                var xmlDocument = new System.Xml.XmlDocument();
                System.Xml.XmlNode xNodeInvoice = xmlDocument.CreateElement("Invoice");
                // Replacement invoices get the root ReplaceInv and the three adjustment types get
                // AdjustInv; every other Type keeps Invoice. The child elements are the same in
                // all three cases.
                if(Type == InvoiceType.ForReplace)
                    xNodeInvoice = xmlDocument.CreateElement("ReplaceInv");
                else if(Type == InvoiceType.ForAdjustAccrete || Type == InvoiceType.ForAdjustInfo || Type == InvoiceType.ForAdjustReduce)
                    xNodeInvoice = xmlDocument.CreateElement("AdjustInv");
                
                if(xNodeInvoice != null)
                    xmlDocument.AppendChild(xNodeInvoice);
                
                // The key element carries Fkey; DeserializeFromXML reads no key element, so that
                // method does not restore this value.
                System.Xml.XmlNode xNodeKey = xmlDocument.CreateElement("key");
                xNodeKey.InnerText = this.Fkey;
                xNodeInvoice.AppendChild(xNodeKey);
                
                System.Xml.XmlNode xNodeComAddress = xmlDocument.CreateElement("ComAddress");
                xNodeComAddress.InnerText = this.ComAddress;
                xNodeInvoice.AppendChild(xNodeComAddress);
                
                System.Xml.XmlNode xNodeComBankNo = xmlDocument.CreateElement("ComBankNo");
                xNodeComBankNo.InnerText = this.ComBankNo;
                xNodeInvoice.AppendChild(xNodeComBankNo);
                
                System.Xml.XmlNode xNodeCusCode = xmlDocument.CreateElement("CusCode");
                xNodeCusCode.InnerText = this.CusCode;
                xNodeInvoice.AppendChild(xNodeCusCode);
                
                System.Xml.XmlNode xNodeCusName = xmlDocument.CreateElement("CusName");
                xNodeCusName.InnerText = this.CusName;
                xNodeInvoice.AppendChild(xNodeCusName);
                
                System.Xml.XmlNode xNodeCusBankNo = xmlDocument.CreateElement("CusBankNo");
                xNodeCusBankNo.InnerText = this.CusBankNo;
                xNodeInvoice.AppendChild(xNodeCusBankNo);
                
                System.Xml.XmlNode xNodeBuyer = xmlDocument.CreateElement("Buyer");
                xNodeBuyer.InnerText = this.Buyer;
                xNodeInvoice.AppendChild(xNodeBuyer);
                
                System.Xml.XmlNode xNodeCusAddress = xmlDocument.CreateElement("CusAddress");
                xNodeCusAddress.InnerText = this.CusAddress;
                xNodeInvoice.AppendChild(xNodeCusAddress);
                
                System.Xml.XmlNode xNodeCusPhone = xmlDocument.CreateElement("CusPhone");
                xNodeCusPhone.InnerText = this.CusPhone;
                xNodeInvoice.AppendChild(xNodeCusPhone);
                
                System.Xml.XmlNode xNodeCusTaxCode = xmlDocument.CreateElement("CusTaxCode");
                xNodeCusTaxCode.InnerText = this.CusTaxCode;
                xNodeInvoice.AppendChild(xNodeCusTaxCode);
                
                System.Xml.XmlNode xNodePaymentMethod = xmlDocument.CreateElement("PaymentMethod");
                xNodePaymentMethod.InnerText = this.PaymentMethod;
                xNodeInvoice.AppendChild(xNodePaymentMethod);
                
                System.Xml.XmlNode xNodeTicketCode = xmlDocument.CreateElement("TicketCode");
                xNodeTicketCode.InnerText = this.TicketCode;
                xNodeInvoice.AppendChild(xNodeTicketCode);
                
                System.Xml.XmlNode xNodeTicketType = xmlDocument.CreateElement("TicketType");
                xNodeTicketType.InnerText = this.TicketType.ToString();
                xNodeInvoice.AppendChild(xNodeTicketType);
                
                System.Xml.XmlNode xNodeCVCode = xmlDocument.CreateElement("CVCode");
                xNodeCVCode.InnerText = this.CVCode;
                xNodeInvoice.AppendChild(xNodeCVCode);
                
                System.Xml.XmlNode xNodeStaffCode = xmlDocument.CreateElement("StaffCode");
                xNodeStaffCode.InnerText = this.StaffCode;
                xNodeInvoice.AppendChild(xNodeStaffCode);
                
                System.Xml.XmlNode xNodeInsurranceRate = xmlDocument.CreateElement("InsurranceRate");
                xNodeInsurranceRate.InnerText = this.InsurranceRate.ToString();
                xNodeInvoice.AppendChild(xNodeInsurranceRate);
                
                System.Xml.XmlNode xNodeProducts = xmlDocument.CreateElement("Products");
                xNodeInvoice.AppendChild(xNodeProducts);
                
                // Each product contributes only code, name, price, quantity, unit and amount; no
                // id is written, and the VAT, discount and VAT-amount fields that
                // deserializeProduct can read are not written.
                foreach(var p in Products)
                {
                    System.Xml.XmlNode xNodeProduct = xmlDocument.CreateElement("Product");
                    xNodeProducts.AppendChild(xNodeProduct);
                    
                    System.Xml.XmlNode xNodeCode = xmlDocument.CreateElement("Code");
                    xNodeCode.InnerText = p.Code;
                    xNodeProduct.AppendChild(xNodeCode);
                    
                    System.Xml.XmlNode xNodeName = xmlDocument.CreateElement("ProdName");
                    xNodeName.InnerText = p.Name;
                    xNodeProduct.AppendChild(xNodeName);
                    
                    System.Xml.XmlNode xNodePrice = xmlDocument.CreateElement("ProdPrice");
                    xNodePrice.InnerText = p.Price.ToString();
                    xNodeProduct.AppendChild(xNodePrice);
                    
                    System.Xml.XmlNode xNodeQuantity = xmlDocument.CreateElement("ProdQuantity");
                    xNodeQuantity.InnerText = p.Quantity.ToString();
                    xNodeProduct.AppendChild(xNodeQuantity);
                    
                    System.Xml.XmlNode xNodeProdUnit = xmlDocument.CreateElement("ProdUnit");
                    xNodeProdUnit.InnerText = p.Unit;
                    xNodeProduct.AppendChild(xNodeProdUnit);
                    
                    System.Xml.XmlNode xNodeAmount = xmlDocument.CreateElement("Amount");
                    xNodeAmount.InnerText = p.Amount.ToString();
                    xNodeProduct.AppendChild(xNodeAmount);
                }
                
                System.Xml.XmlNode xNodeTotal = xmlDocument.CreateElement("Total");
                xNodeTotal.InnerText = this.Total.ToString();
                xNodeInvoice.AppendChild(xNodeTotal);
                
                System.Xml.XmlNode xNodeVATRate = xmlDocument.CreateElement("VATRate");
                xNodeVATRate.InnerText = this.VATRate.ToString();
                xNodeInvoice.AppendChild(xNodeVATRate);
                
                System.Xml.XmlNode xNodeVATAmount = xmlDocument.CreateElement("VATAmount");
                xNodeVATAmount.InnerText = this.VATAmount.ToString();
                xNodeInvoice.AppendChild(xNodeVATAmount);
                
                // A second element named Amount, directly under the root after Products, holds the
                // invoice amount; DeserializeFromXML looks only at direct children of the root, so
                // it reads this one and not the per-product Amount.
                System.Xml.XmlNode xNodeAmount2 = xmlDocument.CreateElement("Amount");
                xNodeAmount2.InnerText = this.Amount.ToString();
                xNodeInvoice.AppendChild(xNodeAmount2);
                
                System.Xml.XmlNode xNodeAmountInWords = xmlDocument.CreateElement("AmountInWords");
                xNodeAmountInWords.InnerText = this.AmountInWords;
                xNodeInvoice.AppendChild(xNodeAmountInWords);
                
                System.Xml.XmlNode xNodeType = xmlDocument.CreateElement("Type");
                xNodeType.InnerText = ((int)this.Type).ToString();
                xNodeInvoice.AppendChild(xNodeType);
                
                System.Xml.XmlNode xNodeArisingDate = xmlDocument.CreateElement("ArisingDate");
                xNodeArisingDate.InnerText = this.ArisingDate.ToString("dd/MM/yyyy");
                xNodeInvoice.AppendChild(xNodeArisingDate);
                
                System.Xml.XmlNode xNodeNote = xmlDocument.CreateElement("Note");
                xNodeNote.InnerText = this.Note;
                xNodeInvoice.AppendChild(xNodeNote);
                
                xml = xmlDocument.OuterXml;
                return xml;
            }
            catch(Exception ex)
            {
                xml = ex.Message;
                throw ex;
            }
        }
        
        /// <summary>
        /// Copies each optional child into a new ProductInv. Text fields are taken as they are,
        /// even when empty, while numeric fields are skipped when absent or blank so they keep
        /// their defaults. VATRate and Discount go through Convert.ToInt32, so a value such as
        /// "5.5" throws FormatException, whereas price, quantity and the amounts accept decimals in
        /// the current culture.
        /// </summary>
        private EInvoice.Core.Domain.ProductInv deserializeProduct(System.Xml.Linq.XElement el)
        {
            EInvoice.Core.Domain.ProductInv p = new EInvoice.Core.Domain.ProductInv();
            if(el.Element("Code") != null)
                p.Code = el.Element("Code").Value;
            if(el.Element("ProdName") != null)
                p.Name = el.Element("ProdName").Value;
            if(el.Element("ProdPrice") != null && !string.IsNullOrWhiteSpace(el.Element("ProdPrice").Value))
                p.Price = System.Convert.ToDecimal(el.Element("ProdPrice").Value);
            if(el.Element("ProdQuantity") != null && !string.IsNullOrWhiteSpace(el.Element("ProdQuantity").Value))
                p.Quantity = System.Convert.ToDecimal(el.Element("ProdQuantity").Value);
            if(el.Element("ProdUnit") != null)
                p.Unit = el.Element("ProdUnit").Value;
            if(el.Element("Amount") != null && !string.IsNullOrWhiteSpace(el.Element("Amount").Value))
                p.Amount = System.Convert.ToDecimal(el.Element("Amount").Value);
            if(el.Element("VATRate") != null && !string.IsNullOrWhiteSpace(el.Element("VATRate").Value))
                p.VATRate = System.Convert.ToInt32(el.Element("VATRate").Value);
            if(el.Element("Discount") != null && !string.IsNullOrWhiteSpace(el.Element("Discount").Value))
                p.Discount = System.Convert.ToInt32(el.Element("Discount").Value);
            if(el.Element("VATAmount") != null && !string.IsNullOrWhiteSpace(el.Element("VATAmount").Value))
                p.VATAmount = System.Convert.ToDecimal(el.Element("VATAmount").Value);
            if(el.Element("DiscountAmount") != null && !string.IsNullOrWhiteSpace(el.Element("DiscountAmount").Value))
                p.DiscountAmount = System.Convert.ToDecimal(el.Element("DiscountAmount").Value);
            // Every product built here gets ProdType 1, whatever the input contains.
            p.ProdType = 1;
            return p;
        }
        
        /// <summary>
        /// Only direct children of the root are read; each present element overwrites the matching
        /// field and an absent one leaves the current value. FXContext.Current must be an
        /// EInvoiceContext with a current company. The root must contain a Products element,
        /// because without it productsElem is null and the next call throws.
        /// </summary>
        public override void DeserializeFromXML(string XML)
        {
            // ComID always comes from the current company, never from the XML.
            Company com = ((EInvoiceContext)FXContext.Current).CurrentCompany;
            ComID = com.id;
            // The company's seller details are copied only while ComName is still null; any Com*
            // elements in the XML then override them one by one.
            if(this.ComName == null)
            {
                this.ComName = com.Name;
                this.ComAddress = com.Address;
                this.ComBankName = com.BankName;
                this.ComBankNo = com.BankNumber;
                this.ComTaxCode = com.TaxCode;
                this.ComPhone = com.Phone;
            }
            
            var doc = XElement.Parse(XML);
            
            if(doc.Element("ComName") != null)
                ComName = doc.Element("ComName").Value;
            if(doc.Element("ComAddress") != null)
                ComAddress = doc.Element("ComAddress").Value;
            if(doc.Element("ComPhone") != null)
                ComPhone = doc.Element("ComPhone").Value;
            if(doc.Element("ComBankName") != null)
                ComBankName = doc.Element("ComBankName").Value;
            if(doc.Element("ComBankNo") != null)
                ComBankNo = doc.Element("ComBankNo").Value;
            if(doc.Element("ComTaxCode") != null)
                ComTaxCode = doc.Element("ComTaxCode").Value;
            if(doc.Element("CusName") != null)
                CusName = doc.Element("CusName").Value;
            if(doc.Element("Buyer") != null)
                Buyer = doc.Element("Buyer").Value;
            if(doc.Element("CusAddress") != null)
                CusAddress = doc.Element("CusAddress").Value;
            if(doc.Element("CusCode") != null)
                CusCode = doc.Element("CusCode").Value;
            if(doc.Element("CusTaxCode") != null)
                CusTaxCode = doc.Element("CusTaxCode").Value;
            if(doc.Element("CusBankName") != null)
                CusBankName = doc.Element("CusBankName").Value;
            if(doc.Element("CusBankNo") != null)
                CusBankNo = doc.Element("CusBankNo").Value;
            if(doc.Element("CusPhone") != null)
                CusPhone = doc.Element("CusPhone").Value;
            if(doc.Element("StaffCode") != null)
                StaffCode = doc.Element("StaffCode").Value;
            if(doc.Element("CVCode") != null)
                CVCode = doc.Element("CVCode").Value;
            if(doc.Element("PaymentMethod") != null)
                PaymentMethod = doc.Element("PaymentMethod").Value;
            if(doc.Element("AmountInWords") != null)
                AmountInWords = doc.Element("AmountInWords").Value;
            if(doc.Element("Name") != null)
                this.Name = doc.Element("Name").Value;
            if(doc.Element("Serial") != null)
                 this.Serial = doc.Element("Serial").Value;
            if(doc.Element("Pattern") != null)
                 this.Pattern = doc.Element("Pattern").Value;
            // DateTime.Parse follows the current culture, unlike ArisingDate below, which uses a
            // fixed pattern.
            if(doc.Element("CreateDate") != null)
                this.CreateDate = DateTime.Parse(doc.Element("CreateDate").Value);
            if(doc.Element("PublishDate") != null)
                this.PublishDate = DateTime.Parse(doc.Element("PublishDate").Value);
            if(doc.Element("VATRate") != null && !string.IsNullOrWhiteSpace(doc.Element("VATRate").Value))
                this.VATRate = System.Convert.ToInt32(doc.Element("VATRate").Value);
            // VATAmount and Amount go through Convert.ToInt64, so the document must give whole
            // numbers; "1500.5" throws FormatException.
            if(doc.Element("VATAmount") != null && !string.IsNullOrWhiteSpace(doc.Element("VATAmount").Value))
                this.VATAmount = System.Convert.ToInt64(doc.Element("VATAmount").Value);
            if(doc.Element("Amount") != null && !string.IsNullOrWhiteSpace(doc.Element("Amount").Value))
                this.Amount = System.Convert.ToInt64(doc.Element("Amount").Value);
            // Without a TicketCode the code is derived: the XML string is encoded as UTF-16 and
            // hashed with SHA-1. The first four hash bytes are read as an unsigned 32-bit number
            // in machine byte order and written in decimal, so the result has at most ten digits.
            if(doc.Element("TicketCode") == null)
            {
                byte[] data = System.Text.Encoding.Unicode.GetBytes(XML);
                System.Security.Cryptography.SHA1 sha = System.Security.Cryptography.SHA1.Create();
                byte[] result = sha.ComputeHash(data);
                this.TicketCode = BitConverter.ToUInt32(result, 0).ToString();
            }
            else
                this.TicketCode = doc.Element("TicketCode").Value;
            // TicketType must be set before the product loop below, because it picks the pricing
            // branch for every new product.
            if(doc.Element("TicketType") != null && !string.IsNullOrWhiteSpace(doc.Element("TicketType").Value))
                this.TicketType = System.Convert.ToInt32(doc.Element("TicketType").Value);
            if(doc.Element("InsurranceRate") != null && !string.IsNullOrWhiteSpace(doc.Element("InsurranceRate").Value))
                this.InsurranceRate = System.Convert.ToDecimal(doc.Element("InsurranceRate").Value);
            // The Total read here is the starting point for the sums below, which add to it rather
            // than replace it; VATAmount likewise keeps any value read above or held before.
            if(doc.Element("Total") != null && !string.IsNullOrWhiteSpace(doc.Element("Total").Value))
                this.Total = System.Convert.ToDecimal(doc.Element("Total").Value);
            if(doc.Element("PaymentStatus") != null && !string.IsNullOrWhiteSpace(doc.Element("PaymentStatus").Value))
                this.PaymentStatus = (EInvoice.Core.Domain.Payment)System.Convert.ToInt32(doc.Element("PaymentStatus").Value);

            // The date is read with a fixed day-first pattern, so 07/11 means day 7 of month 11.
            // Without the element, today's date is formatted and parsed back, which drops the time
            // of day and leaves midnight.
            if(doc.Element("ArisingDate") != null && !string.IsNullOrWhiteSpace(doc.Element("ArisingDate").Value))
                ArisingDate = DateTime.ParseExact(doc.Element("ArisingDate").Value, "dd/MM/yyyy", new System.Globalization.CultureInfo("en-US"));
            else
                ArisingDate = DateTime.ParseExact(DateTime.Now.ToString("dd/MM/yyyy"), "dd/MM/yyyy", new System.Globalization.CultureInfo("en-US"));
                
            if(doc.Element("Note") != null)
                Note = doc.Element("Note").Value;
            
            // The id texts under all products are concatenated into one string. An existing
            // product counts as present when its id text occurs anywhere in that string, which is
            // a substring test, not a comparison of whole ids.
            var productsElem = doc.Element("Products");
            var products = productsElem.Elements("Product").ToList();
            var productI = productsElem.Elements("Product").Elements("id").ToList();
            var proId = string.Concat(productI.Nodes());

            // olds holds the existing products to update in place and deleted those to drop; both
            // are lists built before any change to Products.
            var olds = this.Products.Where(p=>proId.Contains(p.id.ToString())).ToList();
            var deleted = this.Products.Where(p=>!proId.Contains(p.id.ToString())).ToList();
            
            // Without an id on the root, every product element is treated as new, even if it
            // carries its own id, and no existing product is removed or updated.
            if(doc.Element("id") == null)
            {
                //insert new Product
                foreach(var el in products)
                {
                    ProductInv p = deserializeProduct(el);

                    // The line amount is taken as gross including 10% VAT, and the amount minus
                    // one eleventh is the net: 110 gives 100, VATAmount grows by 10 and Total by
                    // 100. The branch for 7 through 12 below applies the same split.
                    if(TicketType < 7) // đối với vé vận tài/hóa đơn hàng hóa
                    {
                        p.Amount = p.Amount - p.Amount / 11;
                        VATAmount +=  p.Amount * 10 / 100;
                        Total += p.Amount;
                    }
                    if(TicketType >=7 && TicketType <= 12) // đối với vé điện tử
                    {
                        p.Amount = p.Amount - p.Amount / 11;
                        VATAmount +=  p.Amount * 10 / 100;
                        Total += p.Amount;
                    }
                    if(TicketType>= 13 && TicketType <= 17)
                    {
                        // Lines without a Code are fees or insurance. A name containing either of
                        // the first two markers is subtracted from Total and one containing the
                        // third is added. None of them changes VATAmount or its own Amount, and a
                        // line whose Name is null throws here.
                        if(string.IsNullOrWhiteSpace(p.Code))
                        {
                            if(p.Name.Contains("Phí dịch vụ trả vé"))
                                Total = Total - p.Amount;
                            if(p.Name.Contains("Phí đổi mức"))
                                Total = Total - p.Amount;
                            if(p.Name.Contains("Bảo hiểm"))
                                Total +=  p.Amount;
                        }
                        else
                        {
                            // Coded lines keep a fixed 1000 out of the VAT split: 12000 gives
                            // 12000 - 11000/11 - 1000 = 10000 net, adding 1000 to VATAmount and
                            // 10000 to Total.
                            p.Amount = p.Amount - (p.Amount - 1000) / 11 - 1000;
                            VATAmount +=  p.Amount * 10 / 100;
                            Total += p.Amount;
                        }
                    }
                    // Products whose TicketType fits no range are still added, unchanged and
                    // outside the totals.
                    this.Products.Add(p);
                }
            }
            else
            {
                // With a root id, elements without an id are added as new, and elements with an id
                // replace the existing product of the same id.
                foreach(var el in products)
                {
                    if(el.Element("id") == null)
                    {
                        ProductInv p = deserializeProduct(el);

                        if(TicketType < 7) // đối với vé vận tài/hóa đơn hàng hóa
                        {
                            p.Amount = p.Amount - p.Amount / 11;
                            VATAmount +=  p.Amount * 10 / 100;
                            Total += p.Amount;
                        }
                        if(TicketType >=7 && TicketType <= 12) // đối với vé điện tử
                        {
                            p.Amount = p.Amount - p.Amount / 11;
                            VATAmount +=  p.Amount * 10 / 100;
                            Total += p.Amount;
                        }
                        if(TicketType >= 13 && TicketType <= 17)
                        {
                            if(string.IsNullOrWhiteSpace(p.Code))
                            {
                                if(p.Name.Contains("Phí dịch vụ trả vé"))
                                    Total = Total - p.Amount;
                                if(p.Name.Contains("Phí đổi mức"))
                                    Total = Total - p.Amount;
                                if(p.Name.Contains("Bảo hiểm"))
                                    Total +=  p.Amount;
                            }
                            else
                            {
                                // Unlike the all-new path above, coded lines here use the plain
                                // one-eleventh split with no fixed 1000, so 12000 nets about
                                // 10909.09 instead of 10000.
                                p.Amount = p.Amount - p.Amount / 11;
                                VATAmount +=  p.Amount * 10 / 100;
                                Total += p.Amount;
                            }
                        }
                        this.Products.Add(p);
                    }
                    else
                    {
                        // Products not named by any id are removed only when at least one element
                        // carries an id, and the removal runs again for each such element.
                        foreach(var p in deleted)
                        {
                            ProductInv dbPro = (ProductInv)p;
                            this.Products.Remove(dbPro);
                        }
                        // Updated products are rebuilt entirely from the element and keep only
                        // their id; their pricing is not recomputed and VATAmount and Total are
                        // not adjusted for them.
                        ProductInv pro = deserializeProduct(el);
                        for(int i =0; i < olds.Count; i++)
                        {
                            // Unlike the substring test above, the id here must equal the
                            // element's id text exactly.
                            if(olds[i].id.ToString() != el.Element("id").Value) continue;
                            pro.id = olds[i].id;
                            this.Products[this.Products.IndexOf(olds[i])] = pro;
                        }
                    }
                }
            }
            
            // VATRate is set to 10 whatever was parsed, and VatAmount10 is recomputed from the
            // final Total, so a Total of 100000 gives 10000.
            this.VATRate = 10;
            this.VatAmount10 = Total * 10/100;
            // AmountInWords is filled only when no non-blank value came in, using Amount converted
            // to long.
            if(string.IsNullOrWhiteSpace(AmountInWords))
                AmountInWords = NumberToLeter.DocTienBangChu((long)Amount);
        }
        
        /// <summary>
        /// Produces the signing form of the invoice in several steps. The whole object is written
        /// as data-contract XML and a stylesheet instruction pointing at the invoice template is
        /// added. Every root child is then moved into a Content element with Id SigningData.
        /// Finally a replace or adjust marker goes inside Content and QR data goes outside it.
        /// </summary>
        public override string GetXMLData()
        {
            List<Type> knownTypes = new List<Type>();
            // ProductInv is registered as a known type so the DataContractSerializer can write
            // Products entries of that type.
            knownTypes.Add(typeof(ProductInv));
            // A missing Fkey is built from ComID, Pattern and Serial with slashes removed, then
            // No: ComID 5, Pattern "A/1", Serial "B/2" and No 7 give "5A1B27". Pattern and Serial
            // must be non-null on this path.
            if(string.IsNullOrEmpty(Fkey))
            {
                Fkey = this.ComID.ToString() + this.Pattern.Replace("/","") + this.Serial.Replace("/","") + this.No.ToString();
            }
            var dcs = new DataContractSerializer(this.GetType(), knownTypes);
            MemoryStream ms = new MemoryStream();
            dcs.WriteObject(ms, this);
            
            var xmldoc = new XmlDocument();
            // The stream bytes are decoded as UTF-8 for LoadXml, and PreserveWhitespace keeps text
            // nodes exactly as written.
            xmldoc.PreserveWhitespace = true;
            xmldoc.LoadXml(Encoding.UTF8.GetString(ms.ToArray()));
            // add link se hien thi hoa don
            InvTemplate template = InvServiceFactory.GetTemplateByPattern(Pattern, ComID);
            string uri = "type='text/xsl' href='";
            Company currentCompany = ((EInvoiceContext)FXContext.Current).CurrentCompany;
            // The domain from application settings is replaced by the company's own PublishDomain
            // setting when the company config has that key.
            var strUrl = System.Configuration.ConfigurationManager.AppSettings["PublishDomain"];
            if(currentCompany.Config.Keys.Contains("PublishDomain"))
                strUrl = currentCompany.Config["PublishDomain"];
            // Templates with CssData are addressed by company and pattern, and all others by
            // template name.
            if(template.CssData != null)
            {
                uri += strUrl + "/InvoiceTemplate/GetXSLTbyPattern/" + ComID + "?pattern=" + this.Pattern + "' ";
            }
            else
            {
                uri += strUrl + "/InvoiceTemplate/GetXSLTbyTempName/" + template.TemplateName + "' ";
            }
            
            // The xml-stylesheet instruction goes before the root element so a viewer can apply
            // the XSLT at that address.
            XmlProcessingInstruction pi = xmldoc.CreateProcessingInstruction("xml-stylesheet", uri);
            xmldoc.InsertBefore(pi, xmldoc.DocumentElement);
            
            // The document is converted to an XDocument for the Utils calls and converted back, so
            // every later step works on the rebuilt XmlDocument.
            var xdoc = Utils.GetXDocument(xmldoc);
            Utils.RemoveAttribte(xdoc);
            Utils.RemoveNamespace(xdoc);
            xmldoc = Utils.GetXmlDocument(xdoc);
            
            // ChildNodes is live: appending a child to Content moves it out of the root and the
            // list shrinks. Setting i back to i-1 makes the loop take index 0 every time, and the
            // Count-1 bound stops it once only Content, the last child, remains. With children A,
            // B, C and Content, the loop moves A, B and C in that order and ends when Count is 1.
            System.Xml.XmlNodeList xmlNodeList = xmldoc.DocumentElement.ChildNodes;
            XmlNode newNode = xmldoc.DocumentElement.AppendChild(
                                          xmldoc.CreateElement("Content"));
            XmlAttribute ido = xmldoc.CreateAttribute("Id");
            ido.Value = "SigningData";
            newNode.Attributes.Append(ido);
            for(int i=0;i<xmlNodeList.Count-1;i++ )
            {
                newNode.AppendChild(xmlNodeList[i]);
                i = i-1;
            }
            
            // RemoveAll also strips the root's attributes; Content is then put back as the root's
            // only child.
            xmldoc.DocumentElement.RemoveAll();
            xmldoc.DocumentElement.AppendChild(newNode);
            
            // The marker holds ProcessInvNote and is added inside Content, beside the other data
            // under the SigningData id.
            if(Type == InvoiceType.ForReplace)
            {
                XmlNode Invtype = xmldoc.GetElementsByTagName("Content")[0].AppendChild(xmldoc.CreateElement("isReplace"));
                Invtype.InnerText = ProcessInvNote;
            }
            else if(Type == InvoiceType.ForAdjustAccrete || Type == InvoiceType.ForAdjustInfo || Type == InvoiceType.ForAdjustReduce)
            {
                XmlNode Invtype = xmldoc.GetElementsByTagName("Content")[0].AppendChild(xmldoc.CreateElement("isAdjust"));
                Invtype.InnerText = ProcessInvNote;
            }
            
            // qrCodeData goes to the first element named Invoice, which is the root under this
            // type's data contract, after Content, so it lies outside the SigningData block. Its
            // fields are joined by semicolons in a fixed order, each formatted by default ToString
            // in the current culture, so a semicolon inside any field changes how the string
            // splits.
            XmlNode qrCodeData = xmldoc.GetElementsByTagName("Invoice")[0].AppendChild(xmldoc.CreateElement("qrCodeData"));
            string qrStr = string.Format("{0};{1};{2};{3};{4};{5};{6};{7};{8}", this.Fkey, this.CusTaxCode, this.Amount, this.VATAmount, this.PublishDate, this.Pattern, this.Serial, this.No, this.ComID);
            qrCodeData.InnerText = qrStr;
            
            return xmldoc.OuterXml;
        }

        /// <summary>
        /// These are plain auto-properties overriding the base members; of them only VatAmount10 is
        /// assigned in this class, in DeserializeFromXML.
        /// </summary>
        public override decimal GrossValue
        {
            get;
            set;
        }

        public override decimal GrossValue0
        {
            get;
            set;
        }

        public override decimal VatAmount0
        {
            get;
            set;
        }

        public override decimal GrossValue5
        {
            get;
            set;
        }

        public override decimal VatAmount5
        {
            get;
            set;
        }

        public override decimal GrossValue10
        {
            get;
            set;
        }

        public override decimal VatAmount10
        {
            get;
            set;
        }
        
    }
}
