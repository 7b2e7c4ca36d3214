/*
 * Carries one invoice line item that can be written by both XmlSerializer and
 * DataContractSerializer. The two formats expose different members under different names. XML
 * includes id, InvID, ProdType (as Type) and IsSum, while the data contract leaves them out. The
 * data contract renames Name, Unit, Quantity and Price with a "Prod" prefix. Amounts and rates are
 * stored as given, and nothing here derives VATAmount, DiscountAmount or Total from the other
 * values.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace EInvoice.Core.Domain
{
    /// <summary>
    /// Both serializers name the element "Product" rather than after the class.
    /// </summary>
    [XmlType("Product")]
    [DataContract(Name = "Product")]
    public class ProductInv : IProductInv
    {
        #region Private Variables
        private Guid _id;
        private int _InvID;
        private string _Name;
        private decimal _Price;
        private decimal _Quantity;
        private string _Unit;
        private float _VATRate;
        private float _Discount;
        private decimal _VATAmount;
        private decimal _DiscountAmount;
        private decimal _Amount;
        private int _ProdType;
        private int _IsSum;
        #endregion

        #region Public Properties
        /// <summary>
        /// The entity key and the owning invoice id appear only in the XML form and are skipped by
        /// the data contract.
        /// </summary>
        [IgnoreDataMember]
        [XmlElement("id", typeof(Guid))]
        public virtual Guid id
        {
            get { return _id; }
            set { _id = value; }
        }

        [IgnoreDataMember]
        [XmlElement("InvID", typeof(int))]
        public virtual int InvID
        {
            get { return _InvID; }
            set { _InvID = value; }
        }

        /// <summary>
        /// The Order values 1 to 9 set the data contract sequence: ProdName, ProdUnit,
        /// ProdQuantity, ProdPrice, Discount, DiscountAmount, VATRate, VATAmount, Amount.
        /// </summary>
        [XmlElement("Name", typeof(string))]
        [DataMember(Name = "ProdName", Order = 1)]
        public virtual string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        [XmlElement("Price", typeof(decimal))]
        [DataMember(Name = "ProdPrice", Order = 4)]
        public virtual decimal Price
        {
            get { return _Price; }
            set { _Price = value; }
        }

        [XmlElement("Quantity", typeof(decimal))]
        [DataMember(Name = "ProdQuantity", Order = 3)]
        public virtual decimal Quantity
        {
            get { return _Quantity; }
            set { _Quantity = value; }
        }

        [XmlElement("Unit", typeof(string))]
        [DataMember(Name = "ProdUnit", Order = 2)]
        public virtual string Unit
        {
            get { return _Unit; }
            set { _Unit = value; }
        }

        /// <summary>
        /// The rates are float while the money amounts are decimal. Both are kept exactly as set.
        /// </summary>
        [DataMember(Name = "VATRate", Order = 7)]
        [XmlElement("VATRate", typeof(float))]
        public virtual float VATRate
        {
            get { return _VATRate; }
            set { _VATRate = value; }
        }

        [DataMember(Name = "Discount", Order = 5)]
        [XmlElement("Discount", typeof(float))]
        public virtual float Discount
        {
            get { return _Discount; }
            set { _Discount = value; }
        }

        [DataMember(Name = "VATAmount", Order = 8)]
        [XmlElement("VATAmount", typeof(decimal))]
        public virtual decimal VATAmount
        {
            get { return _VATAmount; }
            set { _VATAmount = value; }
        }

        [DataMember(Name = "DiscountAmount", Order = 6)]
        [XmlElement("DiscountAmount", typeof(decimal))]
        public virtual decimal DiscountAmount
        {
            get { return _DiscountAmount; }
            set { _DiscountAmount = value; }
        }


        [DataMember(Name = "Amount", Order = 9)]
        [XmlElement("Amount", typeof(decimal))]
        public virtual decimal Amount
        {
            get { return _Amount; }
            set { _Amount = value; }
        }

        /// <summary>
        /// In XML this property appears as "Type", not "ProdType", and it is absent from the data
        /// contract.
        /// </summary>
        [XmlElement("Type", typeof(int))]
        [IgnoreDataMember]
        public virtual int ProdType
        {
            get { return _ProdType; }
            set { _ProdType = value; }
        }

        [IgnoreDataMember]
        [XmlElement("IsSum", typeof(int))]
        public virtual int IsSum
        {
            get { return _IsSum; }
            set { _IsSum = value; }
        }
        /// <summary>
        /// Code, Remark, Total, Extra1 and Extra2 have no Order. DataContractSerializer therefore
        /// writes them first, alphabetically (Code, Extra1, Extra2, Remark, Total), ahead of the
        /// ordered members.
        /// </summary>
        private string _Code;

        [XmlElement("Code", typeof(string))]
        [DataMember(Name = "Code")]
        public virtual string Code
        {
            get { return _Code; }
            set { _Code = value; }
        }

        private string _Remark;

        [XmlElement("Remark", typeof(string))]
        [DataMember(Name = "Remark")]
        public virtual string Remark
        {
            get { return _Remark; }
            set { _Remark = value; }
        }

        private decimal _Total;

        /// <summary>
        /// XmlSerializer instead follows declaration order, so in XML Total comes after Remark and
        /// before Extra1 and Extra2.
        /// </summary>
        [DataMember(Name = "Total")]
        [XmlElement("Total", typeof(decimal))]
        public virtual decimal Total
        {
            get { return _Total; }
            set { _Total = value; }
        }

        private string _Extra1;

        [XmlElement("Extra1", typeof(string))]
        [DataMember(Name = "Extra1")]
        public virtual string Extra1
        {
            get { return _Extra1; }
            set { _Extra1 = value; }
        }

        private string _Extra2;

        [DataMember(Name = "Extra2")]
        [XmlElement("Extra2", typeof(string))]
        public virtual string Extra2
        {
            get { return _Extra2; }
            set { _Extra2 = value; }
        }
        #endregion
    }
}
