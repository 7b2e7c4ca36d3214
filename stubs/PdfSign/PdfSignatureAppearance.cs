/*
 * Stand-in for VnptItext.text.pdf.PdfSignatureAppearance, outside code that cannot be had.
 * It carries a PDF that is being signed from PdfRemoteSign.getdigest to PdfRemoteSign.WrapSign:
 * the iTextSharp.LGPLv2.Core stamper and appearance with a space kept for the signature, the
 * stream the signed PDF is written to, and the digest of the signed byte range.
 */
using System.IO;

namespace VnptItext.text.pdf
{
    public class PdfSignatureAppearance
    {
        internal iTextSharp.text.pdf.PdfReader Reader;
        internal iTextSharp.text.pdf.PdfStamper Stamper;
        internal iTextSharp.text.pdf.PdfSignatureAppearance Appearance;
        internal MemoryStream Output;
        internal int ContentsSize;
        internal byte[] Digest;
        internal bool Closed;
    }
}
