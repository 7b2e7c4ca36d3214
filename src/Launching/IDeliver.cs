/*
 * PrepareDeliver and Deliver take the same invoice array and company, and IsAllowDeliver checks
 * one invoice.
 */
using EInvoice.Core.Domain;

namespace EInvoice.Core.Launching
{
    public interface IDeliver
    {
        void PrepareDeliver(IInvoice[] invoices, Company _currentCompany);
        void Deliver(IInvoice[] invoices, Company _currentCompany);
        bool IsAllowDeliver(IInvoice inv, Company _currentCompany);
    }
}
