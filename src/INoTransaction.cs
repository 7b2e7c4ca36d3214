/*
 * Interface pairing commit and rollback with next-number and back-number getters and a read-only
 * serial.
 */
namespace EInvoice.Core
{
    public interface INoTransaction
    {
        void CommitTran();

        void RolBackTran();

        decimal GetNextNo();

        decimal GetBackNo();

        string InvSerial { get;}
        
    }
}
