/*
 * A queued email (and SMS) message. Status and SmsStatus: -1 reserved for an invoice (InvToken),
 * 0 waiting to be sent. GroupName holds the company id. SendedDate is set once it has gone out.
 */
using System;

namespace EInvoice.Core.Domain
{
    public class SendMail
    {
        public virtual int id { get; set; }
        public virtual string GroupName { get; set; }
        public virtual string InvToken { get; set; }
        public virtual string EmailFrom { get; set; }
        public virtual string Email { get; set; }
        public virtual string Subject { get; set; }
        public virtual string Body { get; set; }
        public virtual string BodySms { get; set; }
        public virtual int Status { get; set; }
        public virtual int SmsStatus { get; set; }
        public virtual DateTime CreateDate { get; set; } = DateTime.Now;
        public virtual DateTime? SendedDate { get; set; }
    }
}
