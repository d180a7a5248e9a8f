/*
 * IStoreManager in which every member throws NotImplementedException, so any call through it
 * fails. StoreManagerFactory creates StoreManagerImpl, not this class.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using com.torrolix.mobile.core.SAL;
using System;

namespace com.torrolix.mobile.core.BL
{
    class StoreManagerImplMock : IStoreManager
    {
        public StoreManagerImplMock()
        {}

        public IList<Store> GetStores()
        {
            throw new NotImplementedException();
        }

        public IList<Store> GetStores(int offsett, int max)
        {
            throw new NotImplementedException();
        }

        public IList<Store> GetLastUsedStores(int max)
        {
            throw new NotImplementedException();
        }

        public Store GetStore(int id)
        {
            throw new NotImplementedException();
        }

        public Store GetStore(string id)
        {
            throw new NotImplementedException();
        }

        public int GetStoreCount()
        {
            throw new NotImplementedException();
        }

        public void UpdateStore(Store store)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The method is async and contains no await, so the exception is caught into the returned
        /// Task. It surfaces when the task is awaited, not when the method is called.
        /// </summary>
        public async Task<Store> UpdateRemoteStore(Store store)
        {
            throw new NotImplementedException();
        }

        public int AddStore(Store store, bool shouldLock = true)
        {
            throw new NotImplementedException();
        }

        public StoreList FindStores(string freeText, int offset, int max)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Same as above: the exception arrives through the awaited task rather than at the call.
        /// </summary>
        public async Task<StoreList> FindStores(string query, double longitude, double latitude, string near, int offset, int max)
        {
            throw new NotImplementedException();
        }

        public IList<Country> GetCountries()
        {
            // The synchronous members throw directly at the call.
            throw new System.NotImplementedException();
        }

        public Country GetCountry(string id)
        {
            throw new System.NotImplementedException();
        }

        public void TriggerBeacon(Beacon beacon)
        {
            throw new System.NotImplementedException();
        }
    }
}
