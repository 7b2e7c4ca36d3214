/*
 * Holds one report row that XmlSerializer writes as a ChiTiet element with an id attribute. Counts
 * are plain decimal properties. Each tuSo and denSo value is kept as a decimal behind an XmlIgnore
 * property, and only its paired string property is serialized. That string shows zero as empty
 * text and any other value zero-padded to seven digits, and it parses incoming text back into the
 * decimal, turning unreadable text into zero.
 */
using EInvoice.Core.Domain;
using System.Xml.Serialization;

namespace EInvoice.Core.ServiceImp
{
    [XmlType("ChiTiet")]
    public class Report
    {
        /// <summary>
        /// Strings start as empty text rather than null, so XmlSerializer still writes their
        /// elements. mat_soLuong is a string and starts as "0", while the other counts are decimals
        /// set to zero. maHoaDon, tenHDon, kHieuMauHDon and kHieuHDon stay null and are left out of
        /// the XML until they are set.
        /// </summary>
        public Report()
        {
            soDaSDung = 0;
            xoaBo_soLuong = 0;
            mat_so = "";
            mat_soLuong = "0";
            huy_so = "";
            huy_soLuong = 0;
            tonCuoiKy_soLuong = 0;
            xoaBo_so = "";
        }

        /// <summary>
        /// Serialized as the id attribute of ChiTiet, with an empty string as the default.
        /// </summary>
        private string _id = "";
        [XmlAttribute("id")]
        public string ID
        {
            get { return _id; }
            set { _id = value; }
        }

        private string _maHoaDon;
        [XmlElement("maHoaDon")]
        public string maHoaDon
        {
            get { return _maHoaDon; }
            set { _maHoaDon = value; }
        }

        private string _tenHDon;
        [XmlElement("tenHDon")]
        public string tenHDon
        {
            get { return _tenHDon; }
            set { _tenHDon = value; }
        }

        private string _kHieuMauHDon;
        [XmlElement("kHieuMauHDon")]
        public string kHieuMauHDon
        {
            get { return _kHieuMauHDon; }
            set { _kHieuMauHDon = value; }
        }

        private string _kHieuHDon;
        [XmlElement("kHieuHDon")]
        public string kHieuHDon
        {
            get { return _kHieuHDon; }
            set { _kHieuHDon = value; }
        }

        /// <summary>
        /// Written directly as a decimal element, without the padding used for the tuSo and denSo
        /// values below.
        /// </summary>
        private decimal _soTonMuaTrKy_tongSo;
        [XmlElement("soTonMuaTrKy_tongSo")]
        public decimal soTonMuaTrKy_tongSo
        {
            get { return _soTonMuaTrKy_tongSo; }
            set { _soTonMuaTrKy_tongSo = value; }
        }

        /// <summary>
        /// Numeric value behind soTonDauKy_tuSo; XmlIgnore keeps it out of the XML, so only the
        /// padded string form appears.
        /// </summary>
        private decimal _soTonDauKy_tuSo;
        [XmlIgnore]
        public decimal mSoTonDauKy_tuSo
        {
            get { return _soTonDauKy_tuSo; }
            set { _soTonDauKy_tuSo = value; }
        }
        [XmlElement("soTonDauKy_tuSo")]
        public string soTonDauKy_tuSo
        {
            get
            {
                // Zero and an unset value look the same here, since both become an empty element.
                // For example, 123 becomes "0000123", and values of eight or more digits keep all
                // their digits.
                return (mSoTonDauKy_tuSo == 0) ? "" : mSoTonDauKy_tuSo.ToString("0000000");
            }
            set
            {
                // TryParse leaves zero on failure, so empty, null or non-numeric text stores 0
                // instead of throwing. It parses with the current culture's number format.
                decimal result = 0;
                decimal.TryParse(value, out result);
                mSoTonDauKy_tuSo = result;
            }
        }

        /// <summary>
        /// Follows the same empty-for-zero and seven-digit rule as soTonDauKy_tuSo, applied to the
        /// matching denSo value.
        /// </summary>
        private decimal _soTonDauKy_denSo;
        [XmlIgnore]
        public decimal mSoTonDauKy_denSo
        {
            get { return _soTonDauKy_denSo; }
            set { _soTonDauKy_denSo = value; }
        }
        [XmlElement("soTonDauKy_denSo")]
        public string soTonDauKy_denSo
        {
            get
            {
                return (mSoTonDauKy_denSo == 0) ? "" : mSoTonDauKy_denSo.ToString("0000000");
            }
            set
            {
                decimal result = 0;
                decimal.TryParse(value, out result);
                mSoTonDauKy_denSo = result;
            }
        }

        /// <summary>
        /// Pairs with muaTrongKy_tuSo below: calling code reads and writes the decimal, and the XML
        /// carries the string.
        /// </summary>
        private decimal _muaTrongKy_tuSo;
        [XmlIgnore]
        public decimal mmuaTrongKy_tuSo
        {
            get { return _muaTrongKy_tuSo; }
            set { _muaTrongKy_tuSo = value; }
        }
        [XmlElement("muaTrongKy_tuSo")]
        public string muaTrongKy_tuSo
        {
            get
            {
                return (mmuaTrongKy_tuSo == 0) ? "" : mmuaTrongKy_tuSo.ToString("0000000");
            }
            set
            {
                decimal result = 0;
                decimal.TryParse(value, out result);
                mmuaTrongKy_tuSo = result;
            }
        }

        /// <summary>
        /// Same pairing again, with the decimal used in code and the padded string in the XML.
        /// </summary>
        private decimal _muaTrongKy_denSo;
        [XmlIgnore]
        public decimal mmuaTrongKy_denSo
        {
            get { return _muaTrongKy_denSo; }
            set { _muaTrongKy_denSo = value; }
        }
        [XmlElement("muaTrongKy_denSo")]
        public string muaTrongKy_denSo
        {
            get
            {
                return (mmuaTrongKy_denSo == 0) ? "" : mmuaTrongKy_denSo.ToString("0000000");
            }
            set
            {
                decimal result = 0;
                decimal.TryParse(value, out result);
                mmuaTrongKy_denSo = result;
            }
        }

        /// <summary>
        /// Backing value for tongSoSuDung_tuSo, serialized only through its string pair.
        /// </summary>
        private decimal _tongSoSuDung_tuSo;
        [XmlIgnore]
        public decimal mtongSoSuDung_tuSo
        {
            get { return _tongSoSuDung_tuSo; }
            set { _tongSoSuDung_tuSo = value; }
        }
        [XmlElement("tongSoSuDung_tuSo")]
        public string tongSoSuDung_tuSo
        {
            get
            {
                return (mtongSoSuDung_tuSo == 0) ? "" : mtongSoSuDung_tuSo.ToString("0000000");
            }
            set
            {
                decimal result = 0;
                decimal.TryParse(value, out result);
                mtongSoSuDung_tuSo = result;
            }
        }

        /// <summary>
        /// Backing value for tongSoSuDung_denSo, with the same empty-for-zero string form.
        /// </summary>
        private decimal _tongSoSuDung_denSo;
        [XmlIgnore]
        public decimal mtongSoSuDung_denSo
        {
            get { return _tongSoSuDung_denSo; }
            set { _tongSoSuDung_denSo = value; }
        }
        [XmlElement("tongSoSuDung_denSo")]
        public string tongSoSuDung_denSo
        {
            get
            {
                return (mtongSoSuDung_denSo == 0) ? "" : mtongSoSuDung_denSo.ToString("0000000");
            }
            set
            {
                decimal result = 0;
                decimal.TryParse(value, out result);
                mtongSoSuDung_denSo = result;
            }
        }

        /// <summary>
        /// Unlike the tuSo and denSo pairs, this count is serialized as a plain decimal, so zero
        /// appears as 0 and not as an empty element.
        /// </summary>
        private decimal _tongSoSuDung_cong;
        [XmlElement("tongSoSuDung_cong")]
        public decimal tongSoSuDung_cong
        {
            get { return _tongSoSuDung_cong; }
            set { _tongSoSuDung_cong = value; }
        }

        private decimal _soDaSDung;
        [XmlElement("soDaSDung")]
        public decimal soDaSDung
        {
            get { return _soDaSDung; }
            set { _soDaSDung = value; }
        }

        private decimal _xoaBo_soLuong;
        [XmlElement("xoaBo_soLuong")]
        public decimal xoaBo_soLuong
        {
            get { return _xoaBo_soLuong; }
            set { _xoaBo_soLuong = value; }
        }

        private string _xoaBo_so;
        [XmlElement("xoaBo_so")]
        public string xoaBo_so
        {
            get { return _xoaBo_so; }
            set { _xoaBo_so = value; }
        }

        /// <summary>
        /// This is a string, not a decimal like xoaBo_soLuong and huy_soLuong, so it is written
        /// exactly as stored; the constructor sets it to "0".
        /// </summary>
        private string _mat_soLuong;
        [XmlElement("mat_soLuong")]
        public string mat_soLuong
        {
            get { return _mat_soLuong; }
            set { _mat_soLuong = value; }
        }

        private string _mat_so;
        [XmlElement("mat_so")]
        public string mat_so
        {
            get { return _mat_so; }
            set { _mat_so = value; }
        }

        /// <summary>
        /// Decimal count written as it is; the constructor sets it to zero.
        /// </summary>
        private decimal _huy_soLuong;
        [XmlElement("huy_soLuong")]
        public decimal huy_soLuong
        {
            get { return _huy_soLuong; }
            set { _huy_soLuong = value; }
        }

        private string _huy_so;
        [XmlElement("huy_so")]
        public string huy_so
        {
            get { return _huy_so; }
            set { _huy_so = value; }
        }

        /// <summary>
        /// Backing value for tonCuoiKy_tuSo; zero here produces an empty tonCuoiKy_tuSo element.
        /// </summary>
        private decimal _tonCuoiKy_tuSo;
        [XmlIgnore]
        public decimal mtonCuoiKy_tuSo
        {
            get { return _tonCuoiKy_tuSo; }
            set { _tonCuoiKy_tuSo = value; }
        }
        [XmlElement("tonCuoiKy_tuSo")]
        public string tonCuoiKy_tuSo
        {
            get
            {
                return (mtonCuoiKy_tuSo == 0) ? "" : mtonCuoiKy_tuSo.ToString("0000000");
            }
            set
            {
                decimal result = 0;
                decimal.TryParse(value, out result);
                mtonCuoiKy_tuSo = result;
            }
        }

        /// <summary>
        /// Same pairing for tonCuoiKy_denSo, which is written only through its string form.
        /// </summary>
        private decimal _tonCuoiKy_denSo;
        [XmlIgnore]
        public decimal mtonCuoiKy_denSo
        {
            get { return _tonCuoiKy_denSo; }
            set { _tonCuoiKy_denSo = value; }
        }
        [XmlElement("tonCuoiKy_denSo")]
        public string tonCuoiKy_denSo
        {
            get
            {
                return (mtonCuoiKy_denSo == 0) ? "" : mtonCuoiKy_denSo.ToString("0000000");
            }
            set
            {
                decimal result = 0;
                decimal.TryParse(value, out result);
                mtonCuoiKy_denSo = result;
            }
        }

        /// <summary>
        /// A plain decimal like the other counts, so zero is written as 0.
        /// </summary>
        private decimal _tonCuoiKy_soLuong;
        [XmlElement("tonCuoiKy_soLuong")]
        public decimal tonCuoiKy_soLuong
        {
            get { return _tonCuoiKy_soLuong; }
            set { _tonCuoiKy_soLuong = value; }
        }
    }
}
