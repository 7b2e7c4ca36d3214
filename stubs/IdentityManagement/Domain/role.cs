// Stand-in for the outside IdentityManagement library, which cannot be had: a role of one application.
using System.Collections.Generic;

namespace IdentityManagement.Domain
{
    public class role
    {
        public role()
        {
            Permissions = new List<permission>();
        }

        public virtual int roleid { get; set; }
        public virtual string name { get; set; }
        public virtual int AppID { get; set; }
        public virtual IList<permission> Permissions { get; set; }
    }
}
