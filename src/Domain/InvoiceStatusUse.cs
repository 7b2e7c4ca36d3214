namespace EInvoice.Core.Domain
{
    /// <summary>
    /// PublishInvoice.Status of an approved range (NoTransaction moves it to 2 once used).
    /// </summary>
    public enum InvoiceStatusUse
    {
        UsePublished = 1
    }
}
