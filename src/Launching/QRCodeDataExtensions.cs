using System;
using QRCoder;

namespace EInvoice.Core.Launching
{
    /// <summary>
    /// The QR image of the tax authority's qrCodeData, as a base64 PNG, as TaxCertifyProvider stores it.
    /// </summary>
    public static class QRCodeDataExtensions
    {
        public static string GetBase64Image(this QRCodeData data, int pixelsPerModule)
        {
            return Convert.ToBase64String(new PngByteQRCode(data).GetGraphic(pixelsPerModule));
        }
    }
}
