/*
 * Plain data holder for a named link: its target URL, summary text and a permission code, keyed by
 * a Guid.
 */
using System;
using FX.Core;

namespace EInvoice.Core.Domain
{
    public class  NavigateLink
    {
        public virtual Guid Id { get; set; }
        public virtual String Name { get; set; }
        public virtual String NavigateUrl { get; set; }
        public virtual String Sumary { get; set; }
        public virtual String PermissionCode { get; set; }
    } 
}
