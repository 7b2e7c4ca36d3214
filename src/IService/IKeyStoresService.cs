/*
 * Extends the Int32-keyed base service for KeyStores. It adds company lookups and create and
 * update calls that take a KeyStores with a Certificate and report failure through a bool and an
 * out ErrorMessage.
 */
using EInvoice.Core.Domain;
using FX.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EInvoice.Core.IService
{
    public interface IKeyStoresService : IBaseService<KeyStores, Int32>
    {
        /// <summary>
        /// Takes the company id as a string, unlike GetKeyStoreByComID, which takes an int.
        /// </summary>
        IQueryable<KeyStores> SearhByComLq(string ComId);
        IList<KeyStores> GetKeyStoreByComID(int comID);
        bool CreateKeyStore(KeyStores Nkeystore, Certificate Ncertificate, out string ErrorMessage);
        bool UpdateKeyStore(KeyStores Nkeystore, Certificate Ncertificate, out string ErrorMessage);
    }
}
