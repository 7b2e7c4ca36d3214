/*
 * Defines a coupon record that adds debit and credit account, attached-document count and reporter
 * fields to CouponBase, and converts itself to and from a flat Invoice XML element. SerializeToXML
 * builds that element with XmlDocument in a fixed child order and returns it reformatted through
 * XElement. DeserializeFromXML first seeds company data from the current EInvoiceContext, then
 * overwrites fields from whichever child elements are present. Both methods use the dd/MM/yyyy
 * pattern for ArisingDate, so a date written by one parses in the other. The serializer attributes
 * name the type Invoice, so DataContract and XmlSerializer output use that root as well.
 */
using System;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Xml;

namespace EInvoice.Core.Domain
{
    [DataContract(Name = "Invoice", Namespace = "")]
    [XmlType("Invoice")]
    public class Coupon : CouponBase
    {
        /// <summary>
        /// Defaults to Rereceipts. It is excluded from both DataContract and XmlSerializer output
        /// and is not written by SerializeToXML, so it never leaves the object through any of these
        /// paths.
        /// </summary>
        private CouponType _CoupType = CouponType.Rereceipts;
        [XmlIgnore]
        [IgnoreDataMember]
        public virtual CouponType CoupType
        {
            get { return _CoupType; }
            set { _CoupType = value; }
        }

        /// <summary>
        /// Backing fields for the four coupon-specific properties. On a new instance the strings
        /// start as null and AttachNo starts at 0.
        /// </summary>
        private string _Debit;
        private string _Credit;
        private int _AttachNo;
        private string _Received;
        /// <summary>
        /// Tài khoản nợ
        /// </summary>
        [XmlElement("Debit")]
        [DataMember(Name = "Debit")]
        public virtual string Debit
        {
            get { return _Debit; }
            set { _Debit = value; }
        }

        /// <summary>
        /// Tài khoản có
        /// </summary>
        [XmlElement("Credit")]
        [DataMember(Name = "Credit")]
        public virtual string Credit
        {
            get { return _Credit; }
            set { _Credit = value; }
        }

        /// <summary>
        /// Số chứng từ gốc kèm theo
        /// </summary>
        [DataMember(Name = "AttachNo")]
        [XmlElement("AttachNo")]
        public virtual int AttachNo
        {
            get { return _AttachNo; }
            set { _AttachNo = value; }
        }

        /// <summary>
        /// Người báo cáo
        /// </summary>
        [XmlElement("Received")]
        [DataMember(Name = "Received")]
        public virtual string Received
        {
            get { return _Received; }
            set { _Received = value; }
        }


        /// <summary>
        /// Returns indented element text with the fixed child order key, ComAddress, Debit, Credit,
        /// AttachNo, Reasons, Received, CusCode, CusName, CusAddress, Amount, AmountInWords, Type,
        /// ArisingDate. Other company and customer fields are not written.
        /// </summary>
        public override string SerializeToXML()
        {
            string XML = "";

            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                XmlNode xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
                xmlDoc.AppendChild(xmldecl);

                XmlNode invRoot = xmlDoc.CreateElement("Invoice");
                if (invRoot != null)
                    xmlDoc.AppendChild(invRoot);

                // Fkey is written under the lower-case name key, and Note is written further down
                // as Reasons.
                XmlNode key = xmlDoc.CreateElement("key");
                key.InnerText = this.Fkey;
                invRoot.AppendChild(key);
                XmlNode ComAddress = xmlDoc.CreateElement("ComAddress");
                ComAddress.InnerText = this.ComAddress;
                invRoot.AppendChild(ComAddress);
                XmlNode Debit = xmlDoc.CreateElement("Debit");
                Debit.InnerText = this.Debit;
                invRoot.AppendChild(Debit);
                XmlNode Credit = xmlDoc.CreateElement("Credit");
                Credit.InnerText = this.Credit;
                invRoot.AppendChild(Credit);
                XmlNode AttachNo = xmlDoc.CreateElement("AttachNo");
                // Numbers are formatted with the current culture. DeserializeFromXML reads them
                // back with Convert.ToInt32 and Convert.ToDecimal, which also follow the current
                // culture.
                AttachNo.InnerText = this.AttachNo.ToString();
                invRoot.AppendChild(AttachNo);

                XmlNode RecReasons = xmlDoc.CreateElement("Reasons");
                RecReasons.InnerText = this.Note;
                invRoot.AppendChild(RecReasons);
                XmlNode RecReceived = xmlDoc.CreateElement("Received");
                RecReceived.InnerText = this.Received;
                invRoot.AppendChild(RecReceived);

                XmlNode RecCusCode = xmlDoc.CreateElement("CusCode");
                RecCusCode.InnerText = this.CusCode;
                invRoot.AppendChild(RecCusCode);
                XmlNode RecCusName = xmlDoc.CreateElement("CusName");
                RecCusName.InnerText = this.CusName;
                invRoot.AppendChild(RecCusName);
                XmlNode RecCusAddress = xmlDoc.CreateElement("CusAddress");
                RecCusAddress.InnerText = this.CusAddress;
                invRoot.AppendChild(RecCusAddress);
                XmlNode RecAmount = xmlDoc.CreateElement("Amount");
                RecAmount.InnerText = this.Amount.ToString();
                invRoot.AppendChild(RecAmount);
                XmlNode RecAmountInWords = xmlDoc.CreateElement("AmountInWords");
                RecAmountInWords.InnerText = this.AmountInWords;
                invRoot.AppendChild(RecAmountInWords);

                XmlNode RecType = xmlDoc.CreateElement("Type");
                // Writes the enum's integer value rather than its name. CouponBase.Type always
                // returns InvoiceType.Nomal, so this is always that member's number.
                RecType.InnerText = ((int)this.Type).ToString();
                invRoot.AppendChild(RecType);
                XmlNode RecArisingDate = xmlDoc.CreateElement("ArisingDate");
                // Writes the date only, day first, and drops the time of day. DeserializeFromXML
                // parses this same pattern.
                RecArisingDate.InnerText = this.ArisingDate.ToString("dd/MM/yyyy");
                invRoot.AppendChild(RecArisingDate);

                // Re-parsing through XElement yields the indented element text without the XML
                // declaration added above.
                XElement inv = XElement.Parse(xmlDoc.OuterXml);

                XML = inv.ToString();
                return XML;
            }
            catch (Exception ex)
            {
                // The exception is rethrown, so the caller gets the exception, not this message
                // string.
                XML = ex.Message;
                throw ex;
            }

        }

        /// <summary>
        /// Fills this instance from XML in the flat Invoice layout. It requires FXContext.Current
        /// to be an EInvoiceContext with a CurrentCompany. ComID always comes from that company,
        /// never from the XML. The key, Reasons and Type elements that SerializeToXML writes are
        /// not read here.
        /// </summary>
        public override void DeserializeFromXML(string XML)
        {
            var com = (FX.Core.FXContext.Current as EInvoiceContext).CurrentCompany;

            this.ComID = com.id;

            // Company details are copied only while ComName is still null. An instance that
            // already holds company data keeps it unless the XML supplies replacements below.
            if (ComName == null)
            {
                this.ComName = com.Name;
                this.ComBankName = com.BankName;
                this.ComBankNo = com.BankNumber;
                this.ComTaxCode = com.TaxCode;
                this.ComPhone = com.Phone;
            }

            XElement inv = XElement.Parse(XML);

            // For this group only the element's presence is checked. An empty element therefore
            // sets the property to an empty string.
            if (inv.Element("ComName") != null)
                this.ComName = inv.Element("ComName").Value;

            if (inv.Element("ComAddress") != null)
                this.ComAddress = inv.Element("ComAddress").Value;

            if (inv.Element("ComPhone") != null)
                this.ComPhone = inv.Element("ComPhone").Value;

            if (inv.Element("ComBankName") != null)
                this.ComBankName = inv.Element("ComBankName").Value;

            if (inv.Element("ComBankNo") != null)
                this.ComBankNo = inv.Element("ComBankNo").Value;

            if (inv.Element("ComTaxCode") != null)
                this.ComTaxCode = inv.Element("ComTaxCode").Value;

            if (inv.Element("CusName") != null)
                this.CusName = inv.Element("CusName").Value;

            if (inv.Element("CusAddress") != null)
                this.CusAddress = inv.Element("CusAddress").Value;

            if (inv.Element("CusCode") != null)
                this.CusCode = inv.Element("CusCode").Value;

            if (inv.Element("CusTaxCode") != null)
                this.CusTaxCode = inv.Element("CusTaxCode").Value;

            if (inv.Element("CusBankName") != null)
                this.CusBankName = inv.Element("CusBankName").Value;

            if (inv.Element("CusBankNo") != null)
                this.CusBankNo = inv.Element("CusBankNo").Value;

            if (inv.Element("CusPhone") != null)
                this.CusPhone = inv.Element("CusPhone").Value;

            if (inv.Element("AmountInWords") != null)
                this.AmountInWords = inv.Element("AmountInWords").Value;

            if (inv.Element("Name") != null)
                this.Name = inv.Element("Name").Value;

            if (inv.Element("Pattern") != null)
                this.Pattern = inv.Element("Pattern").Value;

            // DateTime.Parse follows the current culture, unlike ArisingDate below, which uses a
            // fixed pattern.
            if (inv.Element("CreateDate") != null)
                this.CreateDate = DateTime.Parse(inv.Element("CreateDate").Value);

            if (inv.Element("PublishDate") != null)
                this.PublishDate = DateTime.Parse(inv.Element("PublishDate").Value);

            // From here on, empty or whitespace elements are skipped and the current value is
            // kept. For example, a blank AttachNo leaves 0 on a new instance, while "3" sets 3.
            // Non-numeric text makes the Convert calls throw FormatException.
            if (inv.Element("Amount") != null && !string.IsNullOrWhiteSpace(inv.Element("Amount").Value))
                this.Amount = Convert.ToDecimal(inv.Element("Amount").Value);

            // ParseExact accepts only a two-digit day, two-digit month and four-digit year
            // separated by slashes, as SerializeToXML writes them. Any other shape throws
            // FormatException.
            if (inv.Element("ArisingDate") != null && !string.IsNullOrWhiteSpace(inv.Element("ArisingDate").Value))
                this.ArisingDate = DateTime.ParseExact(inv.Element("ArisingDate").Value, "dd/MM/yyyy", new System.Globalization.CultureInfo("en-US"));

            if (inv.Element("Debit") != null && !string.IsNullOrWhiteSpace(inv.Element("Debit").Value))
                this.Debit = inv.Element("Debit").Value;

            if (inv.Element("Credit") != null && !string.IsNullOrWhiteSpace(inv.Element("Credit").Value))
                this.Credit = inv.Element("Credit").Value;

            if (inv.Element("AttachNo") != null && !string.IsNullOrWhiteSpace(inv.Element("AttachNo").Value))
                this.AttachNo = Convert.ToInt32(inv.Element("AttachNo").Value);

            if (inv.Element("Received") != null && !string.IsNullOrWhiteSpace(inv.Element("Received").Value))
                this.Received = inv.Element("Received").Value;
        }

    }
}
