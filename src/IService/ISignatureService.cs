/*
 * Resolves an X509Certificate2 from a serial string.
 */
using System.Security.Cryptography.X509Certificates;

namespace EInvoice.Core.IService
{
    public interface ISignatureService
    {
        X509Certificate2 GetCertificateBySerial(string serial);
    }
}
