using System;
using System.IO;
using System.Text;
using System.Xml;
using EInvoice.Core.IService;
using FX.Core;

namespace EInvoice.Core.Launching
{
    /// <summary>
    /// Gives back the signed invoice XML that a repository stored: the data itself (DefaultRepository) or the
    /// file it names as "File:path" (StoreRepository), with each certificate serial number that the repository
    /// put in ds:X509Certificate replaced by the certificate again, as UTF-8 bytes.
    /// </summary>
    public class GetInvData : IGetInvData
    {
        public byte[] GetData(string data)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            string path = data.StartsWith("File:") ? data.Substring(5) : null;
            if (path != null && !File.Exists(path))
                path = path.Replace('\\', Path.DirectorySeparatorChar);
            if (path != null)
                using (var file = File.OpenRead(path)) doc.Load(file);
            else
                doc.LoadXml(data);
            ICertificateService certSrv = IoC.Resolve<ICertificateService>();
            foreach (XmlNode node in doc.GetElementsByTagName("ds:X509Certificate"))
            {
                var cert = certSrv.GetCertFromSerial(node.InnerText.Trim());
                if (cert != null) node.InnerText = cert.Cert;
            }
            return Encoding.UTF8.GetBytes(doc.OuterXml);
        }
    }
}
