/*
 * Holds one report row with every value stored as text. The constructor gives each member a known
 * starting value so readers do not meet null. The six members ending in _Tong, _Dung or _SoLuong
 * start as "0". The ten paired or listing members (the _Tu/_Den pairs, CTXoa_So and CTHuy_So)
 * start as an empty string. RegName, InvPattern and InvSerial are left unset, so they stay null
 * until assigned. Unlike the other domain classes, these properties are not virtual.
 */
namespace EInvoice.Core.Domain
{
    public class Report
    {
        /// <summary>
        /// These three fields are the only ones the constructor does not set, so a fresh Report
        /// returns null for them.
        /// </summary>
        private string _RegName;
        private string _InvPattern;
        private string _InvSerial;
        private string _TPS_Tong;
        private string _Ton_Tu;
        private string _Ton_Den;
        private string _PS_Tu;
        private string _PS_Den;
        private string _DDTong_Tu;
        private string _DDTong_Den;
        private string _DD_Tong;
        private string _CT_Dung;
        /// <summary>
        /// CTXoa_So starts as "" while CTXoa_SoLuong starts as "0"; the CTHuy pair follows the same
        /// split.
        /// </summary>
        private string _CTXoa_So;
        private string _CTXoa_SoLuong;
        private string _CTHuy_So;
        private string _CTHuy_SoLuong;
        private string _TCK_Tu;
        private string _TCK_Den;
        private string _TCK_Tong;

        public string RegName
        {
            get { return _RegName; }
            set { _RegName = value; }
        }

        public string InvPattern
        {
            get { return _InvPattern; }
            set { _InvPattern = value; }
        }

        public string InvSerial
        {
            get { return _InvSerial; }
            set { _InvSerial = value; }
        }

        /// <summary>
        /// The value is text, so a caller that wants to add totals must parse it first; "0" + "5"
        /// joins to "05", not 5.
        /// </summary>
        public string TPS_Tong
        {
            get { return _TPS_Tong; }
            set { _TPS_Tong = value; }
        }

        public string Ton_Tu
        {
            get { return _Ton_Tu; }
            set { _Ton_Tu = value; }
        }

        public string Ton_Den
        {
            get { return _Ton_Den; }
            set { _Ton_Den = value; }
        }

        public string PS_Tu
        {
            get { return _PS_Tu; }
            set { _PS_Tu = value; }
        }

        public string PS_Den
        {
            get { return _PS_Den; }
            set { _PS_Den = value; }
        }

        public string DDTong_Tu
        {
            get { return _DDTong_Tu; }
            set { _DDTong_Tu = value; }
        }

        public string DDTong_Den
        {
            get { return _DDTong_Den; }
            set { _DDTong_Den = value; }
        }

        public string DD_Tong
        {
            get { return _DD_Tong; }
            set { _DD_Tong = value; }
        }

        public string CT_Dung
        {
            get { return _CT_Dung; }
            set { _CT_Dung = value; }
        }

        public string CTXoa_So
        {
            get { return _CTXoa_So; }
            set { _CTXoa_So = value; }
        }

        public string CTXoa_SoLuong
        {
            get { return _CTXoa_SoLuong; }
            set { _CTXoa_SoLuong = value; }
        }

        public string CTHuy_So
        {
            get { return _CTHuy_So; }
            set { _CTHuy_So = value; }
        }

        public string CTHuy_SoLuong
        {
            get { return _CTHuy_SoLuong; }
            set { _CTHuy_SoLuong = value; }
        }

        public string TCK_Tu
        {
            get { return _TCK_Tu; }
            set { _TCK_Tu = value; }
        }

        public string TCK_Den
        {
            get { return _TCK_Den; }
            set { _TCK_Den = value; }
        }

        public string TCK_Tong
        {
            get { return _TCK_Tong; }
            set { _TCK_Tong = value; }
        }
        /// <summary>
        /// Example of a new instance: TCK_Tong reads "0", TCK_Tu and TCK_Den read "", and InvSerial
        /// reads null.
        /// </summary>
        public Report()
        {
            _TPS_Tong = "0";
            _DD_Tong = "0";
            _CT_Dung = "0";
            _CTXoa_SoLuong = "0";
            _CTHuy_SoLuong = "0";
            _TCK_Tong = "0";
            _Ton_Tu = "";
            _Ton_Den = "";
            _PS_Tu = "";
            _PS_Den = "";
            _DDTong_Tu = "";
            _DDTong_Den = "";
            _CTXoa_So = "";
            _CTHuy_So = "";
            _TCK_Tu = "";
            _TCK_Den = "";

        }
    }
}
