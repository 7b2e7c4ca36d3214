/*
 * A company's publish notice with its number ranges (PublishInvoice.PublishID = id).
 */
using System;
using System.Collections.Generic;

namespace EInvoice.Core.Domain
{
    public class Publish
    {
        public virtual int id { get; set; }
        public virtual int ComID { get; set; }
        public virtual DateTime CreateDate { get; set; } = DateTime.Now;
        public virtual PublishStatus Status { get; set; }
        public virtual IList<PublishInvoice> PublishInvoices { get; set; } = new List<PublishInvoice>();
    }
}
