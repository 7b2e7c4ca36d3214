/*
 * One cancelled number range (FromNo to ToNo, Quantity numbers) of a pattern and serial, part of
 * the cancellation InvCancelID.
 */
namespace EInvoice.Core.Domain
{
    public class InvCancelDetails
    {
        public virtual int id { get; set; }
        public virtual int InvCancelID { get; set; }
        public virtual string InvPattern { get; set; }
        public virtual string InvSerial { get; set; }
        public virtual decimal FromNo { get; set; }
        public virtual decimal ToNo { get; set; }
        public virtual int Quantity { get; set; }
    }
}
