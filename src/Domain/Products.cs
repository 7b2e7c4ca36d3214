/*
 * Holds one product record of a company: its code, name, unit price, unit and description, plus Id
 * and the ComID it belongs to.
 */
namespace EInvoice.Core.Domain
{
    public class Products
    {
        private int _Id;
        private string _Code;
        private int _ComID;
        private string _NameProduct;
        /// <summary>
        /// Price is a decimal, so amounts keep exact base-10 values without floating-point
        /// rounding.
        /// </summary>
        private decimal _Price;
        private string _Description;
        private string _Unit;

        /// <summary>
        /// The members are virtual so that proxy subclasses, such as those NHibernate generates,
        /// can override them.
        /// </summary>
        public virtual int Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        public virtual string Code
        {
            get { return _Code; }
            set { _Code = value; }
        }

        public virtual int ComID
        {
            get { return _ComID; }
            set { _ComID = value; }
        }

        public virtual string NameProduct
        {
            get { return _NameProduct; }
            set { _NameProduct = value; }
        }

        public virtual decimal Price
        {
            get { return _Price; }
            set { _Price = value; }
        }
        public virtual string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }
        public virtual string Unit
        {
            get { return _Unit; }
            set { _Unit = value; }
        }
    }
}
