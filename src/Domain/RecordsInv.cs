/*
 * The record (minutes) drawn up for an adjustment, AdjustId.
 */
namespace EInvoice.Core.Domain
{
    public class RecordsInv
    {
        public virtual int id { get; set; }
        public virtual int AdjustId { get; set; }
    }
}
