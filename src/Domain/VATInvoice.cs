/*
 * Builds and reads XML representations of a VAT invoice. GetXMLData produces the namespaced
 * invoice document: an xml-stylesheet instruction pointing at the template's XSLT, an invoiceData
 * block with seller, buyer, line items, tax breakdowns by rate and totals, and a controlData
 * block. It reads company settings from FXContext.Current and the template from InvServiceFactory.
 * SerializeToXML writes a flatter, un-namespaced form whose root name follows the invoice Type.
 * DeserializeFromXML reads flat XML back, pre-filling seller fields from the current company and
 * merging Products by id through deserializeProduct. The per-rate gross and VAT amounts are plain
 * stored values that GetXMLData reads to decide which breakdown entries to emit.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using EInvoice.Core.Domain;
using FX.Core;
using FX.Data;

namespace EInvoice.Core.Domain
{
    /// <summary>
    /// DataContract and XmlType both map this class to the element name Invoice, and the data
    /// contract namespace is empty, so serialized output never carries the CLR name VATInvoice.
    /// </summary>
    [DataContract(Name = "Invoice", Namespace = "")]
    [XmlType("Invoice")]
    public class VATInvoice : InvoiceBase
    {
        /// <summary>
        /// Backing fields for the Extra, VATRate and KindOfService properties, which do nothing
        /// beyond reading and writing them.
        /// </summary>
        private string _extra;
        private float _vatRate;
        private string _kindOfService;

        /// <summary>
        /// Order 28 places Extra after Products (27) in data contract output.
        /// </summary>
        [DataMember(Name = "Extra", Order = 28)]
        [XmlElement("Extra")]
        public virtual string Extra
        {
            get { return _extra; }
            set { _extra = value; }
        }

        /// <summary>
        /// With no Order set, the data contract serializer writes VAT_Rate before all ordered
        /// members; the XmlSerializer name VATRate differs from the data contract name VAT_Rate.
        /// </summary>
        [DataMember(Name = "VAT_Rate")]
        [XmlElement("VATRate")]
        public virtual float VATRate
        {
            get { return _vatRate; }
            set { _vatRate = value; }
        }

        /// <summary>
        /// Order 5 puts KindOfService early among the ordered data contract members.
        /// </summary>
        [DataMember(Name = "KindOfService", Order = 5)]
        [XmlElement("KindOfService")]
        public virtual string KindOfService
        {
            get { return _kindOfService; }
            set { _kindOfService = value; }
        }
        /// <summary>
        /// Read-only view of Products typed as ProductInv, used by GetXMLData to write the items
        /// block.
        /// </summary>
        [XmlArray("Products")]
        [DataMember(Name = "Products", Order = 27)]
        public virtual List<ProductInv> ProductList
        {
            get
            {
                // The as-cast turns any element that is not a ProductInv into null. Each access
                // builds a new list, so adding to or removing from the result leaves Products
                // unchanged.
                return Products.Select(pr => pr as ProductInv).ToList();
            }
        }

        /// <summary>
        /// Builds the full namespaced invoice document and returns it as one string. Sections are
        /// appended in a fixed order, which sets element order in the output. The method also
        /// assigns Fkey when it is empty, so calling it changes the object.
        /// </summary>
        public override string GetXMLData()
        {
            // The cast requires FXContext.Current to be an EInvoiceContext; the company is needed
            // later for PublishDomain and the tax office code.
            var comp = ((EInvoiceContext)FXContext.Current).CurrentCompany;
            // A missing Fkey is derived by joining ComID, Pattern, Serial and No and removing
            // every slash. For example, ComID 12, Pattern 01GTKT0/001, Serial AA/14E and No 5 give
            // 1201GTKT0001AA14E5. The value is stored on the invoice and also written into
            // userDefines below.
            if (string.IsNullOrEmpty(Fkey))
            {
                this.Fkey = string.Format("{0}{1}{2}{3}", ComID, Pattern, Serial, No).Replace("/", string.Empty);
            }
            // Every element below is created with this prefix and namespace URI, so all of them
            // share the inv prefix.
            const string ns = "inv";
            const string nsURI = "http://laphoadon.gdt.gov.vn/2014/09/invoicexml/v1";
            // Passed as the standalone argument of CreateXmlDeclaration; an empty string leaves
            // standalone out of the declaration.
            string publicIDOfTheDTD = string.Empty;
            XmlDocument xdoc = new XmlDocument();

            XmlDeclaration xdec;
            xdec = xdoc.CreateXmlDeclaration("1.0", "UTF-8", publicIDOfTheDTD);
            xdoc.AppendChild(xdec);
            // The template found for this pattern and company decides which XSLT route the
            // stylesheet href uses.
            var template = InvServiceFactory.GetTemplateByPattern(Pattern, ComID);
            var rootStyleData = "type='text/xsl' href='";
            // The application-wide PublishDomain setting is the default; a company config entry
            // with the same key replaces it.
            var dommain = System.Configuration.ConfigurationManager.AppSettings["PublishDomain"];
            if (comp.Config.Keys.Contains("PublishDomain")) dommain = comp.Config["PublishDomain"];
            // A template with CssData gets the pattern-based route, built from ComID and the
            // pattern query; otherwise the route is built from the template name. The closing
            // quote and space end the href pseudo-attribute.
            if (template.CssData != null)
                rootStyleData += dommain + "/InvoiceTemplate/GetXSLTbyPattern/" + ComID + "?pattern=" + Pattern + "' ";
            else
                rootStyleData += dommain + "/InvoiceTemplate/GetXSLTbyTempName/" + template.TemplateName + "' ";
            // The processing instruction is appended before the root element so it sits in the
            // prolog, where stylesheet instructions are read.
            XmlProcessingInstruction rootPI = xdoc.CreateProcessingInstruction("xml-stylesheet", rootStyleData);
            xdoc.AppendChild(rootPI);
            XmlElement root = xdoc.CreateElement(ns, "invoice", nsURI);
            // Declares the ds prefix for the W3C XML Signature namespace on the root, so elements
            // in that namespace inside the document can use it.
            root.SetAttribute("xmlns:ds", "http://www.w3.org/2000/09/xmldsig#");
            xdoc.AppendChild(root);
            XmlElement xInvoice = xdoc.CreateElement(ns, "invoiceData", nsURI);
            // The same id value appears both as the invoiceData id attribute and as
            // invoiceAppRecordId.
            xInvoice.SetAttribute("id", string.Format("{0}", id));
            root.AppendChild(xInvoice);
            //id
            XmlElement xid = xdoc.CreateElement(ns, "invoiceAppRecordId", nsURI);
            xid.InnerText = string.Format("{0}", id);
            xInvoice.AppendChild(xid);

            //Pattern
            if (string.IsNullOrEmpty(Pattern) || Pattern.Length < 6) throw new XmlException("This element is null or not correct!");
            // The guard above throws XmlException when Pattern is null or shorter than six
            // characters. invoiceType takes the first six characters and templateCode the whole
            // pattern; for 01GTKT0/001, invoiceType is 01GTKT.
            XmlElement xPattern = xdoc.CreateElement(ns, "invoiceType", nsURI);
            xPattern.InnerText = Pattern.Substring(0, 6);
            xInvoice.AppendChild(xPattern);

            XmlElement xTemplateCode = xdoc.CreateElement(ns, "templateCode", nsURI);
            xTemplateCode.InnerText = Pattern;
            xInvoice.AppendChild(xTemplateCode);

            //Serial
            XmlElement xSerial = xdoc.CreateElement(ns, "invoiceSeries", nsURI);
            xSerial.InnerText = Serial;
            xInvoice.AppendChild(xSerial);

            //Number
            XmlElement xNo = xdoc.CreateElement(ns, "invoiceNumber", nsURI);
            // The custom format pads the number to at least seven digits: 42 becomes 0000042.
            // Longer numbers print in full.
            xNo.InnerText = string.Format("{0:0000000}", this.No);
            xInvoice.AppendChild(xNo);

            //Name
            XmlElement xName = xdoc.CreateElement(ns, "invoiceName", nsURI);
            xName.InnerText = Name;
            xInvoice.AppendChild(xName);

            //CreateDate
            XmlElement xCreateDate = xdoc.CreateElement(ns, "invoiceIssuedDate", nsURI);
            // The round-trip o format writes ISO 8601 with fractional seconds, and adds an offset
            // or Z depending on the DateTime Kind.
            xCreateDate.InnerText = string.Format("{0:o}", CreateDate);
            xInvoice.AppendChild(xCreateDate);

            XmlElement xSignedDate = xdoc.CreateElement(ns, "signedDate", nsURI);
            // Both signedDate and submittedDate take the clock at build time, so two calls for an
            // unchanged invoice produce different text.
            xSignedDate.InnerText = string.Format("{0:o}", DateTime.Now);
            xInvoice.AppendChild(xSignedDate);

            XmlElement xSubmittedDate = xdoc.CreateElement(ns, "submittedDate", nsURI);
            xSubmittedDate.InnerText = string.Format("{0:o}", DateTime.Now);
            xInvoice.AppendChild(xSubmittedDate);

            XmlElement xCurrencyCode = xdoc.CreateElement(ns, "currencyCode", nsURI);
            // The currency code is the fixed literal VND regardless of invoice data.
            xCurrencyCode.InnerText = "VND";
            xInvoice.AppendChild(xCurrencyCode);

            XmlElement xNote = xdoc.CreateElement(ns, "invoiceNote", nsURI);
            xNote.InnerText = Note;
            xInvoice.AppendChild(xNote);

            //Type
            XmlElement xType = xdoc.CreateElement(ns, "adjustmentType", nsURI);
            // Maps Type to adjustmentType: ForReplace gives 3, the three adjustment types give 5,
            // and Nomal or any other value gives 1.
            switch (Type)
            {
                case InvoiceType.ForReplace:
                    xType.InnerText = "3";
                    break;
                case InvoiceType.ForAdjustAccrete:
                case InvoiceType.ForAdjustReduce:
                case InvoiceType.ForAdjustInfo:

                    xType.InnerText = "5";
                    break;
                case InvoiceType.Nomal:
                default:
                    xType.InnerText = "1";
                    break;
            }
            // A cancelled status overrides the Type mapping with 7, whatever the Type is.
            if (Status == InvoiceStatus.CanceledInv) xType.InnerText = "7";
            xInvoice.AppendChild(xType);

            // originalInvoiceId is written only when CertifiedOriginalID is non-empty; otherwise
            // the element is absent.
            if (!string.IsNullOrEmpty(CertifiedOriginalID))
            {
                XmlElement xoriginalID = xdoc.CreateElement(ns, "originalInvoiceId", nsURI);
                xoriginalID.InnerText = CertifiedOriginalID;
                xInvoice.AppendChild(xoriginalID);
            }

            // Exactly one payment entry is written, carrying PaymentMethod as its name.
            XmlElement xpayments = xdoc.CreateElement(ns, "payments", nsURI);
            xInvoice.AppendChild(xpayments);

            XmlElement xpayment = xdoc.CreateElement(ns, "payment", nsURI);
            xpayments.AppendChild(xpayment);
            XmlElement xPaymentMethodName = xdoc.CreateElement(ns, "paymentMethodName", nsURI);
            xPaymentMethodName.InnerText = this.PaymentMethod;
            xpayment.AppendChild(xPaymentMethodName);

            //SellerInfo
            XmlElement xCompany = xdoc.CreateElement(ns, "sellerLegalName", nsURI);
            // The seller block is taken from the Com fields stored on the invoice, not from the
            // current company object.
            xCompany.InnerText = ComName;
            xInvoice.AppendChild(xCompany);

            XmlElement xComTaxCode = xdoc.CreateElement(ns, "sellerTaxCode", nsURI);
            xComTaxCode.InnerText = ComTaxCode;
            xInvoice.AppendChild(xComTaxCode);

            XmlElement xComAddress = xdoc.CreateElement(ns, "sellerAddressLine", nsURI);
            xComAddress.InnerText = ComAddress;
            xInvoice.AppendChild(xComAddress);

            XmlElement xComContact = xdoc.CreateElement(ns, "sellerPhoneNumber", nsURI);
            xComContact.InnerText = ComPhone;
            xInvoice.AppendChild(xComContact);

            XmlElement xComBankName = xdoc.CreateElement(ns, "sellerBankName", nsURI);
            xComBankName.InnerText = ComBankName;
            xInvoice.AppendChild(xComBankName);

            XmlElement xComBankNo = xdoc.CreateElement(ns, "sellerBankAccount", nsURI);
            xComBankNo.InnerText = ComBankNo;
            xInvoice.AppendChild(xComBankNo);

            XmlElement xPublishBy = xdoc.CreateElement(ns, "sellerContactPersonName", nsURI);
            // PublishBy fills both sellerContactPersonName and sellerSubmittedPersonName, while
            // CreateBy fills sellerSignedPersonName.
            xPublishBy.InnerText = PublishBy;
            xInvoice.AppendChild(xPublishBy);

            XmlElement xCreateBy = xdoc.CreateElement(ns, "sellerSignedPersonName", nsURI);
            xCreateBy.InnerText = CreateBy;
            xInvoice.AppendChild(xCreateBy);

            XmlElement xSubPBy = xdoc.CreateElement(ns, "sellerSubmittedPersonName", nsURI);
            xSubPBy.InnerText = PublishBy;
            xInvoice.AppendChild(xSubPBy);

            //BuyerInfo
            XmlElement xBuyer = xdoc.CreateElement(ns, "buyerDisplayName", nsURI);
            // CusName fills both buyerDisplayName and buyerLegalName; the Buyer property is not
            // written in this document.
            xBuyer.InnerText = CusName;
            xInvoice.AppendChild(xBuyer);

            XmlElement xContactPerson = xdoc.CreateElement(ns, "buyerLegalName", nsURI);
            xContactPerson.InnerText = CusName;
            xInvoice.AppendChild(xContactPerson);

            XmlElement xCustomerCode = xdoc.CreateElement(ns, "buyerTaxCode", nsURI);
            xCustomerCode.InnerText = CusTaxCode;
            xInvoice.AppendChild(xCustomerCode);

            XmlElement xCustomerAdd = xdoc.CreateElement(ns, "buyerAddressLine", nsURI);
            xCustomerAdd.InnerText = CusAddress;
            xInvoice.AppendChild(xCustomerAdd);

            XmlElement xCustomerPhone = xdoc.CreateElement(ns, "buyerPhoneNumber", nsURI);
            xCustomerPhone.InnerText = CusPhone;
            xInvoice.AppendChild(xCustomerPhone);

            XmlElement xCusBankName = xdoc.CreateElement(ns, "buyerBankName", nsURI);
            xCusBankName.InnerText = CusBankName;
            xInvoice.AppendChild(xCusBankName);

            XmlElement xCusBankNo = xdoc.CreateElement(ns, "buyerBankAccount", nsURI);
            xCusBankNo.InnerText = CusBankNo;
            xInvoice.AppendChild(xCusBankNo);

            //Products
            XmlElement xProducts = xdoc.CreateElement(ns, "items", nsURI);
            xInvoice.AppendChild(xProducts);
            // Line numbers start at 1 and increase by one per item, following ProductList order.
            int prdOrder = 1;
            foreach (ProductInv item in ProductList)
            {
                //Product
                XmlElement xProduct = xdoc.CreateElement(ns, "item", nsURI);
                xProducts.AppendChild(xProduct);

                XmlElement xLineNumber = xdoc.CreateElement(ns, "lineNumber", nsURI);
                xLineNumber.InnerText = string.Format("{0}", prdOrder++);
                xProduct.AppendChild(xLineNumber);

                XmlElement xCode = xdoc.CreateElement(ns, "itemCode", nsURI);
                // itemCode is filled from the product id, not from its Code property.
                xCode.InnerText = string.Format("{0}", item.id);
                xProduct.AppendChild(xCode);

                XmlElement xProdName = xdoc.CreateElement(ns, "itemName", nsURI);
                xProdName.InnerText = item.Name;
                xProduct.AppendChild(xProdName);

                XmlElement xUnt = xdoc.CreateElement(ns, "unitName", nsURI);
                xUnt.InnerText = item.Unit;
                xProduct.AppendChild(xUnt);

                XmlElement xQuantity = xdoc.CreateElement(ns, "quantity", nsURI);
                // string.Format with {0} uses the current thread culture, so decimal separators in
                // these numbers follow that culture.
                xQuantity.InnerText = string.Format("{0}", item.Quantity);
                xProduct.AppendChild(xQuantity);
                // The line amount without VAT is Quantity times Price, falling back to item.Amount
                // when the product is zero. For example, 3 at 20000 gives 60000, and quantity 0
                // with Amount 150000 gives 150000.
                var total = (item.Quantity * item.Price);
                XmlElement xTotal = xdoc.CreateElement(ns, "itemTotalAmountWithoutVat", nsURI);
                xTotal.InnerText = string.Format("{0}", total == 0 ? item.Amount : total);
                xProduct.AppendChild(xTotal);

                XmlElement xVATRate = xdoc.CreateElement(ns, "vatPercentage", nsURI);
                xVATRate.InnerText = string.Format("{0}", item.VATRate);
                xProduct.AppendChild(xVATRate);

                XmlElement xVATAmount = xdoc.CreateElement(ns, "vatAmount", nsURI);
                xVATAmount.InnerText = string.Format("{0}", item.VATAmount);
                xProduct.AppendChild(xVATAmount);

                XmlElement xUnitPrice = xdoc.CreateElement(ns, "unitPrice", nsURI);
                xUnitPrice.InnerText = string.Format("{0}", item.Price);
                xProduct.AppendChild(xUnitPrice);
            }

            // The breakdowns container is always written; it stays empty when no per-rate gross
            // value is positive.
            XmlElement xTaxBreakdowns = xdoc.CreateElement(ns, "invoiceTaxBreakdowns", nsURI);
            xInvoice.AppendChild(xTaxBreakdowns);
            // Entries appear in the fixed order -1, 0, 5, 10, and each is written only when its
            // gross value is above zero. The GrossValue entry uses the literal percentage -1 and a
            // tax amount of 0.
            if (GrossValue > 0)
            {
                XmlElement xTaxBreakdown = xdoc.CreateElement(ns, "invoiceTaxBreakdown", nsURI);
                xTaxBreakdowns.AppendChild(xTaxBreakdown);
                XmlElement xvatPercentage = xdoc.CreateElement(ns, "vatPercentage", nsURI);
                xvatPercentage.InnerText = string.Format("{0}", -1); //-1
                xTaxBreakdown.AppendChild(xvatPercentage);
                XmlElement xVATTaxableAmount = xdoc.CreateElement(ns, "vatTaxableAmount", nsURI);
                xVATTaxableAmount.InnerText = string.Format("{0}", GrossValue);
                xTaxBreakdown.AppendChild(xVATTaxableAmount);
                XmlElement xVATTaxAmount = xdoc.CreateElement(ns, "vatTaxAmount", nsURI);
                xVATTaxAmount.InnerText = string.Format("{0}", 0); //0
                xTaxBreakdown.AppendChild(xVATTaxAmount);
            }
            // The 0 percent entry pairs GrossValue0 with VatAmount0.
            if (GrossValue0 > 0)
            {
                XmlElement xTaxBreakdown = xdoc.CreateElement(ns, "invoiceTaxBreakdown", nsURI);
                xTaxBreakdowns.AppendChild(xTaxBreakdown);
                XmlElement xvatPercentage = xdoc.CreateElement(ns, "vatPercentage", nsURI);
                xvatPercentage.InnerText = string.Format("{0}", 0); //0
                xTaxBreakdown.AppendChild(xvatPercentage);
                XmlElement xVATTaxableAmount = xdoc.CreateElement(ns, "vatTaxableAmount", nsURI);
                xVATTaxableAmount.InnerText = string.Format("{0}", GrossValue0);
                xTaxBreakdown.AppendChild(xVATTaxableAmount);
                XmlElement xVATTaxAmount = xdoc.CreateElement(ns, "vatTaxAmount", nsURI);
                xVATTaxAmount.InnerText = string.Format("{0}", VatAmount0);
                xTaxBreakdown.AppendChild(xVATTaxAmount);
            }
            // The 5 percent entry pairs GrossValue5 with VatAmount5.
            if (GrossValue5 > 0)
            {
                XmlElement xTaxBreakdown = xdoc.CreateElement(ns, "invoiceTaxBreakdown", nsURI);
                xTaxBreakdowns.AppendChild(xTaxBreakdown);
                XmlElement xvatPercentage = xdoc.CreateElement(ns, "vatPercentage", nsURI);
                xvatPercentage.InnerText = string.Format("{0}", 5); //5
                xTaxBreakdown.AppendChild(xvatPercentage);
                XmlElement xVATTaxableAmount = xdoc.CreateElement(ns, "vatTaxableAmount", nsURI);
                xVATTaxableAmount.InnerText = string.Format("{0}", GrossValue5);
                xTaxBreakdown.AppendChild(xVATTaxableAmount);
                XmlElement xVATTaxAmount = xdoc.CreateElement(ns, "vatTaxAmount", nsURI);
                xVATTaxAmount.InnerText = string.Format("{0}", VatAmount5);
                xTaxBreakdown.AppendChild(xVATTaxAmount);
            }
            // The 10 percent entry pairs GrossValue10 with VatAmount10.
            if (GrossValue10 > 0)
            {
                XmlElement xTaxBreakdown = xdoc.CreateElement(ns, "invoiceTaxBreakdown", nsURI);
                xTaxBreakdowns.AppendChild(xTaxBreakdown);
                XmlElement xvatPercentage = xdoc.CreateElement(ns, "vatPercentage", nsURI);
                xvatPercentage.InnerText = string.Format("{0}", 10); //10
                xTaxBreakdown.AppendChild(xvatPercentage);
                XmlElement xVATTaxableAmount = xdoc.CreateElement(ns, "vatTaxableAmount", nsURI);
                xVATTaxableAmount.InnerText = string.Format("{0}", GrossValue10);
                xTaxBreakdown.AppendChild(xVATTaxableAmount);
                XmlElement xVATTaxAmount = xdoc.CreateElement(ns, "vatTaxAmount", nsURI);
                xVATTaxAmount.InnerText = string.Format("{0}", VatAmount10);
                xTaxBreakdown.AppendChild(xVATTaxAmount);
            }

            //Total   
            XmlElement xTotalNotVAT = xdoc.CreateElement(ns, "totalAmountWithoutVAT", nsURI);
            // The amount without VAT is derived as Amount minus VATAmount rather than read from
            // Total; Amount 110000 and VATAmount 10000 give 100000.
            xTotalNotVAT.InnerText = string.Format("{0}", Amount - VATAmount);
            xInvoice.AppendChild(xTotalNotVAT);

            XmlElement xVAT = xdoc.CreateElement(ns, "totalVATAmount", nsURI);
            xVAT.InnerText = string.Format("{0}", VATAmount);
            xInvoice.AppendChild(xVAT);

            XmlElement xTotalAmount = xdoc.CreateElement(ns, "totalAmountWithVAT", nsURI);
            xTotalAmount.InnerText = string.Format("{0}", Amount);
            xInvoice.AppendChild(xTotalAmount);

            XmlElement xAmountInWords = xdoc.CreateElement(ns, "totalAmountWithVATInWords", nsURI);
            xAmountInWords.InnerText = AmountInWords;
            xInvoice.AppendChild(xAmountInWords);
            // Only the accrete and reduce types get the three sign flags, set to 1 for
            // ForAdjustAccrete and 0 for ForAdjustReduce. ForAdjustInfo gets adjustmentType 5
            // above but no flags.
            if (Type == InvoiceType.ForAdjustAccrete || Type == InvoiceType.ForAdjustReduce)
            {
                XmlElement isTotalAmountPos = xdoc.CreateElement(ns, "isTotalAmountPos", nsURI);
                switch (Type)
                {
                    case InvoiceType.ForAdjustAccrete: isTotalAmountPos.InnerText = "1"; break;
                    case InvoiceType.ForAdjustReduce: isTotalAmountPos.InnerText = "0"; break;
                }
                xInvoice.AppendChild(isTotalAmountPos);
                XmlElement isTotalVATAmountPos = xdoc.CreateElement(ns, "isTotalVATAmountPos", nsURI);
                switch (Type)
                {
                    case InvoiceType.ForAdjustAccrete: isTotalVATAmountPos.InnerText = "1"; break;
                    case InvoiceType.ForAdjustReduce: isTotalVATAmountPos.InnerText = "0"; break;
                }
                xInvoice.AppendChild(isTotalVATAmountPos);
                XmlElement isTotalAmtWithoutVatPos = xdoc.CreateElement(ns, "isTotalAmtWithoutVatPos", nsURI);
                switch (Type)
                {
                    case InvoiceType.ForAdjustAccrete: isTotalAmtWithoutVatPos.InnerText = "1"; break;
                    case InvoiceType.ForAdjustReduce: isTotalAmtWithoutVatPos.InnerText = "0"; break;
                }
                xInvoice.AppendChild(isTotalAmtWithoutVatPos);
            }
            XmlElement xuserDefines = xdoc.CreateElement(ns, "userDefines", nsURI);
            // The CDATA section carries inv-prefixed markup as plain text, not as child elements.
            // The format indexes are out of order: 0 is CusCode, 1 is Fkey, 2 is PublishDate and 3
            // is id. PublishDate uses default, culture-dependent formatting, not the o format.
            xuserDefines.AppendChild(xdoc.CreateCDataSection(string.Format("<inv:fKey>{1}</inv:fKey><inv:invoiceId>{3}</inv:invoiceId><inv:buyerCode>{0}</inv:buyerCode><inv:publishDate>{2}</inv:publishDate>", CusCode, Fkey, PublishDate, id)));
            xInvoice.AppendChild(xuserDefines);
            //signature
            XmlElement xSignature = xdoc.CreateElement(ns, "controlData", nsURI);
            root.AppendChild(xSignature);

            XmlElement xSystemCode = xdoc.CreateElement(ns, "systemCode", nsURI);
            // The system code is a fixed literal.
            xSystemCode.InnerText = "LHD_VDC";
            xSignature.AppendChild(xSystemCode);

            XmlElement xOfficeCode = xdoc.CreateElement(ns, "taxOfficeCode", nsURI);
            // Company config may supply the tax office code; without that key the literal #NA is
            // written.
            xOfficeCode.InnerText = comp.Config.ContainsKey("VAN_TAX_OFFICE_CODE") ? comp.Config["VAN_TAX_OFFICE_CODE"] : "#NA";
            xSignature.AppendChild(xOfficeCode);

            // OuterXml includes the declaration and the stylesheet instruction; the declared UTF-8
            // encoding describes later byte output, not this string.
            return xdoc.OuterXml;
        }

        /// <summary>
        /// Writes the flat, un-namespaced form of the invoice. Its layout matches the element names
        /// DeserializeFromXML reads for customer, products, amounts, Note and ArisingDate. The key,
        /// VATRate and Type elements written here are not read back by DeserializeFromXML.
        /// </summary>
        public override string SerializeToXML()
        {
            string xml = "";
            try
            {
                XmlDocument xDoc = new System.Xml.XmlDocument();
                // The root starts as Invoice and is swapped for ReplaceInv when Type is
                // ForReplace, or for AdjustInv for any of the three adjustment types.
                XmlNode root = xDoc.CreateElement("Invoice");
                if (Type == InvoiceType.ForReplace)
                    root = xDoc.CreateElement("ReplaceInv");
                else if (Type == InvoiceType.ForAdjustAccrete || Type == InvoiceType.ForAdjustInfo || Type == InvoiceType.ForAdjustReduce)
                    root = xDoc.CreateElement("AdjustInv");
                xDoc.AppendChild(root);
                XmlNode xKey = xDoc.CreateElement("key");
                // The key falls back to id only when Fkey is null; an empty Fkey is written as an
                // empty key.
                xKey.InnerText = Fkey ?? string.Format("{0}", id);
                root.AppendChild(xKey);
                //ComInfo
                XmlNode xComAddress = xDoc.CreateElement("ComAddress");
                xComAddress.InnerText = ComAddress;
                root.AppendChild(xComAddress);

                XmlNode xCusCode = xDoc.CreateElement("CusCode");
                xCusCode.InnerText = CusCode;
                root.AppendChild(xCusCode);

                XmlNode xCusName = xDoc.CreateElement("CusName");
                xCusName.InnerText = CusName;
                root.AppendChild(xCusName);

                XmlNode xBuyer = xDoc.CreateElement("Buyer");
                xBuyer.InnerText = Buyer;
                root.AppendChild(xBuyer);

                XmlNode xCusAddress = xDoc.CreateElement("CusAddress");
                xCusAddress.InnerText = CusAddress;
                root.AppendChild(xCusAddress);

                XmlNode xCusPhone = xDoc.CreateElement("CusPhone");
                xCusPhone.InnerText = CusPhone;
                root.AppendChild(xCusPhone);

                XmlNode xCusTaxCode = xDoc.CreateElement("CusTaxCode");
                xCusTaxCode.InnerText = CusTaxCode;
                root.AppendChild(xCusTaxCode);

                XmlNode xPaymentMethod = xDoc.CreateElement("PaymentMethod");
                xPaymentMethod.InnerText = PaymentMethod;
                root.AppendChild(xPaymentMethod);

                XmlNode xKindOfService = xDoc.CreateElement("KindOfService");
                xKindOfService.InnerText = KindOfService;
                root.AppendChild(xKindOfService);

                XmlNode xProducts = xDoc.CreateElement("Products");
                root.AppendChild(xProducts);
                // Iterates Products directly, not ProductList, and writes only name, price,
                // quantity, unit and amount. Per-item VAT fields are not included.
                foreach (IProductInv item in this.Products)
                {
                    XmlNode xProduct = xDoc.CreateElement("Product");
                    xProducts.AppendChild(xProduct);
                    XmlNode xProdName = xDoc.CreateElement("ProdName");
                    xProdName.InnerText = item.Name;
                    xProduct.AppendChild(xProdName);
                    XmlNode xProdPrice = xDoc.CreateElement("ProdPrice");
                    // ToString with no format uses the current culture, the same culture
                    // Convert.ToDecimal uses in deserializeProduct when reading these values back.
                    xProdPrice.InnerText = item.Price.ToString();
                    xProduct.AppendChild(xProdPrice);
                    XmlNode xProdQuantity = xDoc.CreateElement("ProdQuantity");
                    xProdQuantity.InnerText = item.Quantity.ToString();
                    xProduct.AppendChild(xProdQuantity);
                    XmlNode xProdUnit = xDoc.CreateElement("ProdUnit");
                    xProdUnit.InnerText = item.Unit;
                    xProduct.AppendChild(xProdUnit);
                    // The per-product amount uses the element name Amount, the same name as the
                    // invoice-level total written below; the two are told apart only by nesting.
                    XmlNode xProdAmount = xDoc.CreateElement("Amount");
                    xProdAmount.InnerText = item.Amount.ToString();
                    xProduct.AppendChild(xProdAmount);
                }
                XmlNode xTotal = xDoc.CreateElement("Total");
                xTotal.InnerText = Total.ToString();
                root.AppendChild(xTotal);
                XmlNode xVATRate = xDoc.CreateElement("VATRate");
                xVATRate.InnerText = VATRate.ToString();
                root.AppendChild(xVATRate);
                XmlNode xVATAmount = xDoc.CreateElement("VATAmount");
                xVATAmount.InnerText = VATAmount.ToString();
                root.AppendChild(xVATAmount);
                XmlNode xAmount = xDoc.CreateElement("Amount");
                xAmount.InnerText = Amount.ToString();
                root.AppendChild(xAmount);
                XmlNode xAmountInWords = xDoc.CreateElement("AmountInWords");
                xAmountInWords.InnerText = AmountInWords;
                root.AppendChild(xAmountInWords);
                XmlNode xExtra = xDoc.CreateElement("Extra");
                xExtra.InnerText = Extra;
                root.AppendChild(xExtra);
                XmlNode xType = xDoc.CreateElement("Type");
                // Type is written as its underlying integer value.
                xType.InnerText = ((int)Type).ToString();
                root.AppendChild(xType);
                XmlNode xDate = xDoc.CreateElement("ArisingDate");
                // In a custom format the slash is replaced by the current culture's date
                // separator, while DeserializeFromXML parses this value with en-US, whose
                // separator is a slash.
                xDate.InnerText = ArisingDate.ToString("dd/MM/yyyy");
                root.AppendChild(xDate);
                XmlNode xNote = xDoc.CreateElement("Note");
                xNote.InnerText = Note;
                root.AppendChild(xNote);
                xml = xDoc.OuterXml;
                return xml;
            }
            catch (Exception ex)
            {
                // The exception is rethrown, so callers never get the message through the return
                // value.
                xml = ex.Message;
                throw ex;
            }
        }

        /// <summary>
        /// Builds a fresh ProductInv from one Product element. Text fields are copied whenever
        /// their element exists, even if empty. Numeric fields are parsed only when non-blank, with
        /// the current culture, and throw FormatException on non-numeric text. The id is never read
        /// here; DeserializeFromXML assigns it when it replaces an existing product.
        /// </summary>
        private ProductInv deserializeProduct(XElement el)
        {
            ProductInv prod = new ProductInv();
            if (el.Element("ProdName") != null) prod.Name = el.Element("ProdName").Value;
            if (el.Element("Code") != null) prod.Code = el.Element("Code").Value;
            if (el.Element("Remark") != null) prod.Remark = el.Element("Remark").Value;
            if (el.Element("Total") != null && !string.IsNullOrWhiteSpace(el.Element("Total").Value)) prod.Total = Convert.ToDecimal(el.Element("Total").Value);
            if (el.Element("ProdPrice") != null && !string.IsNullOrWhiteSpace(el.Element("ProdPrice").Value)) prod.Price = Convert.ToDecimal(el.Element("ProdPrice").Value);
            if (el.Element("ProdQuantity") != null && !string.IsNullOrWhiteSpace(el.Element("ProdQuantity").Value)) prod.Quantity = Convert.ToDecimal(el.Element("ProdQuantity").Value);
            if (el.Element("ProdUnit") != null) prod.Unit = el.Element("ProdUnit").Value;
            if (el.Element("Amount") != null && !string.IsNullOrWhiteSpace(el.Element("Amount").Value)) prod.Amount = Convert.ToDecimal(el.Element("Amount").Value);
            // VATRate and Discount go through Convert.ToInt32, so a value with a fractional part
            // such as 10.5 throws FormatException, while decimal fields accept it.
            if (el.Element("VATRate") != null && !string.IsNullOrWhiteSpace(el.Element("VATRate").Value)) prod.VATRate = Convert.ToInt32(el.Element("VATRate").Value);
            if (el.Element("Discount") != null && !string.IsNullOrWhiteSpace(el.Element("Discount").Value)) prod.Discount = Convert.ToInt32(el.Element("Discount").Value);
            if (el.Element("VATAmount") != null && !string.IsNullOrWhiteSpace(el.Element("VATAmount").Value)) prod.VATAmount = Convert.ToDecimal(el.Element("VATAmount").Value);
            if (el.Element("DiscountAmount") != null && !string.IsNullOrWhiteSpace(el.Element("DiscountAmount").Value)) prod.DiscountAmount = Convert.ToDecimal(el.Element("DiscountAmount").Value);
            // Extra1 and Extra2 are copied only when non-blank, unlike the other text fields, so
            // an empty element leaves them at their default.
            if (el.Element("Extra1") != null && !string.IsNullOrWhiteSpace(el.Element("Extra1").Value)) prod.Extra1 = el.Element("Extra1").Value;
            if (el.Element("Extra2") != null && !string.IsNullOrWhiteSpace(el.Element("Extra2").Value)) prod.Extra2 = el.Element("Extra2").Value;
            // Every product built here gets ProdType 1, whatever the XML says.
            prod.ProdType = 1;
            return prod;
        }

        /// <summary>
        /// Fills this invoice from flat XML. Seller data comes from the current company when the
        /// invoice has none, then any element present in the XML overrides the matching property.
        /// Missing elements leave current values unchanged. Products are merged rather than
        /// replaced wholesale.
        /// </summary>
        public override void DeserializeFromXML(string XML)
        {
            var comp = ((EInvoiceContext)FXContext.Current).CurrentCompany;
            // ComID is always reset to the current company, even when the invoice already had one.
            ComID = comp.id;
            // A null ComName marks an invoice with no seller data yet, so all six seller fields
            // are copied from the company. Otherwise the stored seller data is kept.
            if (ComName == null)
            {
                ComName = comp.Name;
                ComAddress = comp.Address;
                ComBankName = comp.BankName;
                ComBankNo = comp.BankNumber;
                ComTaxCode = comp.TaxCode;
                ComPhone = comp.Phone;
            }
            // XElement.Parse throws XmlException on malformed input, before any property below is
            // changed.
            XElement el = XElement.Parse(XML);
            if (el.Element("ComName") != null) ComName = el.Element("ComName").Value;
            if (el.Element("ComAddress") != null) ComAddress = el.Element("ComAddress").Value;
            if (el.Element("ComPhone") != null) ComPhone = el.Element("ComPhone").Value;
            if (el.Element("ComBankName") != null) ComBankName = el.Element("ComBankName").Value;
            if (el.Element("ComBankNo") != null) ComBankNo = el.Element("ComBankNo").Value;
            if (el.Element("ComTaxCode") != null) ComTaxCode = el.Element("ComTaxCode").Value;

            if (el.Element("CusName") != null) CusName = el.Element("CusName").Value;
            if (el.Element("Buyer") != null) Buyer = el.Element("Buyer").Value;
            if (el.Element("CusAddress") != null) CusAddress = el.Element("CusAddress").Value;
            if (el.Element("CusCode") != null) CusCode = el.Element("CusCode").Value;
            if (el.Element("CusTaxCode") != null) CusTaxCode = el.Element("CusTaxCode").Value;
            if (el.Element("CusBankName") != null) CusBankName = el.Element("CusBankName").Value;
            if (el.Element("CusBankNo") != null) CusBankNo = el.Element("CusBankNo").Value;
            if (el.Element("CusPhone") != null) CusPhone = el.Element("CusPhone").Value;

            if (el.Element("PaymentMethod") != null) PaymentMethod = el.Element("PaymentMethod").Value;
            if (el.Element("AmountInWords") != null) AmountInWords = el.Element("AmountInWords").Value;
            if (el.Element("Name") != null) Name = el.Element("Name").Value;
            if (el.Element("Serial") != null) Serial = el.Element("Serial").Value;
            if (el.Element("Pattern") != null) Pattern = el.Element("Pattern").Value;
            // DateTime.Parse uses the current culture and throws FormatException on text it cannot
            // read; an empty CreateDate element also throws.
            if (el.Element("CreateDate") != null)
                CreateDate = DateTime.Parse(el.Element("CreateDate").Value);
            if (el.Element("PublishDate") != null)
                PublishDate = DateTime.Parse(el.Element("PublishDate").Value);
            // Decimal totals are parsed only when their element is non-blank, so an empty element
            // keeps the existing value.
            if (el.Element("VATAmount") != null && !string.IsNullOrWhiteSpace(el.Element("VATAmount").Value))
                VATAmount = Convert.ToDecimal(el.Element("VATAmount").Value);
            if (el.Element("Amount") != null && !string.IsNullOrWhiteSpace(el.Element("Amount").Value))
                Amount = Convert.ToDecimal(el.Element("Amount").Value);
            if (el.Element("KindOfService") != null)
                KindOfService = el.Element("KindOfService").Value;
            if (el.Element("Total") != null && !string.IsNullOrWhiteSpace(el.Element("Total").Value))
                Total = Convert.ToDecimal(el.Element("Total").Value);
            if (el.Element("Extra") != null)
                Extra = el.Element("Extra").Value;
            // The integer is cast straight to the Payment enum; the cast accepts any integer,
            // including ones no enum member names.
            if (el.Element("PaymentStatus") != null && !string.IsNullOrWhiteSpace(el.Element("PaymentStatus").Value))
                PaymentStatus = (Payment)Convert.ToInt32(el.Element("PaymentStatus").Value);
            // The exact dd/MM/yyyy pattern reads day first, then month; text in any other layout
            // throws FormatException.
            if (el.Element("ArisingDate") != null && !string.IsNullOrWhiteSpace(el.Element("ArisingDate").Value))
                ArisingDate = DateTime.ParseExact(el.Element("ArisingDate").Value, "dd/MM/yyyy", new System.Globalization.CultureInfo("en-US"));
            if (el.Element("Note") != null)
                Note = el.Element("Note").Value;

            // A Products element is required; without it prodsEl is null and the next line throws.
            var prodsEl = el.Element("Products");
            List<XElement> prods = prodsEl.Elements("Product").Select(c => c).ToList();
            // The text of every Product/id element is joined with no separator, so ids 12 and 34
            // become 1234.
            List<XElement> prodIDs = prodsEl.Elements("Product").Elements("id").Select(c => c).ToList();
            var productIDsStr = string.Concat(prodIDs.Nodes());
            // Existing products are split by whether their id text occurs within that joined
            // string. With ids 12 and 34 sent, a held product with id 12 lands in updatedProds and
            // one with id 56 in removedProds.
            List<IProductInv> updatedProds = Products.Where(p => productIDsStr.Contains(p.id.ToString())).ToList();
            List<IProductInv> removedProds = Products.Where(p => !productIDsStr.Contains(p.id.ToString())).ToList();
            // Without a top-level id element, every Product element is appended as a new product,
            // and existing products are neither removed nor replaced.
            if (el.Element("id") == null)
            {
                foreach (var prodEl in prods)
                {
                    ProductInv prod = deserializeProduct(prodEl);
                    Products.Add(prod);
                }
            }
            else
            {

                // With a top-level id, a Product without an id is appended as new, and a Product
                // with an id replaces its existing counterpart.
                foreach (var prodEl in prods)
                {
                    if (prodEl.Element("id") == null)
                    {
                        ProductInv prod = deserializeProduct(prodEl);
                        Products.Add(prod);
                    }
                    else
                    {

                        // removedProds are taken out of Products the first time an id-bearing
                        // Product element is reached; later passes find nothing left to remove.
                        foreach (var p in removedProds)
                        {
                            ProductInv prod = (ProductInv)p;
                            Products.Remove(prod);
                        }
                        // A single new product is parsed per element. If no existing product's id
                        // text equals the element's id, nothing is replaced and the parsed product
                        // is dropped.
                        ProductInv prodNew = deserializeProduct(prodEl);
                        for (int i = 0; i < updatedProds.Count; i++)
                        {
                            // Unlike the Contains test above, matching here compares the full id
                            // text exactly.
                            if (updatedProds[i].id.ToString() != prodEl.Element("id").Value) continue;
                            prodNew.id = updatedProds[i].id;
                            // The replacement keeps the old product's id and its index, so list
                            // order is preserved; IndexOf finds the old object because updated
                            // products were never removed.
                            Products[Products.IndexOf(updatedProds[i])] = prodNew;
                        }
                    }

                }
            }
        }


        /// <summary>
        /// Gross amount that GetXMLData writes with percentage -1 and zero tax; stored only, never
        /// computed in this class.
        /// </summary>
        public override decimal GrossValue
        {
            get; set;
        }
        /// <summary>
        /// Taxable amount written with percentage 0; a breakdown entry appears only when it is
        /// above zero.
        /// </summary>
        public override decimal GrossValue0
        {
            get;
            set;
        }

        /// <summary>
        /// Tax written alongside GrossValue0 in the 0 percent breakdown entry.
        /// </summary>
        public override decimal VatAmount0
        {
            get; set;
        }

        /// <summary>
        /// Taxable amount written with percentage 5; it gates the entry that also carries
        /// VatAmount5.
        /// </summary>
        public override decimal GrossValue5
        {
            get;
            set;
        }

        /// <summary>
        /// Tax written alongside GrossValue5 in the 5 percent breakdown entry.
        /// </summary>
        public override decimal VatAmount5
        {
            get; set;
        }

        /// <summary>
        /// Taxable amount written with percentage 10; it gates the entry that also carries
        /// VatAmount10.
        /// </summary>
        public override decimal GrossValue10
        {
            get;
            set;
        }

        /// <summary>
        /// Tax written alongside GrossValue10 in the 10 percent breakdown entry.
        /// </summary>
        public override decimal VatAmount10
        {
            get; set;
        }
    }
}
