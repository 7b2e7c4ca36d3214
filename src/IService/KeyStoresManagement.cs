/*
 * Returns a company's key store, loaded through the IoC-resolved IKeyStoresService and kept in a
 * static Hashtable keyed by ComID. Failures are swallowed instead of thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using EInvoice.Core.Domain;
using FX.Core;

namespace EInvoice.Core.IService
{
    public static class KeyStoresManagement
    {
        private static Hashtable keyStore;

        public static KeyStores GetKeyStore(int comID)
        {
            KeyStores keyStoreCom = new KeyStores();
            keyStore = null;
            try
            {
                IKeyStoresService _keyStoresService = IoC.Resolve<IKeyStoresService>();
                try
                {
                    if (keyStore != null && keyStore.ContainsKey(comID))
                        keyStoreCom = (KeyStores)keyStore[comID];
                    else
                    {
                        IList<KeyStores> lstkeyStoreCom = _keyStoresService.GetKeyStoreByComID(comID);
                        // When the service returns several stores, only the first is used. An
                        // empty list gives null rather than the blank KeyStores created above.
                        if (lstkeyStoreCom.Count > 0)
                        {
                            keyStoreCom = lstkeyStoreCom[0];
                            if (keyStore == null)
                                keyStore = new Hashtable();
                            keyStore.Add(keyStoreCom.ComID, keyStoreCom);
                        }
                        else
                            keyStoreCom = null;
                    }

                }
                catch (Exception)
                {
                    // Any error from the lookup or from adding to the table becomes null, so
                    // callers must check the result for null rather than catch an exception.
                    keyStoreCom = null;
                }
            }
            catch (Exception)
            {
            }
            return keyStoreCom; ;
        }
    }
}
