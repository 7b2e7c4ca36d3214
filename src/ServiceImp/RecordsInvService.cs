/*
 * Looks up invoice records by adjustment id and signs PDFs with a company's key store, passing the
 * work to PdfSignUtil. Signing can run in steps: Hash prepares the data and gives out the
 * signature appearance, SignPdf signs that hash with the key store for ComID, and WrapPDF combines
 * the hash, the signed bytes, the certificate and the same appearance into the result. SignServer
 * does the signing in a single call.
 */
namespace EInvoice.Core.ServiceImp
{
    using EInvoice.Core.Domain;
    using EInvoice.Core.IService;
    using FX.Data;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using VnptItext.text.pdf;

    public class RecordsInvService : BaseService<RecordsInv, int>, IRecordsInvService, IBaseService<RecordsInv, int>
    {
        public RecordsInvService(string sessionFactoryConfigPath) : base(sessionFactoryConfigPath)
        {
        }

        public RecordsInv GetByAdjustId(int AdjustId)
        {
            RecordsInv inv;
            try
            {
                // Returns the first record with this AdjustId, or null. A failed query also gives
                // null, so a caller can't tell a missing record from an error.
                inv = base.Query.Where<RecordsInv>(r => r.AdjustId == AdjustId).FirstOrDefault<RecordsInv>();
            }
            catch
            {
                inv = null;
            }
            return inv;
        }

        public byte[] Hash(byte[] data, out PdfSignatureAppearance sap)
        {
            return PdfSignUtil.HashData(data, out sap);
        }

        public byte[] SignPdf(byte[] hash, int ComID)
        {
            // The key store is picked by company id, so each company signs with its own keys.
            KeyStores keyStore = KeyStoresManagement.GetKeyStore(ComID);
            return PdfSignUtil.SignData(hash, keyStore);
        }

        public byte[] SignServer(byte[] data, int ComID)
        {
            KeyStores keyStore = KeyStoresManagement.GetKeyStore(ComID);
            return PdfSignUtil.SignServer(data, keyStore);
        }

        public byte[] WrapPDF(byte[] hash, byte[] signed, X509Certificate2 cert, PdfSignatureAppearance sap)
        {
            return PdfSignUtil.WrapPdf(hash, signed, cert, sap);
        }
    }
}
