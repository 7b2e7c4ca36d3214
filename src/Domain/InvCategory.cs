/*
 * Holds an invoice category: an integer id, a name, the invoice pattern it applies to, and a
 * free-text description. Every property is virtual over a plain backing field, which NHibernate
 * needs so it can build proxies for mapped entities.
 */
namespace EInvoice.Core.Domain
{
    public class InvCategory
    {
        #region Private Variables
        private int _id;
        private string _Name;
        private string _InvPattern;
        private string _Description;
        #endregion

        #region Public Properties
        public virtual int id
        {
            get { return _id; }
            set { _id = value; }
        }
        public virtual string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }
        public virtual string InvPattern
        {
            get { return _InvPattern; }
            set { _InvPattern = value; }
        }
        public virtual string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }
        #endregion
    }

}
