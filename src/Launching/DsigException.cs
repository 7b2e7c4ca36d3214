/*
 * Declares DsigException, an exception type that only carries a message string and passes it to
 * the base Exception.
 */
using System;
using System.Net.Mail;
using System.Xml.Schema;
using System.Security.Cryptography.X509Certificates;
using log4net;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using FX.Core;

namespace EInvoice.Core.Launching
{
    public class DsigException : Exception
    {
        public DsigException(string mess) : base(mess) { }
    }
}
