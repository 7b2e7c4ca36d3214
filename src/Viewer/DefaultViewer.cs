using System;
using System.IO;
using System.Xml;
using System.Xml.Xsl;

namespace EInvoice.Core.Viewer
{
    /// <summary>
    /// Renders the stored invoice XML to HTML with the XSLT of its template (InvTemplate.XsltFile);
    /// a conversion note (convert, ConvertBy, ConvertDate) is added to the invoice's root for the XSLT to print.
    /// </summary>
    public class DefaultViewer : IViewer
    {
        public string TempName { get; set; }

        public string GetHtml(byte[] invData)
        {
            return GetHtml(invData, null);
        }

        public string GetHtml(byte[] invData, String convertNode)
        {
            XmlDocument doc = new XmlDocument();
            using (var data = new MemoryStream(invData)) doc.Load(data);
            if (!string.IsNullOrEmpty(convertNode))
            {
                XmlDocumentFragment note = doc.CreateDocumentFragment();
                note.InnerXml = convertNode;
                doc.DocumentElement.AppendChild(note);
            }
            XslCompiledTransform xslt = new XslCompiledTransform();
            using (var reader = XmlReader.Create(new StringReader(InvServiceFactory.GetTemplateByName(TempName).XsltFile)))
                xslt.Load(reader);
            using (var html = new MemoryStream())
            {
                xslt.Transform(doc, null, html); // in the XSLT's output encoding, which its html head names
                html.Position = 0;
                using (var reader = new StreamReader(html)) return reader.ReadToEnd();
            }
        }
    }
}
