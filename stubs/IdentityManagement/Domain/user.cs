// Stand-in for the outside IdentityManagement library, which cannot be had: the user entity as EInvoice.Core uses it.
using System.Collections.Generic;

namespace IdentityManagement.Domain
{
    public class user
    {
        public user()
        {
            Roles = new List<role>();
            ApplicationList = new List<Applications>();
        }

        public virtual int userid { get; set; }
        public virtual string username { get; set; }
        public virtual string password { get; set; }
        public virtual string PasswordSalt { get; set; }
        public virtual int PasswordFormat { get; set; }
        public virtual string email { get; set; }
        public virtual string PasswordQuestion { get; set; }
        public virtual string PasswordAnswer { get; set; }
        public virtual bool IsApproved { get; set; }
        public virtual bool IsLockedOut { get; set; }
        public virtual string GroupName { get; set; }
        public virtual IList<role> Roles { get; set; }
        public virtual IList<Applications> ApplicationList { get; set; }
    }
}
