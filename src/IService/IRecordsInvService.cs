/*
 * Extends the Int32-keyed base service for RecordsInv with PDF hashing, wrapping and company-based
 * signing.
 */
using EInvoice.Core.Domain;
using FX.Data;
using System;
using VnptItext.text.pdf;

namespace EInvoice.Core.IService
{
    public interface IRecordsInvService:IBaseService<RecordsInv, Int32>
    {
        RecordsInv GetByAdjustId(int AdjustId);
        /// <summary>
        /// The PdfSignatureAppearance comes out of Hash and goes back into WrapPDF, so Hash must be
        /// called before WrapPDF for the same document.
        /// </summary>
        byte[] Hash(byte[] data, out PdfSignatureAppearance sap);
        byte[] WrapPDF(byte[] hash, byte[] signed, System.Security.Cryptography.X509Certificates.X509Certificate2 cert, PdfSignatureAppearance sap);
        byte[] SignServer(byte[] data, int ComID);
        byte[] SignPdf(byte[] hash, int ComID);
    }
}
