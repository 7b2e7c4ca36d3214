/*
 * Writes a signed invoice XML to the site data directory and returns its location as a "File:"
 * path; GetData reads invoice data back through the resolved IGetInvData.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using FX.Core;
using IdentityManagement;

using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using EInvoice.Core.Domain;
namespace EInvoice.Core.Launching
{
    public class StoreRepository : IRepositoryINV
    {
        public string Store(byte[] INVData, IInvoice inv)
        {
            XmlDocument doc=new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.LoadXml(Encoding.UTF8.GetString(INVData));
             // For the first and second signature, the embedded base64 certificate text is
             // replaced by that certificate's serial number before saving.
             if( doc.GetElementsByTagName("ds:Signature")[0]!=null)
            doc.GetElementsByTagName("ds:X509Certificate")[0].InnerText = new X509Certificate2(Convert.FromBase64String(doc.GetElementsByTagName("ds:X509Certificate")[0].InnerText)).SerialNumber;
             if (doc.GetElementsByTagName("ds:Signature")[1] != null)
                 doc.GetElementsByTagName("ds:X509Certificate")[1].InnerText = new X509Certificate2(Convert.FromBase64String(doc.GetElementsByTagName("ds:X509Certificate")[1].InnerText)).SerialNumber;
            // For example, pattern "01GTKT0/001", serial "AA/12E" and number 15 give
            // "01GTKT0001-AA12E-0000015.xml".
            string ServerPath = string.Format("{0}-{1}-{2}.xml", inv.Pattern.Replace("/", ""), inv.Serial.Replace("/", ""), inv.No.ToString("0000000"));

           
            doc.PreserveWhitespace = true;
            string path = FXContext.Current.PhysicalSiteDataDirectory;
            // Files go under ComID\year\thang followed by the unpadded month, and the folder is
            // created on first use.
            string comcode = string.Format("{0}\\{1}\\thang{2}", inv.ComID, DateTime.Now.Year, DateTime.Now.Month);
            if (!Directory.Exists(path+"\\" + comcode)) Directory.CreateDirectory(path + "\\" + comcode);
            doc.Save(path + "\\" + comcode + "\\" + ServerPath);
            ServerPath = string.Format("File:{0}\\{1}\\{2}", path, comcode, ServerPath);
            return ServerPath;
        }

        public byte[] GetData(IInvoice inv)
        {
            return IoC.Resolve<IGetInvData>().GetData(inv.Data);
        }
    }
}
