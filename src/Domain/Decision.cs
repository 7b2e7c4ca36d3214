/*
 * A company's decision on using e-invoices. Status: 0 new, 1 sent, 2 approved.
 */
namespace EInvoice.Core.Domain
{
    public class Decision
    {
        public virtual int id { get; set; }
        public virtual int ComID { get; set; }
        public virtual int Status { get; set; }
    }
}
