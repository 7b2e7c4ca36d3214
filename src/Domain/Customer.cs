/*
 * A buyer of one company (ComID), found by its customer Code. AccountName is the portal login
 * made for it; DeliverMethod follows the DeliverMethod values (0 email, 1 SMS, 2 both).
 */
namespace EInvoice.Core.Domain
{
    public class Customer
    {
        public virtual int id { get; set; }
        public virtual int ComID { get; set; }
        public virtual string Code { get; set; }
        public virtual string Name { get; set; }
        public virtual string TaxCode { get; set; }
        public virtual string Email { get; set; }
        public virtual string Phone { get; set; }
        public virtual string AccountName { get; set; }
        public virtual string SerialCert { get; set; }
        public virtual int CusType { get; set; }
        public virtual int DeliverMethod { get; set; }
    }
}
