namespace EInvoice.Core.Domain
{
    /// <summary>
    /// PublishInvoice.Status values the reports compare with: 0 created (not yet approved),
    /// 1 approved, 2 in use, 3 stopped (numbers used up or cancelled; EndDate is set).
    /// </summary>
    public static class EInvoiceStatus
    {
        public const int DeletedPub = -1;
        public const int CreatedStock = 0;
        public const int StoppedPub = 3;
    }
}
