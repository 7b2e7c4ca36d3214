/*
 * A company's signing key store: a PKCS#12 (PFX) file at Path, opened with Password. OpenSession loads the
 * certificate with its private key and hands the same one to every caller until the last CloseSession
 * releases it. Type is the kind of store (the callers check expiry for 0, 1, 2 and pass the password to
 * the signer for 4).
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace EInvoice.Core.Domain
{
    public class KeyStores
    {
        private int _id;
        private int _ComID;
        private int _Type;
        private string _SerialCert;
        private string _Path;
        private string _Password;
        private readonly object _sessionLock = new object();
        private X509Certificate2 _sessionCert;
        private int _sessionCount;
        #region Properties
        public virtual int id
        {
            get { return this._id; }
            set { this._id = value; }
        }

        public virtual int ComID
        {
            get { return this._ComID; }
            set { this._ComID = value; }
        }

        public virtual int Type
        {
            get { return this._Type; }
            set { this._Type = value; }
        }

        public virtual string SerialCert
        {
            get { return this._SerialCert; }
            set { this._SerialCert = value; }
        }

        public virtual string Path
        {
            get { return this._Path; }
            set { this._Path = value; }
        }

        public virtual string Password
        {
            get { return this._Password; }
            set { this._Password = value; }
        }
        #endregion

        public virtual X509Certificate2 OpenSession()
        {
            lock (_sessionLock)
            {
                if (_sessionCert == null)
                {
                    if (string.IsNullOrEmpty(Path))
                        throw new InvalidOperationException("Key store " + id + " has no certificate file.");
                    X509Certificate2 cert = new X509Certificate2(Path, Password);
                    if (!cert.HasPrivateKey)
                    {
                        cert.Reset();
                        throw new InvalidOperationException("Key store " + id + " holds no private key.");
                    }
                    _sessionCert = cert;
                }
                _sessionCount++;
                return _sessionCert;
            }
        }

        public virtual void CloseSession()
        {
            lock (_sessionLock)
            {
                if (_sessionCount > 0 && --_sessionCount == 0)
                {
                    _sessionCert.Reset();
                    _sessionCert = null;
                }
            }
        }
    }
}
