/*
 * Renders invoice bytes to HTML, with the template name held in a settable property.
 */
using System;

namespace EInvoice.Core.Viewer
{
    public interface IViewer
    {
        string TempName { get; set; }
        string GetHtml(byte[] invData);
        string GetHtml(byte[] invData, String convertNode);
    }
}
