/*
 * Keeps one signing key-store record per company. When a key store is created or updated, it also
 * stores the matching certificate record if that company has none with the same serial. Both write
 * methods save and commit the key store first, then reach certificates through a service resolved
 * from the container, so a certificate failure never undoes the key-store save. Failures come back
 * as false plus a message instead of an exception.
 */
using FX.Data;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using NHibernate;
using NHibernate.Criterion;
using System.Linq.Expressions;
using EInvoice.Core.Domain;
using EInvoice.Core.IService;

namespace EInvoice.Core.ServiceImp
{
    public class KeyStoresService : BaseService<KeyStores, int>, IKeyStoresService
    {       
        public KeyStoresService(string sessionFactoryConfigPath) : base(sessionFactoryConfigPath) { 
        
        }

        //tim kiem keyStore theo ma cong ty
        public IQueryable<KeyStores> SearhByComLq(string ComId)
        {
            // A null, empty or blank ComId returns the whole unfiltered query; otherwise the
            // filter is applied only when the caller enumerates.
            if (ComId != null && ComId.Trim() != string.Empty)
            {
                return Query.Where(c => c.ComID.Equals(int.Parse(ComId)));
            }
            return Query;
        }

        //lay danh sach keystore
        public IList<KeyStores> GetKeyStoreByComID(int comID)
        {
            // Stays null until ToList succeeds, so any query failure makes the method return null
            // rather than throw; callers must handle null as well as an empty list.
            IList<KeyStores> keystores = null;
            try
            {
                keystores = Query.Where(c => c.ComID == comID).ToList<KeyStores>();
                return keystores;
            }
            catch
            {
                return keystores;
            }
        }

        //tao moi keyStore
        public bool CreateKeyStore(KeyStores Nkeystore, Certificate Ncertificate, out string ErrorMessage)
        {
            ErrorMessage = "";
            try
            {
                // Enforces one key store per company: a second create for the same ComID is
                // refused before anything is saved.
                if (Query.Where(a => a.ComID == Nkeystore.ComID).Count() > 0)
                {
                    ErrorMessage = "Khóa của công ty đã tổn tại";
                    return false;
                }

                Save(Nkeystore);
                CommitChanges();

                //xu ly lay chung thu so
                if (Ncertificate.SerialCert != null && Ncertificate.SerialCert.Trim() != string.Empty)
                {
                    ICertificateService _certificateService = FX.Core.IoC.Resolve<ICertificateService>();
                    // The duplicate check uses the serial and company of the key store just saved;
                    // a match skips certificate creation.
                    var dk = _certificateService.Query.Where(i => i.SerialCert == Nkeystore.SerialCert && i.ComID == Nkeystore.ComID);
                    if (dk.Count() <= 0)
                    {
                        _certificateService.CreateNew(Ncertificate);
                        _certificateService.CommitChanges();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                return false;
            }
        }


        //cap nhat thong tin keystore
        public bool UpdateKeyStore(KeyStores Nkeystore, Certificate Ncertificate, out string ErrorMessage)
        {
            ErrorMessage = "";
            try
            {
                if (Nkeystore.Path != null && Nkeystore.Path != "")
                {
                    // Loads the certificate file at Path with the stored password and copies its
                    // serial onto the key store. An unreadable file or a wrong password throws
                    // here, before Save, so nothing is written and the exception text becomes
                    // ErrorMessage.
                    var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(Nkeystore.Path, Nkeystore.Password);
                    Nkeystore.SerialCert = cert.SerialNumber;
                }
                
                Save(Nkeystore);
                CommitChanges();

                //xu ly lay chung thu so
                try
                {
                    // Errors in this block are swallowed, so the method still returns true once
                    // the key store is committed. The record is created only when Cert holds text
                    // and no row has the same serial and company.
                    if (Ncertificate.Cert != null && Ncertificate.Cert.Trim() != string.Empty)
                    {
                        ICertificateService _certificateService = FX.Core.IoC.Resolve<ICertificateService>();
                        var dk = _certificateService.Query.Where(c => c.SerialCert == Ncertificate.SerialCert && c.ComID == Ncertificate.ComID);
                        if (dk.Count() <= 0)
                        {
                            _certificateService.CreateNew(Ncertificate);
                            _certificateService.CommitChanges();
                        }
                    }
                }
                catch { }
                return true;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                return false;
            }
        }
    }
}
