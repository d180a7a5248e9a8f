/*
 * Static store operations for the business layer. Local reads and writes go to DataManager, while
 * remote updates, remote searches and beacon triggers each use a new StoreParser. Local writes
 * mark the store IsChanged and lock its id for Stores uploads in the shared upload manager. Saving
 * a store whose status is DELETED also lowers the person's StoreCount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using com.torrolix.mobile.core.DAL;
using com.torrolix.mobile.core.SAL;

namespace com.torrolix.mobile.core.BL
{
    static class StoreManager
    {
        public static IList<Store> GetStores()
        {
            // ToList copies the results into a new list before returning them.
            return DataManager.GetStores().ToList();
        }

        public static IList<Store> GetStores(int offset, int max)
        {
            return DataManager.GetStores(offset, max).ToList();
        }

        public static IList<Store> GetLastUsedStores(int max)
        {
            return DataManager.GetLastUsedStores(max).ToList();
        }

        public static Store GetStore(int id)
        {
            return DataManager.GetStore(id);
        }

        public static Store GetStore(string id)
        {
            return DataManager.GetStore(id);
        }

        public static int GetStoreCount()
        {
            return DataManager.GetStoreCount();
        }

        public static void UpdateStore(Store store)
        {
            // The store already has an identifier, so the lock is taken before the save. AddStore
            // has to wait for the id that SaveStore returns.
            UploadManagerFactory.GetManager().Lock(store.Identifier, UploadType.Stores);

            store.IsChanged = true;
            DataManager.SaveStore(store);

            // The count drops on every call with DELETED status, so updating the same deleted
            // store twice lowers StoreCount by two. Nothing changes when no person is found.
            if (store.Status == StatusType.DELETED)
            {
                var person = PersonManager.GetPerson();
                if (person != null)
                {
                    person.StoreCount -= 1;
                    PersonManager.UpdatePerson(person, false, false, true, true);
                }
            }
        }

        public static async Task<Store> UpdateRemoteStore(Store store)
        {
            return await new StoreParser().UpdateStore(store);
        }

        public static int AddStore(Store store, bool shouldLock = true)
        {
            store.IsChanged = true;
            // The status is forced to NORMAL whatever the caller set, and the store is marked
            // changed.
            store.Status = StatusType.NORMAL;
            var result = DataManager.SaveStore(store);
            // Passing false saves the store without locking it for upload.
            if (shouldLock)
            {
                UploadManagerFactory.GetManager().Lock(result, UploadType.Stores);
            }
            return result;
        }

        public static StoreList FindStores(string freeText, int offset, int max)
        {
            return DataManager.FindStores(freeText, offset, max);
        }

        public async static Task<StoreList> FindStores(string query, double longitude, double latitude, string near, int offset, int max)
        {
            return await new StoreParser().FindStores(query, longitude, latitude, near, offset, max);
        }

        public static IList<Country> GetCountries()
        {
            return DataManager.GetCountries().ToList();
        }

        public static Country GetCountry(string id)
        {
            return DataManager.GetCountry(id);
        }

        public static void TriggerBeacon(Beacon beacon)
        {
            new StoreParser().TriggerBeacon(beacon);
        }
    }
}
