/*
 * Implements IStoreManager by forwarding each call, with the same arguments, to the static
 * StoreManager. Code can depend on the interface, usually through StoreManagerFactory, while all
 * behaviour, side effects and exceptions come from StoreManager.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using com.torrolix.mobile.core.DAL;
using com.torrolix.mobile.core.SAL;

namespace com.torrolix.mobile.core.BL
{
    class StoreManagerImpl : IStoreManager
    {
        public StoreManagerImpl()
        {}

        public IList<Store> GetStores()
        {
            return StoreManager.GetStores();
        }

        public IList<Store> GetStores(int offset, int max)
        {
            return StoreManager.GetStores(offset, max);
        }

        public IList<Store> GetLastUsedStores(int max)
        {
            return StoreManager.GetLastUsedStores(max);
        }

        public Store GetStore(int id)
        {
            return StoreManager.GetStore(id);
        }

        public Store GetStore(string id)
        {
            return StoreManager.GetStore(id);
        }

        public int GetStoreCount()
        {
            return StoreManager.GetStoreCount();
        }

        /// <summary>
        /// Carries StoreManager's side effects: the store is marked changed, locked for upload and,
        /// when DELETED, lowers the person's StoreCount.
        /// </summary>
        public void UpdateStore(Store store)
        {
            StoreManager.UpdateStore(store);
        }

        /// <summary>
        /// Awaits the static call, so failures from StoreParser surface when the caller awaits this
        /// task.
        /// </summary>
        public async Task<Store> UpdateRemoteStore(Store store)
        {
            return await StoreManager.UpdateRemoteStore(store);
        }

        /// <summary>
        /// C# takes a default argument from the type used at the call site. A call through
        /// IStoreManager uses the interface's default for shouldLock, not the one written here.
        /// </summary>
        public int AddStore(Store store, bool shouldLock = true)
        {
            return StoreManager.AddStore(store, shouldLock);
        }

        public StoreList FindStores(string freeText, int offset, int max)
        {
            return StoreManager.FindStores(freeText, offset, max);
        }

        public async Task<StoreList> FindStores(string query, double longitude, double latitude, string near, int offset, int max)
        {
            return await StoreManager.FindStores(query, longitude, latitude, near, offset, max);
        }

        public IList<Country> GetCountries()
        {
            return StoreManager.GetCountries();
        }

        public Country GetCountry(string id)
        {
            return StoreManager.GetCountry(id);
        }

        public void TriggerBeacon(Beacon beacon)
        {
            StoreManager.TriggerBeacon(beacon);
        }
    }
}
