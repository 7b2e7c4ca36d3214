/*
 * Caches certificates by serial in a static Hashtable. On the first request for each serial, it
 * fills the entry from the IoC-resolved ICertificateService, one call at a time (the table is shared by all threads).
 */
using System.Collections;
using System.Runtime.CompilerServices;
using FX.Core;
using EInvoice.Core.Domain;


namespace EInvoice.Core.IService
{
    /// <summary>
    /// [Mô tả Function] Quản lý chứng thư số
    /// </summary>
    public static class CertificateManagement
    {
        #region Properties
        private static Hashtable certCom;
        #endregion

        #region Methods

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static Certificate GetCertificate(string serial)
        {
            if (certCom == null)
                certCom = new Hashtable();
            if (certCom != null && certCom.ContainsKey(serial))
                return (Certificate)certCom[serial];
            else
            {
                ICertificateService _certificateService = IoC.Resolve<ICertificateService>();
                Certificate certificate = _certificateService.GetCertFromSerial(serial);
                // Whatever the service returns is stored, null included. Later calls with the same
                // serial get that stored result without asking the service again.
                certCom.Add(serial, certificate);
                return certificate;
            }

        }
        #endregion

    }
}
