namespace EInvoice.Core.Domain
{
    /// <summary>
    /// InvDeliver.isDelivery of a delivery record not yet used.
    /// </summary>
    public enum DeliverStatus
    {
        NEW = 0
    }
}
