/*
 * Holds the app's in-memory state behind one lazily created shared instance: the signed-in person,
 * receipts, stores, offers, notifications and an expense report transaction. It also coordinates
 * syncing with the update and upload managers. Start registers callbacks with those managers,
 * loads a first batch of each list and builds Jint engines for the custom-field script. Callers
 * queue sync work through SyncAll or DownloadAsync, which then block a pool thread on an event.
 * The finished-update and finished-upload callbacks refresh cached data, clear the busy flag under
 * the queue lock and call DoSync again, raising Synchronized when DoSync returns false. A stack of
 * search types tracks nested searches, and a stack of engines tracks nested script contexts that
 * is rebuilt when a new script arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content.Res;
using System.Collections;
using Android.Util;
using System.Threading;
using System.Threading.Tasks;
using com.torrolix.mobile.core.jint;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.DAL;
using Jint;

namespace com.torrolix.mobile.core
{	
	public partial class CoreFacade
	{
		public ExpenseReportTransaction _expenseReportTransaction = new ExpenseReportTransaction();

		/// <summary>
		/// Backing field for Instance, created on first access of that property.
		/// </summary>
		private static CoreFacade _instance;

		private object _jintEngineLocker = new object();
		/// <summary>
		/// Engines pushed by PushJintEngine. The top engine is also held in _jintEngine, and every
		/// change to the stack is made while holding _jintEngineLocker.
		/// </summary>
		private Stack _jintEngineStack = new Stack();

		private Engine _jintEngine;
        /// <summary>
        /// A separate engine that never goes on the stack. It is built from the same script package
        /// in Setup and rebuilt whenever a CustomFieldScripts update arrives.
        /// </summary>
        private Engine _jintEngineExtra = null;
		private jint.IJintScriptCallback _jintCallback;

		public static String NewVersion { get; set; }

		public static int Count;
		public static bool Checked;

        /// <summary>
        /// Every event starts with a no-op delegate, so it can be raised directly, as
        /// SynchronizedEvent is, without a null check.
        /// </summary>
        public event EventHandler Synchronized = (a, b) => { };	

        public event EventHandler SynchronizedEvent = (a, b) => { };

        public event EventHandler UpdateStarted = (a, b) => { };	

        public event EventHandler UploadStarted = (a, b) => { };	

        /// <summary>
        /// Gets or sets the currently selected organization.
        /// </summary>
        /// <value>The currently selected organization.</value>
        public Organization CurrentlySelectedOrganization { get; set; }

        /// <summary>
        /// Gets information regarding expense report transaction.
        /// </summary>
        public ExpenseReportTransaction ExpenseReportTransaction
        {
            get
            {
                return _expenseReportTransaction;
            }
        }

		protected CoreFacade ()
		{
			// Any unauthorized-access notice from Utilities empties the pending sync queue, so
			// queued items are dropped rather than retried.
			Utilities.UnauthorizedAccess += HandleUnauthorizedAccess;
		}
		
		
		/*
		 * Creates a unique (negative) identifier used for local entities before they are sent to the server.
		 */
		protected int _tempId = -1;
		protected object _tempIdLock = new object();
		
		/// <summary>
		/// Each read returns the current counter and then lowers it by one, inside the lock, so two
		/// callers reading at the same time get different values. The first read yields -1, the
		/// second -2, and so on.
		/// </summary>
		public int UniqueTempIdentifier
		{
			get 
			{ 
				int tmp;
				
				lock (_tempIdLock) {
					tmp = _tempId--;
				}
				
				return tmp; 
			}
		}

		protected SyncQueueItem _onGoingSyncItem;
		protected bool _workInProgress;
		public bool WorkInProgress()
		{
			return _workInProgress;
		}

		protected Stack<SearchType> _searchTypeStack = new Stack<SearchType>();
		
		/// <summary>
		/// Boolean toggling search state.
		/// </summary>
		public bool InSearchMode {
			get {
				return _inSearchMode;
			}
			// Only setting false has extra work: it restores the full list that was swapped out
			// for search results, then drops back to the search level below the current one.
			protected set {
				// Leaving a receipt or store search puts the saved full list (_receiptsLocal or
				// _storesLocal) back as the live list and empties the search result list. The
				// "first search done" flag is reset so the next search starts fresh.
				if (!value && _inSearchMode) {
					if (_searchType == SearchType.RECEIPTS) {
						_firstReceiptSearchDone = false;
						// Make sure we do not sort when receipts are reloaded. Otherwise we might get missing entries in
						// Receipts list since it's changed while in use.
						lock (_receiptsLocker) {
							_receipts = _receiptsLocal;
						}
						if (_searchReceiptList != null && _searchReceiptList.Receipts != null) {
							_searchReceiptList.Receipts.Clear ();
						}
					} else if (_searchType == SearchType.STORES) {
						_firstStoreSearchDone = false;
                        // Make sure we do not sort when stores are reloaded. Otherwise we might get missing entries in
                        // Stores list since it's changed while in use.
                        lock (_storesLocker)
                        {
                            _stores = _storesLocal;
                        }
                        if (_searchStoreList != null && _searchStoreList.Stores != null)
                        {
                            _searchStoreList.Stores.Clear();
                        }
                    }
				}
				// Trace with stack [RECEIPTS, STORES], STORES on top: the first Pop removes
				// STORES, and the second Pop removes RECEIPTS and makes it current, so search mode
				// stays on. With only one entry, both pops leave NONE and search mode turns off.
				if (!value) {
					SearchType st = SearchType.NONE;
					if (_searchTypeStack.Count > 0) {
						_searchTypeStack.Pop ();
						if (_searchTypeStack.Count > 0) {
							st = _searchTypeStack.Pop ();
						}
					}
					_searchType = st;
					_inSearchMode = st != SearchType.NONE;
				} else {
					// Setting true only raises the flag. Pushing a search type is done by
					// SetSearchMode.
					_inSearchMode = value;
				}
			}
		}
		
		private void HandleUnauthorizedAccess(object sender, EventArgs e)
		{
			// Locks the same queue object used by SyncAll, DownloadAsync and the finished
			// handlers, so clearing cannot interleave with enqueueing or DoSync.
			lock (_syncQueue) {
				_syncQueue.Clear();
			}
		}
		
		/// <summary>
		/// A finish notice for a type other than the current search is ignored, so a late result
		/// from an outer search cannot end an inner one.
		/// </summary>
		public void SearchFinished(SearchType type)
		{
			if (_searchType == type) {
				InSearchMode = false;
			}
		}

        protected List<com.torrolix.mobile.core.BL.Receipt> _receipts = new List<com.torrolix.mobile.core.BL.Receipt>();
        protected List<com.torrolix.mobile.core.BL.Receipt> _receiptsLocal = new List<com.torrolix.mobile.core.BL.Receipt>();
        protected Mutex _receiptMutex = new Mutex();

        protected List<com.torrolix.mobile.core.BL.Store> _stores = new List<com.torrolix.mobile.core.BL.Store>();

        protected object _receiptsLocker = new object();
        protected object _storesLocker = new object();

        protected Mutex _storeMutex = new Mutex();

        protected object _notificationsLocker = new object();
        protected List<com.torrolix.mobile.core.BL.Notification> _notifications = new List<com.torrolix.mobile.core.BL.Notification>();
        protected Mutex _notificationMutex = new Mutex();

        protected object _offersLocker = new object();
        protected List<com.torrolix.mobile.core.BL.Offer> _offers = new List<com.torrolix.mobile.core.BL.Offer>();
        protected Mutex _offerMutex = new Mutex();

        protected readonly Queue<SyncQueueItem> _syncQueue = new Queue<SyncQueueItem> ();

        protected AutoResetEvent _syncAllEvent = new AutoResetEvent(false);

        protected AutoResetEvent _syncTypeEvent = new AutoResetEvent(false);

        /// <summary>
        /// Syncs all.
        /// </summary>
        /// <returns>True if all upload was successful.</returns>
        public async Task<bool> SyncAll()
		{
            // The completion source is filled by the pool-thread wait below. The method returns
            // only after _syncAllEvent has been signalled.
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
			
			// Setting the flag, enqueueing and calling DoSync all happen under the queue lock, so
			// the two upload items, 16 then 8, enter the queue back to back and DoSync sees both.
			lock (_syncQueue) {
       			_syncAllInProgress = true;
				_syncQueue.Enqueue(new SyncQueueItem (SyncQueueItemDirection.UP, 16));
                _syncQueue.Enqueue(new SyncQueueItem (SyncQueueItemDirection.UP, 8));
				DoSync ();
			}

            // Blocks a pool thread rather than the caller's thread. If DataManager still counts
            // changed items after the signal, the result is false; otherwise it is true.
            await Task.Run(() =>
            {
                _syncAllEvent.WaitOne();

                if (DataManager.GetChangedItemsCount() > 0)
                {
                    tcs.SetResult(false);
                    return;
                }
                tcs.SetResult(true);
                return;
            });
            return await tcs.Task;
		}

		/// <summary>
		/// Download all items of specified type.
		/// </summary>
		public async Task<bool> DownloadAsync(int type)
		{
            // Completes only after _syncTypeEvent is signalled, and then always with true.
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
	
			lock (_syncQueue) {
        		_syncTypeInProgress = true;
			    // Remembers the requested type. HandleFinishedUpdateInternal compares it, through
			    // GetUpdateType, with each finished update and sets _syncTypeEvent on a match.
			    _syncTypeEventType = type;
				_syncQueue.Enqueue(new SyncQueueItem (SyncQueueItemDirection.DOWN, type));
				DoSync ();
			}

            await Task.Run(() =>
            {
                _syncTypeEvent.WaitOne();
                tcs.SetResult(true);
                return;
            });
            return await tcs.Task;
		}

		protected void SetSearchMode(bool search, SearchType searchType)
		{
			// A type is pushed only when it differs from the current one, so repeating the same
			// search adds no stack entry and leaves _inSearchMode unchanged.
			if (_searchType != searchType) {
				_inSearchMode = search;
				_searchType = searchType;
				_searchTypeStack.Push (_searchType);
			}
		}
		
		protected bool _inAsyncCall;
		protected bool _syncAllInProgress;
		protected bool _syncTypeInProgress;
		protected int _syncTypeEventType;

		protected int _searchPosition;
		
		protected SearchType _searchType;
		protected bool _inSearchMode;
		protected string _queryString;
		/// <summary>
		/// Used elsewhere in the class for scroll paging.
		/// </summary>
		protected const int SCROLL_CACHE_SIZE = 20;
		protected ReceiptList _searchReceiptList;
		protected bool _firstReceiptSearchDone;
		protected bool _firstStoreSearchDone;
		
		public List<Receipt> Receipts {
			get
            {
                // Returns a new list holding only receipts whose status is not DELETED, so callers
                // can change the result without touching the cached list.
                lock (_receipts)
                {
                    List<Receipt> ret = new List<Receipt>();

                    foreach (Receipt r in _receipts)
                    {
                        if (r.Status != StatusType.DELETED) { ret.Add(r); }
                    }
                    return ret;
                }
			}
		}
		
		protected List<Store> _storesLocal;
		protected StoreList _searchStoreList;
		protected double _longitude;
		protected double _latitude;
		protected string _near;
		private BL.ExpenseRecord _currentValidateRecord;
		public IList<Store> Stores
		{
			get
			{
                // Same filtered copy as Receipts, but this one takes _storesLocker, which is the
                // lock also used when a search swaps _stores.
                lock (_storesLocker)
                {
                    IList<Store> ret = new List<Store>();

                    foreach (Store s in _stores)
                    {
                        if (s.Status != StatusType.DELETED) { ret.Add(s); }
                    }
                    return ret;
                }
			}
		}
		
		protected BL.Person _person;
		public BL.Person Person {
			get {
				return _person;
			}
		}

        public IList<BL.Offer> Offers
        {
            get
            {
                // Filtered copy that leaves out offers marked DELETED. Offers and Notifications
                // lock on the list instance itself.
                lock (_offers)
                {
                    IList<BL.Offer> ret = new List<BL.Offer>();

                    foreach (BL.Offer o in _offers)
                    {
                        if (o.Status != StatusType.DELETED) { ret.Add(o); }
                    }
                    return ret;
                }
            }
        }

        public IList<BL.Notification> Notifications
        {
            get
            {
                lock (_notifications)
                {
                    IList<BL.Notification> ret = new List<BL.Notification>();

                    foreach (BL.Notification n in _notifications)
                    {
                        if (n.Status != StatusType.DELETED) { ret.Add(n); }
                    }
                    return ret;
                }
            }
        }

		public static CoreFacade Instance {
			get {
				// Creates the facade on first use. The constructor also subscribes to
				// unauthorized-access notices.
				if (_instance == null) {
					Utilities.WriteLine ("Creating facade");
					_instance = new CoreFacade ();
				}
				return _instance;
			}
		}

		public void Start()
		{
			// Start must run before sync callbacks can reach the facade, because Setup is what
			// registers them.
			Setup ();
		}
		
		public void Stop()
		{
			TearDown ();
		}

		public void DownloadAll()
		{
		}
		
		
		private void Setup()
		{
			// Person and handlers come first, then the first data batch. Engines are built last
			// because they need the stored custom-field script.
			_person = PersonManagerFactory.GetManager ().GetPerson ();

            UpdateManagerFactory.GetManager().SetUpdateStartedHandler(HandleStartedUpdate);
            UpdateManagerFactory.GetManager().SetUpdateFinishedHandler(HandleFinishedUpdate);
            UploadManagerFactory.GetManager().SetUploadStartedHandler(HandleStartedUpload);
            UploadManagerFactory.GetManager().SetUploadFinishedHandler(HandleFinishedUpload);

            InitDBValues();

            // Seeds the engine stack with one engine when a script exists. The extra engine is
            // built separately and is not pushed.
            PushJintEngine();
            CustomFieldScript script = DataManager.GetCustomFieldScript();
            if (script != null)
            {
                _jintEngineExtra = JintHelper.InitializeJavaScriptEngine(script.ScriptPackage, this);
            }
		}

        public void PushJintEngine()
        {
            // Builds a fresh engine from the currently stored script and makes it the active one.
            // When no script is stored, nothing is pushed and _jintEngine keeps its old value.
            lock (_jintEngineLocker)
            {
                CustomFieldScript script = DataManager.GetCustomFieldScript();

                if (script != null)
                {
                    _jintEngine = JintHelper.InitializeJavaScriptEngine(script.ScriptPackage, this);
                    _jintEngineStack.Push(_jintEngine);
                }
            }
        }

        public void PopJintEngine()
        {
            // Removes the top engine and makes the one below it active. If the stack held one
            // engine, Peek throws on the empty stack and the catch swallows it, leaving
            // _jintEngine on the engine just removed. Pop on an empty stack is swallowed the same
            // way.
            lock (_jintEngineLocker)
            {
                try
                {
                    _jintEngineStack.Pop();
                    _jintEngine = _jintEngineStack.Peek() as Engine;
                }
                catch
                {
                }
            }
        }

        private void TearDown()
		{
			// Unregisters the same four handlers that Setup registered, so a stopped facade gets
			// no more update or upload callbacks.
			UpdateManagerFactory.GetManager ().RemoveUpdateStartedHandler (HandleStartedUpdate);
			UpdateManagerFactory.GetManager ().RemoveUpdateFinishedHandler (HandleFinishedUpdate);
			UploadManagerFactory.GetManager ().RemoveUploadStartedHandler (HandleStartedUpload);
			UploadManagerFactory.GetManager ().RemoveUploadFinishedHandler (HandleFinishedUpload);
		}

		public void Clear()
		{
            // Clears only the cached in-memory state. The sync queue and the engines are left as
            // they are.
            _person = null;
			ClearReceipts();
            ClearStores();
            ClearNotifications();
            ClearOffers();
		}
		
		public void ClearPerson()
		{
			_person = null;
		}

		protected void InitDBValues()
		{
            // Each list is reloaded from offset 0, sized by its own fetch count in Utilities.
            _receipts = GetReceipts(0, Utilities.ReceiptFetchMoreCount) as List<com.torrolix.mobile.core.BL.Receipt>;
            _offers = GetOffers(0, Utilities.OfferFetchMoreCount) as List<com.torrolix.mobile.core.BL.Offer>;
            _notifications = GetNotifications(0, Utilities.NotificationFetchMoreCount) as List<com.torrolix.mobile.core.BL.Notification>;
            _stores = GetStores(0, Utilities.StoreFetchMoreCount) as List<com.torrolix.mobile.core.BL.Store>;
		}
		
		#region ************ Event handlers ************************************
		
		private void HandleStartedUpdate(object sender, EventArgs ea)
		{
			// Exceptions are logged and swallowed, so a failure here never propagates back into
			// the update manager.
			try {
				HandleStartedUpdateInternal (ea);
                if (UpdateStarted != null) { UpdateStarted(this, ea); }
            }
			catch (System.Exception e) {
				Utilities.WriteLine ("Ouch!! exception in HandleStartedUpdate() {0}", e.Message);
			}
		}
		
		private void HandleFinishedUpdate(object sender, EventArgs ea)
		{
			Utilities.WriteLine ("CoreFacade - HandleFinishedUpdate");
			try {
				// Device updates return here, before the person reload, the list refresh and the
				// next DoSync. Arguments that are not UpdateFinishedEventArgs make this line
				// throw, and the catch below logs it.
				if ((ea as UpdateFinishedEventArgs).UpdateType == UpdateType.Device) {
					return;
				}
				ReloadPerson ();
				HandleFinishedUpdateInternal (ea);
                SynchronizedEvent(sender, ea);
                // Synchronized is raised only after the queue lock is released, so its handlers
                // run without holding that lock.
                bool callSynchronized = false;
                lock (_syncQueue)
                {
                    // Clears the busy flag before DoSync, under the same lock as enqueueing.
                    // DoSync returning false is what counts as the queue being finished and
                    // triggers Synchronized.
                    _workInProgress = false;
                    if (!DoSync())
                    {
                        if (Synchronized != null)
                        {
                            callSynchronized = true;
                        }
                    }
                }
                if (callSynchronized)
                {
                    Synchronized(this, ea);
                }
            }
			catch (System.Exception e) {
				Utilities.WriteLine ("Ouch!! exception in HandleFinishedUpdate() {0}", e.Message);
			}
		}
		
		private void HandleStartedUpload(object sender, EventArgs ea)
		{
			try {
				HandleStartedUploadInternal (ea);
                if (UploadStarted != null) { UploadStarted(this, ea); }
            }
			catch {
				Utilities.WriteLine ("Ouch!! exception in HandleStartedUpload()");
			}
		}
		
		private void HandleFinishedUpload(object sender, EventArgs ea)
		{
			try {
				// Follows the same sequence as HandleFinishedUpdate, without the Device filter,
				// and using the upload-specific internal handler.
				ReloadPerson ();
				HandleFinishedUploadInternal (ea);
                SynchronizedEvent(sender, ea);
                bool callSynchronized = false;
                lock (_syncQueue)
                {
                    _workInProgress = false;
                    if (!DoSync())
                    {
                        if (Synchronized != null)
                        {
                            callSynchronized = true;
                        }
                    }
                }
                if (callSynchronized)
                {
                    Synchronized(this, ea);
                }
            }
			catch {
				Utilities.WriteLine ("Ouch!! exception in HandleFinishedUpload()");
			}
		}
		
		/// <summary>
		/// Handles the start of a sync operation.
		/// </summary>
		/// <param name="ea">Event arguments.</param>
		private void HandleStartedUpdateInternal(EventArgs ea)
		{
			Utilities.WriteLine ("Update started in facade");
		}
		
		private void HandleStartedUploadInternal(EventArgs ea)
		{
			Utilities.WriteLine ("Upload started in facade");
		}
		
		/// <summary>
		/// Handles the completion of a succesful sync operation.
		/// </summary>
		/// <param name="ea">Event arguments.</param>
		private void HandleFinishedUpdateInternal(EventArgs ea)
		{
			// The cast throws for other argument types. The caller's catch logs that.
			UpdateFinishedEventArgs updateEvent = (UpdateFinishedEventArgs)ea;
			if (updateEvent.UpdateType == UpdateType.Receipts) {
				LockReceipts();
				try {
					bool sorted = false;
					if (updateEvent.AffectedIdentifiers != null) {
						// Walks the affected identifiers from last to first. sorted ends up
						// holding the result of the last ReorderReceipt call, which is for the
						// lowest index that resolved to a receipt.
						for (int i = updateEvent.AffectedIdentifiers.Count - 1; i >= 0; i--) {						
							BL.Receipt r = GetReceipt(updateEvent.AffectedIdentifiers[i]);
							if (r != null) {
								sorted = ReorderReceipt(r);
							}
						}
					}
					// When no reorder reported success, the whole receipt list is refreshed.
					// During a search the saved full list is refreshed too, so it is current when
					// the search ends.
					if (!sorted) {
						if (InSearchMode) {
							HandleObjectsUpdated<BL.Receipt>(ref _receiptsLocal, _receiptsLocker, (r1, r2) => GetReceipts(r1, r2), (r3) => GetReceipt(r3), new ReceiptComparer(), updateEvent);
						}
						HandleObjectsUpdated<BL.Receipt>(ref _receipts, _receiptsLocker, (r1, r2) => GetReceipts(r1, r2), (r3) => GetReceipt(r3), new ReceiptComparer(), updateEvent);
					}
				}
				finally {
					ReleaseReceipts();
				}
			} else if (updateEvent.UpdateType == UpdateType.Person) {
				_person = PersonManagerFactory.GetManager ().GetPerson ();
			} else if (updateEvent.UpdateType == UpdateType.Notifications) {
				LockNotifications ();
				try {
					HandleObjectsUpdated<BL.Notification> (ref _notifications, _notificationsLocker, (n1, n2) => GetNotifications (n1, n2), (n3) => GetNotification (n3), new NotificationComparer (), updateEvent);
				}
				finally {
					ReleaseNotifications ();
				}
			} else if (updateEvent.UpdateType == UpdateType.Offers) {
				LockOffers ();
				try {
					HandleObjectsUpdated<BL.Offer> (ref _offers, _offersLocker, (o1, o2) => GetOffers (o1, o2), (o3) => GetOffer (o3), new OfferComparer (), updateEvent);
				}
				finally {
					ReleaseOffers ();
				}
			} else if (updateEvent.UpdateType == UpdateType.Stores) {
				LockStores ();
				try {
					if (InSearchMode) {
						// As with receipts, the saved full store list is kept current during a
						// search, along with the live list.
						HandleObjectsUpdated<BL.Store> (ref _storesLocal, _storesLocker, (s5, s6) => GetStores (s5, s6), (s7) => GetStore (s7), new StoreComparer (), updateEvent);
					}
					HandleObjectsUpdated<BL.Store> (ref _stores, _storesLocker, (s1, s2) => GetStores (s1, s2), (s3) => GetStore (s3), new StoreComparer (), updateEvent);
				}
				finally {
					ReleaseStores ();
				}
			} else if (updateEvent.UpdateType == UpdateType.Expenses) {
				// Expense updates matter only while a report transaction is open. Otherwise the
				// identifiers are ignored.
				if (this.ExpenseReportTransaction.InTransaction && updateEvent.AffectedIdentifiers != null)
				{
					for (int i = updateEvent.AffectedIdentifiers.Count - 1; i >= 0; i--)
					{
						BL.ExpenseRecord expense = BL.ExpenseManagerFactory.GetManager().GetExpenseRecord(updateEvent.AffectedIdentifiers[i]);

						if (expense != null)
						{
							// A car specification linked to a fuel benefit specification is
							// removed from both the included and excluded sets rather than
							// updated.
							if (expense.VerificationType == BL.VerificationType.CAR_SPECIFICATION && !string.IsNullOrEmpty(expense.FuelBenefitSpecificationId))
							{
								this.ExpenseReportTransaction.ExcludedExpenses.GetAndRemove(expense.Id);
								this.ExpenseReportTransaction.IncludedExpenses.GetAndRemove(expense.Id);
							}
							else
							{
								this.ExpenseReportTransaction.AddOrUpdateExpense(expense, null, false, true, 0);
							}
						}
						else
						{
							// An identifier that no longer resolves to an expense is passed on
							// with a null record and that identifier.
							this.ExpenseReportTransaction.AddOrUpdateExpense(null, null, false, true, updateEvent.AffectedIdentifiers[i]);
						}
					}
				}
			} else if (updateEvent.UpdateType == UpdateType.ExpenseReports) {
				if (this.ExpenseReportTransaction.InTransaction && updateEvent.AffectedIdentifiers != null)
				{
					for (int i = updateEvent.AffectedIdentifiers.Count - 1; i >= 0; i--)
					{
						// Only the transaction's own report is replaced, and only when it can
						// still be loaded.
						if (updateEvent.AffectedIdentifiers[i] == this.ExpenseReportTransaction.Report.Identifier)
						{
							BL.ExpenseReport report = BL.ExpenseManagerFactory.GetManager().GetExpenseReport(updateEvent.AffectedIdentifiers[i]);

							if (report != null)
							{
								this.ExpenseReportTransaction.Report = report;
							}
						}
					}
				}
            } else if (updateEvent.UpdateType == UpdateType.CustomFieldScripts)
            {
                try
                {
                    if (updateEvent.AffectedIdentifiers != null)
                    {
                        // Rebuilds every stacked engine with the new script while carrying over
                        // each engine's container, organisation, category and field values. The
                        // old stack stays in place until the new one is complete.
                        BL.CustomFieldScript script = DataManager.GetCustomFieldScript();
                        if (script != null)
                        {
                            Stack jintEngineStack = new Stack();
                            List<Engine> jintEngines = new List<Engine>();
                            lock (_jintEngineLocker)
                            {
                                if (_jintEngineStack.Count > 0)
                                {
                                    // Engines come off the top first. Each one is read into a
                                    // temporary object of its container type before a replacement
                                    // is built.
                                    while (_jintEngineStack.Count > 0)
                                    {
                                        Engine oldEngine = _jintEngineStack.Pop() as Engine;
                                        String container = "";
                                        String organisationId = "";
                                        String className = "";
                                        BL.ExpenseCategory category = null;
                                        Object tempObject = null;

                                        if (oldEngine != null)
                                        {
                                            container = JintHelper.GetCurrentContainer(oldEngine);
                                            if (container != null)
                                            {
                                                CustomFieldContainerType type = CustomFieldContainerType.EXPENSE_RECORD;
                                                try
                                                {
                                                    // A container name that does not parse falls back to
                                                    // EXPENSE_RECORD, so an ExpenseRecord is still built
                                                    // to hold the values.
                                                    type = (CustomFieldContainerType)Enum.Parse(typeof(BL.CustomFieldContainerType), container);
                                                }
                                                catch
                                                {
                                                }
                                                if (type == CustomFieldContainerType.EXPENSE_RECORD)
                                                {
                                                    tempObject = new BL.ExpenseRecord();
                                                }
                                                else if (type == CustomFieldContainerType.RECEIPT_VERIFICATION)
                                                {
                                                    tempObject = new BL.ExpenseRecord();
                                                    (tempObject as BL.ExpenseRecord).Verification = new BL.ReceiptVerification();
                                                    (tempObject as BL.ExpenseRecord).ReceiptVerification.PurchaseDate = DateTime.UtcNow;
                                                }
                                                else if (type == CustomFieldContainerType.EXPENSE_REPORT)
                                                {
                                                    tempObject = new BL.ExpenseReport();
                                                }

                                                organisationId = JintHelper.GetCurrentOrganizationId(oldEngine);
                                                className = JintHelper.GetCurrentCategoryClassName(oldEngine);
                                                category = JintHelper.GetCurrentCategory(oldEngine);

                                                // Copies the old engine's field values into the
                                                // temporary object, so they can be loaded into the
                                                // replacement engine.
                                                JintHelper.PopulateContainerObject(oldEngine, tempObject);
                                            }
                                        }
                                        // A replacement engine is created even when the old entry
                                        // is null or carries no container, which keeps the stack
                                        // depth the same.
                                        Engine temp = JintHelper.InitializeJavaScriptEngine(script.ScriptPackage, this);
                                        if (oldEngine != null)
                                        {
                                            try
                                            {
                                                if (tempObject != null)
                                                {
                                                    try
                                                    {
                                                        // With an unparseable container name this parse
                                                        // throws again and is swallowed, so the
                                                        // organisation, category and values are still loaded
                                                        // without a container being set.
                                                        JintHelper.SetContainer(temp, (BL.CustomFieldContainerType)Enum.Parse(typeof(BL.CustomFieldContainerType), container));
                                                    }
                                                    catch
                                                    {
                                                    }
                                                    JintHelper.SetOrganisationAndCategoryName(temp, organisationId, className, category);
                                                    JintHelper.LoadFromContainerObject(temp, tempObject);
                                                }
                                            }
                                            catch
                                            {
                                            }
                                        }
                                        jintEngines.Add(temp);
                                    }
                                    // Popping reversed the order. Trace with A at the bottom and B
                                    // on top: popping gives [B', A'], reversing gives [A', B'],
                                    // and pushing leaves B' on top as before.
                                    jintEngines.Reverse();
                                    foreach (Engine engine in jintEngines)
                                    {
                                        jintEngineStack.Push(engine);
                                    }
                                    // The new top becomes active, the extra engine is rebuilt, and
                                    // the finished stack replaces the old one in a single
                                    // assignment.
                                    _jintEngine = jintEngineStack.Peek() as Engine;
                                    _jintEngineExtra = JintHelper.InitializeJavaScriptEngine(script.ScriptPackage, this);
                                    _jintEngineStack = jintEngineStack;
                                }
                                else
                                {
                                    // With an empty stack, one fresh engine becomes both the
                                    // active engine and the only stack entry.
                                    _jintEngine = JintHelper.InitializeJavaScriptEngine(script.ScriptPackage, this);
                                    _jintEngineExtra = JintHelper.InitializeJavaScriptEngine(script.ScriptPackage, this);
                                    _jintEngineStack.Push(_jintEngine);
                                }
                            }
                        }
                    }
                }
                catch (System.Exception e)
                {
                    Utilities.WriteLine("CoreFacade: HandleFinishedUpdateInternal (InitializeJavaScriptEngine) failed " + e.Message);
                }
            }
			// Releases a DownloadAsync caller when the finished update matches the requested type.
			// The type is reset to 0 so later updates of the same type do not set the event again.
			if (_syncTypeInProgress && 
                _syncTypeEventType > 0 && 
			    GetUpdateType(_syncTypeEventType) == updateEvent.UpdateType) {
				_syncTypeInProgress = false;
				_syncTypeEvent.Set ();
                _syncTypeEventType = 0;
			}
		}

	#endregion

	}
}
