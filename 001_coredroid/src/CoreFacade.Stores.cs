/*
 * Loads and updates receipts, the person, organizations, tags, stores and notifications for the
 * app, mostly by passing calls straight to the manager factories or DataManager. Each local write
 * is followed by a sync request: under a lock on _syncQueue it queues an UP item with a numeric
 * flag and then a NOP item, and calls DoSync. The paging methods share the _inAsyncCall flag so
 * that only one runs at a time, and they hold the receipt or store mutex from start to finish.
 * They turn callback-style parsers into awaitable results through a TaskCompletionSource. Store
 * search keeps its query, coordinates and position in fields, so later pages continue from where
 * the previous one ended.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using RestSharp;
using Newtonsoft.Json;
using com.torrolix.mobile.core.DAL;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.SAL;
using System.Linq;

namespace com.torrolix.mobile.core
{
	public partial class CoreFacade // Singleton

	{

		/// <summary>
		/// Appends the next page of receipts to _receipts and returns only that page. It returns
		/// null if another paging call is running, if nothing is left to load, or if starting the
		/// download throws. Example: with 45 receipts in total, 40 loaded and count 20, it asks for
		/// 20 receipts starting at offset 40.
		/// </summary>
		public async System.Threading.Tasks.Task<List<Receipt>> LoadMoreReceipts2(int count = 20)
		{
			var result = new System.Threading.Tasks.TaskCompletionSource<List<Receipt>>();
			// _inAsyncCall is also used by store paging and search, so any paging call blocks the
			// others. The check comes before the lock, so a second caller gets null at once
			// instead of waiting.
			if (_inAsyncCall)
			{
				result.SetResult(null);
				return result.Task.Result;
			}

			// The receipt lock and the busy flag are held across the await below and are cleared
			// only after the result is set.
			LockReceipts();
			_inAsyncCall = true;

			int totalCount = 0;
			// In search mode with no _searchReceiptList, totalCount stays 0, so nothing is fetched
			// and null is returned.
			if (!_inSearchMode)
			{
                totalCount = Person.ReceiptCount;
			}
			else if (_searchReceiptList != null)
			{
				totalCount = _searchReceiptList.SearchCount;
			}

			if (totalCount > _receipts.Count)
			{

				var parser = new ReceiptParser();
				try
				{
					// The offset is _receipts.Count, so each page starts right after what is
					// already loaded. The parser reports completion through this callback, which
					// sets the TaskCompletionSource that the method awaits.
					parser.GetReceipts(count, _receipts.Count, ReceiptParser.SortParameter.DATE, ReceiptParser.SortOrder.DESCENDING, "", DateTime.MinValue, () =>
                    {
						ReceiptList result2 = parser.Receipts;

						// The server's total and new counts are saved to the person before any
						// receipts are merged. These counts drive the next totalCount check.
						if (result2 != null && Person != null)
                        {
                            Person.ReceiptCount = result2.TotalCount;
                            Person.NewReceiptCount = result2.NewCount;

                            DataManager.SavePerson(Person, false, false, true, true);
                        }

						if (result2 == null || result2.Receipts == null || result2.Receipts.Count == 0) {
							Utilities.WriteLine("CoreFacade: No receipt data downloaded, skipping");
						} else {
							Utilities.WriteLine("CoreFacade: Found " + result2.Receipts.Count + " new receipts");
						}

						// Items are appended without a duplicate check, and the new page itself
						// becomes the result.
						if (parser.Receipts != null) {
							if (parser.Receipts.Receipts != null) {
								foreach (Receipt item in parser.Receipts.Receipts)
                                {
									_receipts.Add(item);
								}
							}
							result.SetResult(parser.Receipts.Receipts);
							return;
						}

						result.SetResult(null);
						return;
					});
				}
				catch
				{
					// This only catches exceptions thrown while calling GetReceipts itself, not
					// exceptions thrown later inside the callback.
					result.SetResult(null);
				}
			}
			else
			{
				result.SetResult(null);
			}

			// Execution continues only once one of the branches above has set the result. The flag
			// and the lock are then released in that order.
			await result.Task;

			_inAsyncCall = false;
			ReleaseReceipts();

			return result.Task.Result;
		}

		public async System.Threading.Tasks.Task<OCRResponse> GetOCRResponse(string content, string receiptId = null, string language = null, string responseId = null, string categoryId = null, string organizationId = null)
        {
			// The string overload and the byte-array overload below forward the same optional ids
			// to ReceiptManager unchanged.
			return await ReceiptManager.GetOCRResponse(content, receiptId, language, responseId, categoryId, organizationId);
		}

		public async System.Threading.Tasks.Task<OCRResponse> GetOCRResponse(byte[] content, string receiptId = null, string language = null, string responseId = null, string categoryId = null, string organizationId = null)
        {
			return await ReceiptManager.GetOCRResponse(content, receiptId, language, responseId, categoryId, organizationId);
		}

		public bool IsUpdatingReceipts()
		{
			return UpdateManagerFactory.GetManager().IsUpdatingReceipts();
		}

		public int SaveReceipt(Receipt receipt, bool clearImages = true)
		{
			return DataManager.SaveReceipt(receipt, clearImages);
		}

		public int GetChangedReceiptsCount()
		{
			return DataManager.GetChangedReceiptsCount();
		}

		public List<Content> GetContentWithData()
		{
			return DataManager.GetContentWithData();
		}

        public async System.Threading.Tasks.Task<ReceiptList> GetReceipts(string searchString, int max = 0, int offset = 0)
        {
			return await ReceiptManagerFactory.GetManager().GetReceipts(searchString, max, offset);
		}

		public async System.Threading.Tasks.Task<ExpenseCategoryList> GetSuggestedCategories(string ocrResultId, string organizationId)
		{
			return await ReceiptManager.GetSuggestedCategories(ocrResultId, organizationId);
		}

		#region person methods

		public Person GetPerson()
		{
			return DataManager.GetPerson();
		}

		public void UpdatePerson(bool clearImages = true, bool saveDevices = true, bool doUpload = true)
		{
			// Saves the cached _person, not a freshly loaded one. Flag 1 is the value this file
			// uses for person uploads; stores use 2, notifications 64 and tags 128.
			PersonManagerFactory.GetManager().UpdatePerson(_person, clearImages, saveDevices, true, true);
			if (doUpload)
			{
				// Enqueueing and DoSync happen inside the same lock, so no other caller in this
				// file can slip items between the UP and NOP pair.
				lock (_syncQueue)
				{

					_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, 1));
					_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));
					DoSync();
				}
			}
		}

		public void UpdatePerson(Person person, bool clearImages = true, bool saveDevices = true, bool doUpload = true)
		{
			// The given person replaces the cached _person before saving, so later calls that use
			// _person see this instance.
			_person = person;
			PersonManagerFactory.GetManager().UpdatePerson(_person, clearImages, saveDevices, true, true);

			if (doUpload)
			{
				lock (_syncQueue)
				{
					_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, 1));
					_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));
					DoSync();
				}
			}
		}

		public void UpdateDevice(Device device)
		{
			UpdateManagerFactory.GetManager().UpdateDevice(device);
		}

		#endregion

		#region organization methods

		public IList<Organization> GetOrganizations()
		{
			return PersonManagerFactory.GetManager().GetOrganizations();
		}

		public Organization GetOrganization(string id)
		{
			return PersonManagerFactory.GetManager().GetOrganization(id);
		}

		public Employee GetEmployee(string organizationId)
		{
			return PersonManagerFactory.GetManager().GetEmployee(organizationId);
		}

		public Organization GetOrganization(int id)
		{
			return PersonManagerFactory.GetManager().GetOrganization(id);
		}

		public AccountingNumber GetAccountingNumber(string id)
		{
			return PersonManagerFactory.GetManager().GetAccountingNumber(id);
		}

		public AccountingNumber GetAccountingNumber(int id)
		{
			return PersonManagerFactory.GetManager().GetAccountingNumber(id);
		}

        public async System.Threading.Tasks.Task<IList<Feed>> GetFeeds(string organizationId)
        {
			return await PersonManagerFactory.GetManager().GetFeeds(organizationId);
		}

		public async System.Threading.Tasks.Task<IList<FeedItem>> GetPersonalFeedItems()
		{
			return await PersonManagerFactory.GetManager().GetPersonalFeedItems();
		}
		#endregion

		#region tag methods

		public IList<TagGroup> GetTagGroups()
		{
			return PersonManagerFactory.GetManager().GetTagGroups();
		}

		public IList<TagGroup> FindTags(string freeText)
		{
			return PersonManagerFactory.GetManager().FindTags(freeText);
		}

		public int AddTag(Tag tag)
		{
			// The manager's return value is held while the tag sync (flag 128) is queued, then
			// returned.
			var result = PersonManagerFactory.GetManager().AddTag(tag);
			lock (_syncQueue)
			{

				_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, 128));
				_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));
				DoSync();
			}
			return result;
		}

		public void UpdateTag(Tag tag)
		{
			PersonManagerFactory.GetManager().UpdateTag(tag);
			lock (_syncQueue)
			{

				_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, 128));
				_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));
				DoSync();
			}
		}

		public void UpdateTags(List<Tag> tags)
		{
			PersonManagerFactory.GetManager().UpdateTags(tags);
			lock (_syncQueue)
			{

				_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, 128));
				_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));
				DoSync();
			}
		}

		#endregion

		#region phone number methods

		public async System.Threading.Tasks.Task<bool> SetPhoneNumber(string phoneNumber, string region)
		{
			return await PersonManager.SetPhoneNumber(phoneNumber, region);
		}

		public async System.Threading.Tasks.Task<string> ConfirmPhoneNumber(string verificationCode)
		{
			return await PersonManagerFactory.GetManager().ConfirmPhoneNumber(verificationCode);
		}
		#endregion

		public void ReloadPerson()
		{
			// Replaces the cached person with the stored copy. Store and notification updates call
			// this after saving so the cache reflects their changes.
			_person = GetPerson();
		}

		public void ClearPersonTable()
		{
			DataManager.ClearTable<Person>();
		}

		public void ClearOrganizationTable()
		{
			DataManager.ClearTable<Organization>();
		}

		public bool IsUpdatingPerson()
		{
			return UpdateManagerFactory.GetManager().IsUpdatingPerson();
		}

		//Updates all organizations and employees
		public bool IsUpdatingOrganizations()
		{
			return UpdateManagerFactory.GetManager().IsUpdatingOrganizations();
		}

		//Updates all tags and tag groups
		public bool IsUpdatingTags()
		{
			return UpdateManagerFactory.GetManager().IsUpdatingTags();
		}

		public int GetChangedTagsCount()
		{
			return DataManager.GetChangedTagsCount();
		}


		public IList<Destination> GetDestinationsWeightSorted(string organizationId)
		{
			return DataManager.GetDestinationsWeightSorted(organizationId);
		}

		public async System.Threading.Tasks.Task<bool> DeleteAccount()
		{
			return await PersonManagerFactory.GetManager().DeleteAccount();
		}

        #region store methods

        protected void LockStores()
        {
            // WaitOne blocks until the mutex is free. A Mutex is owned by the thread that acquired
            // it, so ReleaseStores must run on that same thread.
            _storeMutex.WaitOne();
            Utilities.WriteLine("Thread {0} owns store mutex", Thread.CurrentThread.ManagedThreadId);
        }

        protected void ReleaseStores()
        {
            _storeMutex.ReleaseMutex();
            Utilities.WriteLine("Thread {0} released store mutex", Thread.CurrentThread.ManagedThreadId);
        }

        internal void ClearStores()
		{
			// Resets the search result, the loaded stores and the preserved local list together
			// under the store mutex.
			LockStores();
			_searchStoreList = new StoreList();
			_stores.Clear();
			_storesLocal = null;
			ReleaseStores();
		}

		public IList<Store> GetStores()
		{
			return StoreManagerFactory.GetManager().GetStores();
		}

		public IList<Store> GetStores(int offset, int max)
		{
			return StoreManagerFactory.GetManager().GetStores(offset, max);
		}

		public IList<Store> GetLastUsedStores(int max)
		{
			return StoreManagerFactory.GetManager().GetLastUsedStores(max);
		}

		public Store GetStore(int id)
		{
			return StoreManagerFactory.GetManager().GetStore(id);
		}

		public Store GetStore(string id)
		{
			return StoreManagerFactory.GetManager().GetStore(id);
		}

		public int GetStoreCount()
		{
			return StoreManagerFactory.GetManager().GetStoreCount();
		}
		
		public void UpdateStore(Store store)
		{
			// Saves locally, refreshes the cached person, then queues a store upload (flag 2).
			StoreManagerFactory.GetManager().UpdateStore(store);
			ReloadPerson();
			lock (_syncQueue)
			{

				_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, 2));
				_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));
				DoSync();
			}
		}

		/// <summary>
		/// Saves every store but reloads the person and queues the sync pair only once for the
		/// whole batch. An empty list still queues a sync.
		/// </summary>
		public void UpdateStores(IList<Store> stores)
		{
			foreach (Store store in stores)
			{
				StoreManagerFactory.GetManager().UpdateStore(store);
			}
			ReloadPerson();

			lock (_syncQueue)
			{
				_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, 2));
				_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));
				DoSync();
			}
		}

		public void DeleteStore(Store store)
		{
			DataManager.DeleteItem<Store>(store);
		}

		public void DeleteStores(IList<Store> stores)
		{
			// The work runs on the thread pool and nothing is returned, so the caller cannot await
			// it or observe its exceptions. Every store is marked DELETED and changed before it is
			// routed.
			System.Threading.Tasks.Task.Run(async () =>
			{

                List<Store> storesToUpdate = new List<Store>();
                List<Store> storesUpdatedRemote = new List<Store>();

                foreach (Store store in stores)
				{
					store.Status = StatusType.DELETED;
					store.IsChanged = true;

					// This lookup decides the route. A store that has an Id but no stored copy
					// under that Id is deleted on the server directly. Otherwise it joins the
					// batch for a local update.
					Store store2 = GetStore(store.Id);

					if (store.Id != null && store2 == null)
					{

						await Instance.UpdateRemoteStore(store);

						storesUpdatedRemote.Add(store);

						// Only in search mode does a remote deletion also shrink the search count
						// and drop the store from the loaded list.
						if (Instance.InSearchMode && _searchStoreList != null)
						{
							_searchStoreList.SearchCount--;
							_stores.Remove(store);
						}
					}
					else
					{
						if (store2 != null)
						{
							// The stored copy's Identifier is carried over before the store is
							// queued for the local update.
							store.Identifier = store2.Identifier;
						}
						storesToUpdate.Add(store);
					}

                    Utilities.WriteLine("Deleting store: {0} - {1} - {2}", store.Name, store.StoreLocation, store.LastUpdated);
                }

				if (storesToUpdate.Count > 0)
				{
					UpdateStores(storesToUpdate);
				}

				if (storesUpdatedRemote.Count > 0)
				{
                    // A single event reports how many stores were deleted directly on the server.
                    // No event is raised when that count is zero.
                    UpdateFinishedEventArgs ev = new UpdateFinishedEventArgs(UpdateType.Receipts, true, storesUpdatedRemote.Count, null);
                    Synchronized.Invoke(this, ev);
				}

			});
		}

		public async System.Threading.Tasks.Task<Store> UpdateRemoteStore(Store store)
		{
			return await StoreManagerFactory.GetManager().UpdateRemoteStore(store);
		}

		public int AddStore(Store store, bool shouldLock = true)
		{
			// shouldLock is passed through to the store manager, and the sync is queued after the
			// add returns.
			var result = StoreManagerFactory.GetManager().AddStore(store, shouldLock);
			lock (_syncQueue)
			{
				_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, 2));
				_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));
				DoSync();
			}
			return result;
		}

		public StoreList FindStores(string freeText, int offset, int max)
		{
			return StoreManagerFactory.GetManager().FindStores(freeText, offset, max);
		}

		public async System.Threading.Tasks.Task<StoreList> FindStores(string query, double longitude, double latitude, string near, int offset, int max)
		{
			return await StoreManagerFactory.GetManager().FindStores(query, longitude, latitude, near, offset, max);
		}

		protected async System.Threading.Tasks.Task<StoreList> FindStoresInternal(string query = null, double longitude = 0, double latitude = 0, string near = null, bool begin = false)
		{
			// With begin set, the query, coordinates and position are saved in fields and the
			// loaded list is replaced. Later calls without begin reuse those fields to fetch the
			// next page.
			if (begin)
			{
				_searchPosition = 0;
				_queryString = query;
				_longitude = longitude;
				_latitude = latitude;
				_near = near;

				lock (_storesLocker)
				{
					// Only the first search saves the pre-search list into _storesLocal. Later
					// searches replace _stores but leave _storesLocal unchanged.
					if (!_firstStoreSearchDone)
					{ // preserve local stores
						_storesLocal = _stores;
					}
					_stores = new List<Store>();
					_firstStoreSearchDone = true;
				}
			}

			StoreList result;

			try
			{
				// The page size is Utilities.StoreFetchMoreCount, and the offset is the running
				// _searchPosition.
				result = await StoreManagerFactory.GetManager().FindStores(_queryString, _longitude, _latitude, _near, _searchPosition, Utilities.StoreFetchMoreCount);
			}
			catch
			{
				throw;
			}

			// Advances by the number of stores actually returned. Example: if the first page
			// returns 20, the next call starts at offset 20. This requires a non-null result with
			// non-null Stores.
			_searchPosition += result.Stores.Count;

			return result;
		}

		/// <summary>
		/// Fetches the next search page with the saved parameters and appends it to _stores. It
		/// takes no lock itself; LoadMoreStores calls it while already holding the store mutex.
		/// </summary>
		protected async System.Threading.Tasks.Task<StoreList> FindMoreStores()
		{
			var tcs = new System.Threading.Tasks.TaskCompletionSource<StoreList>();

			_searchStoreList = await FindStoresInternal();

			foreach (Store store in _searchStoreList.Stores)
			{
				_stores.Add(store);
			}
			tcs.SetResult(_searchStoreList);

			return tcs.Task.Result;
		}

		/// <summary>
		/// Starts a new store search and returns the size of its first page. It returns 0 without
		/// searching if another paging call is running.
		/// </summary>
		public async System.Threading.Tasks.Task<int> FindStores(string query, double longitude, double latitude, string near)
		{
			var result = 0;

			try
			{
				if (_inAsyncCall)
				{
					return 0;
				}

				// The mutex and the flag stay held until the first page is merged and the Stores
				// event has been raised.
				LockStores(); // lock now, release after mergin has been done
				_inAsyncCall = true;

				SetSearchMode(true, SearchType.STORES);

				_searchStoreList = await FindStoresInternal(query, longitude, latitude, near, begin: true);

				foreach (Store store in _searchStoreList.Stores)
				{
					_stores.Add(store);
				}

				UpdateFinishedEventArgs ev = new UpdateFinishedEventArgs(UpdateType.Stores, true, _searchStoreList.Stores.Count, null);
				Synchronized.Invoke(this, ev);
				_inAsyncCall = false;
				ReleaseStores();
				result = _searchStoreList.Stores.Count;
			}
			catch (Exception ex)
			{
                // On failure the mutex and the flag are both cleared before rethrowing, so later
                // searches are not blocked.
                ReleaseStores();
                _inAsyncCall = false;

                throw ex;
			}

			return result;
		}

		public int GetTotalStoreSearchCount()
		{
			// Returns 0 until a store search has produced a result.
			if (_searchStoreList != null)
			{
				return _searchStoreList.SearchCount;
			}
			return 0;
		}

		public IList<Destination> GetDestinations(string organizationId)
		{
			return PersonManagerFactory.GetManager().GetDestinations(organizationId);
		}

		public IList<Country> GetCountries()
		{
			return StoreManagerFactory.GetManager().GetCountries();
		}

		public IList<Country> GetCountriesWeightSorted()
		{
			return DataManager.GetCountriesWeightSorted();
		}

		public Country GetCountry(string id)
		{
			return StoreManagerFactory.GetManager().GetCountry(id);
		}

        /// <summary>
        /// Chooses among three sources. If the local database has more stores than are loaded, it
        /// reads them locally. In search mode, if the search reports more matches, it fetches the
        /// next search page. Otherwise, if the person's server count is higher, it downloads from
        /// the server. In search mode totalCount equals _stores.Count, so the local branch is
        /// skipped.
        /// </summary>
        public async System.Threading.Tasks.Task<List<Store>> LoadMoreStores(int count)
        {
			var result = new System.Threading.Tasks.TaskCompletionSource<List<Store>>();
			if (_inAsyncCall) {
				result.SetResult(null);
				return result.Task.Result;
			}

			LockStores();
			_inAsyncCall = true;

			int totalCount = 0;
			int personCount = 0;
			if (!_inSearchMode) {
				totalCount = GetStoreCount();
				personCount = Person.StoreCount;
			} else if (_searchStoreList != null) {
				totalCount = _stores.Count;
				personCount = _searchStoreList.SearchCount;
			}

			// Example outside search mode: 30 stores stored locally, 20 loaded, count 10 reads
			// local stores 20 to 29. With 30 stored and 30 loaded but Person.StoreCount 50, the
			// server branch runs instead.
			if (totalCount > _stores.Count) {
				await System.Threading.Tasks.Task.Run(() => {
					// If the manager returns an IList that is not a List<Store>, the cast yields
					// null and the result is null.
					var stores = GetStores(_stores.Count, count) as List<Store>;
					if (stores != null) {
						var removeIndexes = new List<Store>();
						foreach (Store store in stores) {
							// Stores for which AddOrUpdateItem returns false are removed from the
							// returned page, so the caller gets only those for which it returned
							// true.
							if (!AddOrUpdateItem<Store>(store, _stores, _storesLocker, new StoreComparer(), true)) {
								removeIndexes.Add(store);
							}
						}
						foreach (Store store in removeIndexes) {
							stores.Remove(store);
						}
					}
					result.SetResult(stores);
				});
			} else if (personCount > _stores.Count) {
				if (InSearchMode) {

					try {
						_searchStoreList = await FindMoreStores();
						result.SetResult(_searchStoreList.Stores);
					} catch {
						result.SetResult(null);
					}
				} else {
					// The server download starts at the number of uploaded stores, with a negative
					// count clamped to 0.
					var searchPosition = DataManager.GetUploadedStoresCount();
					if (searchPosition < 0) {
						searchPosition = 0;
					}
					var parser = new StoreParser();
					try {
						parser.GetStores(count, searchPosition, () => {
							StoreList result2 = parser.Stores;

							if (result2 != null && Person != null) {
								Person.StoreCount = result2.TotalCount;

								DataManager.SavePerson(Person, false, false, true, true);
							}

							if (result2 == null || result2.Stores == null || result2.Stores.Count == 0) {
								Utilities.WriteLine("CoreFacade: No stores data downloaded, skipping");
							} else {
								Utilities.WriteLine("CoreFacade: Found " + result2.Stores.Count + " new stores");

								// Downloaded stores are written to the local database before they
								// are merged into _stores.
								DataManager.SaveStores(result2.Stores);
								Utilities.WriteLine("CoreFacade: Saved " + result2.Stores.Count + " stores");
							}

							if (parser.Stores != null) {
								if (parser.Stores.Stores != null) {
									var removeIndexes = new List<Store>();
									foreach (Store store in parser.Stores.Stores) {
										if (!AddOrUpdateItem<Store>(store, _stores, _storesLocker, new StoreComparer(), true)) {
											removeIndexes.Add(store);
										}
									}
									foreach (Store store in removeIndexes) {
										parser.Stores.Stores.Remove(store);
									}

								}
								result.SetResult(parser.Stores.Stores);
								return;
							}
							result.SetResult(null);
							return;
						});
					} catch {
						result.SetResult(null);
					}
				}
			} else {
				result.SetResult(null);
			}

			// Waits for whichever branch set the result, then clears the flag and releases the
			// store mutex that was taken at the start.
			await result.Task;

			_inAsyncCall = false;
			ReleaseStores();
			return result.Task.Result;
		}

		public bool IsUpdatingStores()
		{
			return UpdateManagerFactory.GetManager().IsUpdatingStores();
		}

		public void TriggerBeacon(Beacon beacon)
		{
			StoreManagerFactory.GetManager().TriggerBeacon(beacon);
		}

		public int GetChangedStoresCount()
		{
			return DataManager.GetChangedStoresCount();
		}

		#endregion store methods

		#region notification methods

		protected void LockNotifications()
		{
			// Blocks until the notification mutex is free. As with the store mutex, it must be
			// released by the thread that acquired it.
			_notificationMutex.WaitOne();
			Utilities.WriteLine("Thread {0} owns notification mutex", Thread.CurrentThread.ManagedThreadId);
		}

		protected void ReleaseNotifications()
		{
			_notificationMutex.ReleaseMutex();
			Utilities.WriteLine("Thread {0} released notification mutex", Thread.CurrentThread.ManagedThreadId);
		}

		protected void ClearNotifications()
		{
			// The notification list is cleared under the notification mutex.
			LockNotifications();
			_notifications.Clear();
			ReleaseNotifications();
		}

		public IList<Notification> GetNotifications()
		{
			return NotificationManagerFactory.GetManager().GetNotifications();
		}

		public IList<Notification> GetNotifications(int offset, int max)
		{
			return NotificationManagerFactory.GetManager().GetNotifications(offset, max);
		}

		public Notification GetNotification(int id)
		{
			return NotificationManagerFactory.GetManager().GetNotification(id);
		}

		public int GetNotificationCount()
		{
			return NotificationManagerFactory.GetManager().GetNotificationCount();
		}

		public void UpdateNotification(Notification notification)
		{
			// Saves the notification, refreshes the cached person, then queues a notification
			// upload (flag 64).
			NotificationManagerFactory.GetManager().UpdateNotification(notification);
			ReloadPerson();
			lock (_syncQueue)
			{
				_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, 64));
				_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));
				DoSync();
			}
		}

		public void UpdateNotifications(List<Notification> notifications)
		{
			// Saves the whole list in one manager call, then queues one sync pair for the batch.
			NotificationManagerFactory.GetManager().UpdateNotifications(notifications);
			ReloadPerson();

			lock (_syncQueue)
			{
				_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, 64));
				_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));
				DoSync();
			}
		}

		#endregion notificatation methods
	}
}
