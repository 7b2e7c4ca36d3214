/*
 * Declares four certification operations, plain, cancel, adjust and replace, each with a
 * single-invoice overload and a batch overload that also takes a pattern. All of them return a
 * string and default resend to false. The batch forms of Certify and CertifyCancel accept an
 * IEnumerable, while CertifyAdjust and CertifyReplace need an IList.
 */
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using log4net;
using SignPdfUtil;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace EInvoice.Core.Launching
{
    public interface ICertifyProvider
    {
        string Certify(IInvoice invoice, Company currentCompany, bool resend = false);
        string Certify(string pattern, IEnumerable<IInvoice> invoices, Company currentCompany, bool resend=false);

        string CertifyCancel(IInvoice invoice, Company currentCompany, bool resend = false);
        string CertifyCancel(string pattern, IEnumerable<IInvoice> invoices, Company currentCompany, bool resend = false);

        string CertifyAdjust(IInvoice invoice, Company currentCompany, bool resend = false);
        string CertifyAdjust(string pattern, IList<IInvoice> invoices, Company currentCompany, bool resend = false);

        string CertifyReplace(IInvoice invoice, Company currentCompany, bool resend = false);
        string CertifyReplace(string pattern, IList<IInvoice> invoices, Company currentCompany, bool resend = false);
    }
}
