/*
 * One setting (Code = Value) of a company, ComID. Company.Config reads the same rows as a
 * dictionary keyed by Code.
 */
namespace EInvoice.Core.Domain
{
    public class Config
    {
        public virtual int ID { get; set; }
        public virtual int ComID { get; set; }
        public virtual string Code { get; set; }
        public virtual string Value { get; set; }
    }
}
