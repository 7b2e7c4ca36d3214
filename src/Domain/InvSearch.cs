/*
 * Defines two invoice data shapes. InvSearch implements IInvoice as a field-backed property bag
 * whose XML members are inert: the two getters return an empty string and deserialization ignores
 * its input. InvStatement is shaped for XmlSerializer under the type name "HDonBRa". Its raw type,
 * status, gross value and VAT fields are excluded from XML. Computed properties turn them into
 * signed amounts and a note, so type and status must be set in code before serializing.
 */
using System;
namespace EInvoice.Core.Domain {
    public class InvSearch : IInvoice {
	#region Member	
	private int _id;
	private int _InvCateID;
	private int _ComID;
	private string _Name;
	private decimal _No;
	/// <summary>
	/// Only _Data starts as string.Empty, so Data is non-null until a caller assigns null. The
	/// other string fields start as null.
	/// </summary>
	private string _Data = string.Empty;
	private string _Serial;
	private string _Pattern;
	private DateTime _CreateDate;
	private DateTime _PublishDate;
	private string _CusName;
	private string _CusCode;
	private string _CusPhone;
	private string _CusAddress;
	private string _CusTaxCode;
	private string _PaymentMethod;
	private InvoiceStatus _Status;
	private Payment _PaymentStatus;
	private Boolean _Converted;
	/// <summary>
	/// Left unassigned, so Products is null, not an empty list, until a caller sets it.
	/// </summary>
	private System.Collections.Generic.IList<IProductInv> _Products;
	private cusSignStatus _CusSignStatus;
	private string _CreateBy;
	private string _PublishBy;
	private string _Note;
	private string _ProcessInvNote;
	private InvoiceType _Type;
	private DateTime _ArisingDate;
	private string _Fkey;
	private decimal _Total;
	private decimal _Amount;
	private decimal _VATAmount;
	private decimal _GrossValue;
	private decimal _GrossValue0;
	private decimal _VatAmount0;
	private decimal _GrossValue5;
	private decimal _VatAmount5;
	private decimal _GrossValue10;
	private decimal _VatAmount10;
	private bool _Certified;
	private string _CertifiedID;
	private string _CertifiedData;
	private string _CertifiedOriginalID;
	private string _Buyer;
	#endregion
	#region Constructor
	public InvSearch() { }
	#endregion

	#region 	Public Properties

	public int id
	{
	    get { return _id; }
	    set { _id = value; }
	}

	public int InvCateID
	{
	    get { return _InvCateID; }
	    set { _InvCateID = value; }
	}

	public int ComID
	{
	    get { return _ComID; }
	    set { _ComID = value; }
	}
	public string Name
	{
	    get { return _Name; }
	    set { _Name = value; }
	}

	public decimal No
	{
	    get { return _No; }
	    set { _No = value; }
	}

	public virtual string Data {
	    get {
		return _Data;
	    }
	    set {
		_Data = value;
	    }
	}
	public string Serial {
	    get { return _Serial; }
	    set { _Serial = value; }
	}
	public string Pattern {
	    get { return _Pattern; }
	    set { _Pattern = value; }
	}

	/// <summary>
	/// Returns string.Empty whatever the fields hold, as does SerializeToXML. Callers get no XML
	/// from this class.
	/// </summary>
	public string GetXMLData() {
	    return string.Empty;
	}
	public string SerializeToXML() {
	    return string.Empty;
	}
	/// <summary>
	/// Ignores XML and leaves every field unchanged.
	/// </summary>
	public void DeserializeFromXML(string XML) {
	}

	public DateTime CreateDate
	{
	    get { return _CreateDate; }
	    set { _CreateDate = value; }
	}

	public DateTime PublishDate
	{
	    get { return _PublishDate; }
	    set { _PublishDate = value; }
	}

	public string CusName
	{
	    get { return _CusName; }
	    set { _CusName = value; }
	}

	public string CusCode
	{
	    get { return _CusCode; }
	    set { _CusCode = value; }
	}

	public string CusPhone
	{
	    get { return _CusPhone; }
	    set { _CusPhone = value; }
	}

	public string CusAddress
	{
	    get { return _CusAddress; }
	    set { _CusAddress = value; }
	}

	public string CusTaxCode
	{
	    get { return _CusTaxCode; }
	    set { _CusTaxCode = value; }
	}

	public string PaymentMethod
	{
	    get { return _PaymentMethod; }
	    set { _PaymentMethod = value; }
	}

	public InvoiceStatus Status
	{
	    get { return _Status; }
	    set { _Status = value; }
	}

	public Payment PaymentStatus
	{
	    get { return _PaymentStatus; }
	    set { _PaymentStatus = value; }
	}

	public Boolean Converted
	{
	    get { return _Converted; }
	    set { _Converted = value; }
	}

	public System.Collections.Generic.IList<IProductInv> Products
	{
	    get { return _Products; }
	    set { _Products = value; }
	}

	public cusSignStatus CusSignStatus
	{
	    get { return _CusSignStatus; }
	    set { _CusSignStatus = value; }
	}

	public string CreateBy
	{
	    get { return _CreateBy; }
	    set { _CreateBy = value; }
	}

	public string PublishBy
	{
	    get { return _PublishBy; }
	    set { _PublishBy = value; }
	}

	public string Note
	{
	    get { return _Note; }
	    set { _Note = value; }
	}

	public string ProcessInvNote
	{
	    get { return _ProcessInvNote; }
	    set { _ProcessInvNote = value; }
	}

	public InvoiceType Type
	{
	    get { return _Type; }
	    set { _Type = value; }
	}

	public DateTime ArisingDate
	{
	    get { return _ArisingDate; }
	    set { _ArisingDate = value; }
	}

	/// <summary>
	/// Key field to distinguish uniquely an invoice
	/// </summary>
	public string Fkey
	{
	    get { return _Fkey; }
	    set { _Fkey = value; }
	}

	public decimal Total
	{
	    get { return _Total; }
	    set { _Total = value; }
	}

	public decimal Amount
	{
	    get { return _Amount; }
	    set { _Amount = value; }
	}

	public decimal VATAmount
	{
	    get { return _VATAmount; }
	    set { _VATAmount = value; }
	}

	public decimal GrossValue
	{
	    get { return _GrossValue; }
	    set { _GrossValue = value; }
	}

	/// <summary>
	/// These per-bucket gross and VAT values are stored independently. Nothing in this class
	/// derives them from or checks them against GrossValue or VATAmount.
	/// </summary>
	public decimal GrossValue0
	{
	    get { return _GrossValue0; }
	    set { _GrossValue0 = value; }
	}

	public decimal VatAmount0
	{
	    get { return _VatAmount0; }
	    set { _VatAmount0 = value; }
	}

	public decimal GrossValue5
	{
	    get { return _GrossValue5; }
	    set { _GrossValue5 = value; }
	}

	public decimal VatAmount5
	{
	    get { return _VatAmount5; }
	    set { _VatAmount5 = value; }
	}

	public decimal GrossValue10
	{
	    get { return _GrossValue10; }
	    set { _GrossValue10 = value; }
	}

	public decimal VatAmount10
	{
	    get { return _VatAmount10; }
	    set { _VatAmount10 = value; }
	}


	public bool Certified {
	    get { return _Certified; }
	    set { _Certified = value; }
	}

	public string CertifiedID {
	    get { return _CertifiedID; }
	    set { _CertifiedID = value; }
	}

	public string CertifiedData {
	    get { return _CertifiedData; }
	    set { _CertifiedData = value; }
	}

	public string CertifiedOriginalID {
	    get { return _CertifiedOriginalID; }
	    set { _CertifiedOriginalID = value; }
	}
	public string Buyer {
	    get { return _Buyer; }
	    set { _Buyer = value; }
	}
	#endregion
    }
    /// <summary>
    /// XmlType renames the element type to "HDonBRa" in serialized output.
    /// </summary>
    [System.Xml.Serialization.XmlType("HDonBRa")]
    public class InvStatement {
	#region Member	
	private string _id;
	InvoiceType _type;
	InvoiceStatus _status;
	decimal _soHoaDon;
	/// <summary>
	/// Held as a string, so the date text is written exactly as the caller formatted it.
	/// </summary>
	string _ngayLapHD;
	string _tenNguoiMua;
	string _masoThueNguoiMua;
	decimal _Grossvalue;
	decimal _VATAmount;
	float _VatRate;
	#endregion

	#region 	Public Properties	
	[System.Xml.Serialization.XmlAttribute("id")]
	public string ID {
	    get { return _id; }
	    set { _id = value; }
	}
	/// <summary>
	/// Type and status are XmlIgnore, so they are neither written nor restored by XmlSerializer.
	/// After deserialization they keep their enum defaults, and the computed properties below then
	/// reflect those defaults.
	/// </summary>
	[System.Xml.Serialization.XmlIgnore]
	public InvoiceType tyle {
	    get { return _type; }
	    set { _type = value; }
	}
	[System.Xml.Serialization.XmlIgnore]
	public InvoiceStatus status {
	    get { return _status; }
	    set { _status = value; }
	}
	[System.Xml.Serialization.XmlElement("soHoaDon")]
	public decimal soHoaDon {
	    get { return _soHoaDon; }
	    set { _soHoaDon = value; }
	}
	[System.Xml.Serialization.XmlElement("ngayLapHD")]
	public string ngayLapHD {
	    get { return _ngayLapHD; }
	    set { _ngayLapHD = value; }
	}
	[System.Xml.Serialization.XmlElement("tenNguoiMua")]
	public string tenNguoiMua {
	    get { return _tenNguoiMua; }
	    set { _tenNguoiMua = value; }
	}
	[System.Xml.Serialization.XmlElement("masoThueNguoiMua")]
	public string masoThueNguoiMua {
	    get { return _masoThueNguoiMua; }
	    set { _masoThueNguoiMua = value; }
	}
	[System.Xml.Serialization.XmlIgnore]
	public decimal Grossvalue {
	    get { return _Grossvalue; }
	    set { _Grossvalue = value; }
	}
	/// <summary>
	/// Has no XML attribute, so XmlSerializer writes it as an element named after the property. The
	/// empty setter makes it read/write for the serializer, and any value read back is discarded.
	/// Example: Grossvalue 1000 with tyle ForAdjustReduce gives -1000. With status CanceledInv it
	/// gives 0.
	/// </summary>
	public decimal doanhThuChuaThueGTGT {
	    get {
		// Status is tested before type, so a replaced or canceled invoice reports 0 even when it
		// is an adjust-reduce invoice.
		if (status == InvoiceStatus.ReplacedInv || status == InvoiceStatus.CanceledInv)
		    return 0;
		else if (tyle == InvoiceType.ForAdjustReduce) {
		    return -Grossvalue;
		} else {
		    return Grossvalue;
		}
	    }
	    set { }
	}

	[System.Xml.Serialization.XmlIgnore]
	public decimal VATAmount {
	    get { return _VATAmount; }
	    set { _VATAmount = value; }
	}
	/// <summary>
	/// Mirrors doanhThuChuaThueGTGT using VATAmount. For example, VATAmount 100 on a
	/// ForAdjustReduce invoice yields -100, and only ForAdjustReduce flips the sign. The empty
	/// setter likewise discards deserialized values.
	/// </summary>
	public decimal thueGTGT {
	    get {
		if (status == InvoiceStatus.ReplacedInv || status == InvoiceStatus.CanceledInv)
		    return 0;
		else if (tyle == InvoiceType.ForAdjustReduce) {
		    return -VATAmount;
		} else {
		    return VATAmount;
		}
	    }
	    set { }
	}
	/// <summary>
	/// Returns a fixed note chosen by the same precedence: replaced or canceled status first, then
	/// reduce, accrete or info adjustment, and otherwise an empty string. ForAdjustAccrete and
	/// ForAdjustInfo change only this note, not the sign of the amounts. The empty setter drops any
	/// note read from XML.
	/// </summary>
	[System.Xml.Serialization.XmlElement("ghiChu")]
	public string ghiChu {
	    get {
		if (status == InvoiceStatus.ReplacedInv || status == InvoiceStatus.CanceledInv)
		    return "Hóa đơn xóa bỏ";
		else if (tyle == InvoiceType.ForAdjustReduce) {
		    return "Điều chỉnh sai sót giảm";
		} else if (tyle == InvoiceType.ForAdjustAccrete) {
		    return "Điều chỉnh sai sót tăng";
		} else if (tyle == InvoiceType.ForAdjustInfo) {
		    return "Điều chỉnh thông tin";
		} else
		    return "";
	    }
	    set { }
	}
	/// <summary>
	/// Excluded from XML and not read by any member of this class.
	/// </summary>
	[System.Xml.Serialization.XmlIgnore]
	public float VatRate {
	    get { return _VatRate; }
	    set { _VatRate = value; }
	}
	#endregion

	#region Constructor
	/// <summary>
	/// XmlSerializer needs this public parameterless constructor to create instances when
	/// deserializing.
	/// </summary>
	public InvStatement() { }
	#endregion
    }
}
