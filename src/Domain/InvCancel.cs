/*
 * A cancellation of unused invoice numbers by a company, with the ranges it cancels in InvCancels.
 */
using System;
using System.Collections.Generic;

namespace EInvoice.Core.Domain
{
    public class InvCancel
    {
        public virtual int id { get; set; }
        public virtual int ComID { get; set; }
        public virtual string ComPrepared { get; set; }
        public virtual DateTime CancelDate { get; set; } = DateTime.Now;
        public virtual IList<InvCancelDetails> InvCancels { get; set; } = new List<InvCancelDetails>();
    }
}
