/*
 * The seller details printed on the invoices of one number range (PublishInvoice.PubTemp).
 */
namespace EInvoice.Core.Domain
{
    public class PublishTemp
    {
        public virtual int id { get; set; }
        public virtual string ComName { get; set; }
        public virtual string ComAddress { get; set; }
        public virtual string ComTaxCode { get; set; }
        public virtual string ComPhone { get; set; }
        public virtual string ComFax { get; set; }
        public virtual string ComBankNumber { get; set; }
    }
}
