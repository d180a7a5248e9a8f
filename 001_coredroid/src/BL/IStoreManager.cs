/*
 * Declares store operations: local listing, paging, recent stores, counts, lookups by int or
 * string id, adding and updating, plus country lookups and beacon triggering.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace com.torrolix.mobile.core.BL
{
    public interface IStoreManager
    {
        IList<Store> GetStores();
        IList<Store> GetStores(int offset, int max);
        IList<Store> GetLastUsedStores(int max);
        int GetStoreCount();
        Store GetStore(int id);
        Store GetStore(string id);
        void UpdateStore(Store store);
        Task<Store> UpdateRemoteStore(Store store);
        int AddStore(Store store, bool shouldLock = true);
        StoreList FindStores(string freeText, int offset, int max);
        /// <summary>
        /// The async search adds longitude, latitude and a near text to paging, while the
        /// synchronous FindStores takes only free text and paging.
        /// </summary>
        Task<StoreList> FindStores(string query, double longitude, double latitude, string near, int offset, int max);
        IList<Country> GetCountries();
        Country GetCountry(string id);
        void TriggerBeacon(Beacon beacon);
    }
}
