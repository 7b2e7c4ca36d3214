// Stand-in for the outside IdentityManagement library, which cannot be had: a permission (an operation on an object).
namespace IdentityManagement.Domain
{
    public class permission
    {
        public virtual int permissionid { get; set; }
        public virtual string name { get; set; }
        public virtual ObjectRBAC ObjectRBAC { get; set; }
        public virtual Operation Operation { get; set; }
    }

    public class ObjectRBAC
    {
        public virtual int id { get; set; }
        public virtual string name { get; set; }
    }

    public class Operation
    {
        public virtual int id { get; set; }
        public virtual string name { get; set; }
    }
}
