/*
 * Keeps one process-wide set of keys so that each company can have only one open number allocation
 * per invoice pattern at a time. OpenTran refuses a key that is already held, builds a
 * NoTransaction, and only then records the key. Close releases the key, and it must be called once
 * the caller is done; until then, every later OpenTran for the same pattern and company throws
 * OpenTranException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;
using FX.Core;

namespace EInvoice.Core.Launching
{
    public class NoFactory
    {
        private static readonly NoFactory _instance = new NoFactory();
        /// <summary>
        /// Thrown by OpenTran when the pattern and company pair is already held.
        /// </summary>
        public class OpenTranException : Exception 
        {
            public OpenTranException(string message) : base(message)
            {
            }
        }

        HashSet<string> cache;
        private NoFactory()
        {
            cache = new HashSet<string>();
        }
        public static NoFactory Instance
        {
            get
            {
                return _instance;
            }
        }
        public INoTransaction OpenTran(string Pattern, string mSerial, int ComID, IPublishInvoiceService mSrv)
        {
            // The key joins pattern and company, so pattern "P1" for company 5 becomes "P1$5".
            lock (cache)
            {
            if (cache.Contains(Pattern+"$"+ComID))
            {
                throw new OpenTranException("another Notransaction with same pattern is active. you can't open two Notransaction of spectify pattern in same time.");
            }
            NoTransaction noTran = new NoTransaction(ComID, Pattern,mSrv, mSerial);
            // The key is added after the constructor succeeds, so a NoPublishInvException from it
            // leaves no key behind.
            cache.Add(Pattern+"$"+ComID);
            return noTran;
            }
        }
        public void Close(string Pattern, int ComID)
        {
            lock (cache) cache.Remove(Pattern + "$" + ComID);      
        }
    }
}
