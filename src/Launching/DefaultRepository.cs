using EInvoice.Core;
using EInvoice.Core.Launching;
using EInvoice.Core.Domain;
using System.Xml;
using System.Text;
using log4net;
using System;
using FX.Utils;
using FX.Core;
using System.Dynamic;
using System.Linq.Expressions;
namespace EInvoice.Core.Launching
{
    /// <summary>
    /// Store invoice XML data on the invoice object 
    /// with Xml DOM api, keeping only the serial numbers 
    /// of the signing certificates.
    /// </summary>
    public class DefaultRepository : IRepositoryINV
    {
        /// <summary>
        /// Put invoice xml data into the invoice
        /// by DOM api.
        /// </summary>
        /// <param name="INVData">Invoice xml data</param>
        /// <param name="inv">Invoice that receives the data</param>
        /// <returns>Stored xml data</returns>
        public string Store(byte[] INVData, IInvoice inv)
        {
            XmlDocument _invDoc = new XmlDocument();
            _invDoc.PreserveWhitespace = true;
            _invDoc.LoadXml(System.Text.Encoding.UTF8.GetString(INVData));
            if (_invDoc.GetElementsByTagName("ds:Signature")[0] != null)
                _invDoc.GetElementsByTagName("ds:X509Certificate")[0].InnerText = new System.Security.Cryptography.X509Certificates.X509Certificate2(Convert.FromBase64String(_invDoc.GetElementsByTagName("ds:X509Certificate")[0].InnerText)).SerialNumber;

            if (_invDoc.GetElementsByTagName("ds:Signature")[1] != null)
                _invDoc.GetElementsByTagName("ds:X509Certificate")[1].InnerText = new System.Security.Cryptography.X509Certificates.X509Certificate2(Convert.FromBase64String(_invDoc.GetElementsByTagName("ds:X509Certificate")[1].InnerText)).SerialNumber;
            inv.Data = _invDoc.OuterXml;
            return inv.Data;
        }
        public byte[] GetData(IInvoice inv)
        {
            return FX.Core.IoC.Resolve<IGetInvData>().GetData(inv.Data);
        }
    }
}
