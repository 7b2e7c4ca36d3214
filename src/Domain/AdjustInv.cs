/*
 * Links an original invoice (InvId) to the invoice that replaces or adjusts it (AdjustInvId,
 * filled from the new invoice's Adjusts collection when it is saved).
 */
using System;

namespace EInvoice.Core.Domain
{
    public class AdjustInv
    {
        public virtual int id { get; set; }
        public virtual int InvId { get; set; }
        public virtual int AdjustInvId { get; set; }
        public virtual int ComID { get; set; }
        public virtual string Pattern { get; set; }
        public virtual ProcessingStatus Status { get; set; }
        public virtual string Description { get; set; }
        public virtual string Attachefile { get; set; }
        public virtual DateTime ProcessDate { get; set; } = DateTime.Now;
    }
}
