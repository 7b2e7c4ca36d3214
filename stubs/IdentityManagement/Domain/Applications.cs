// Stand-in for the outside IdentityManagement library, which cannot be had: an application that users and roles belong to.
namespace IdentityManagement.Domain
{
    public class Applications
    {
        public virtual int AppID { get; set; }
        public virtual string AppName { get; set; }
    }
}
