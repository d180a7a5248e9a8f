/*
 * Runs one background loop that serializes upload and download work for a set of data kinds. Each
 * kind is a bit flag, and several can be combined into one int. Callers queue a QueueItem holding
 * a mask and a direction through DoUpload or a DoDownload method, then signal _ev. Run peeks at
 * the head item under _doQueueLock, claims each requested kind not already in _ongoingUploads, and
 * then calls the matching upload or update manager method outside the lock. The managers report
 * back through HandleFinishedUpload and HandleFinishedDownload, which remove the kind so a later
 * item can claim it. Run blocks its caller until Stop clears KeepAlive and wakes the wait.
 */
using System;
using System.Threading;
using System.Collections.Generic;


using com.torrolix.mobile.core.BL;


namespace com.torrolix.mobile.core
{
	/// <summary>
	/// One instance owns the queue, the in-flight set and the retry counters. Run, the enqueue
	/// methods and the completion handlers read and write all of these under _doQueueLock;
	/// KeepAlive, IsRunning and _ev are used without it.
	/// </summary>
	public class Updater
    {
		//Upload And Download
		public const int ALL = 17406;
        /// <summary>
        /// Auto-reset wake-up signal: each enqueue method and Stop call Set, and Run waits on it
        /// only when the queue is empty. A Set with no waiter leaves it signaled, so an item queued
        /// between Run's empty check and WaitOne still wakes the loop at once. Several Sets before
        /// a wait collapse into one release, which is enough because Run does not wait again until
        /// the queue is empty.
        /// </summary>
        protected AutoResetEvent _ev = new AutoResetEvent(initialState: false);
        /// <summary>
        /// Each kind is a distinct power of two, so a caller can OR several into one context value,
        /// e.g. PERSON | RECEIPTS = 5. Run tests each one with (value &amp; FLAG) == FLAG.
        /// </summary>
        public const int PERSON = 1;
		public const int STORES = 2;
		public const int RECEIPTS = 4;
		internal const int EXPENSES = 8;
		internal const int EXPENSEREPORTS = 16;

        public const int OFFERS = 32;
        public const int NOTIFICATIONS = 64;
		public const int TAGS = 128;
		/// <summary>
		/// Run's upload branch has no call for COUNTRIES, ORGANIZATIONS, OPTIONALSERVICESLICENSES,
		/// CUSTOMFIELDSCRIPTS or CLIENTAPPLICATION; these kinds are dispatched only for DOWNLOAD
		/// items.
		/// </summary>
		public const int COUNTRIES = 256;
		public const int ORGANIZATIONS = 512;
		public const int EXPENSEREPORT_AND_EXPENSES = 2048;
		public const int EXPENSEREPORT_AND_EXPENSES_UP = 4096;
		public const int EXPENSEREPORT_AND_EXPENSES_DOWN = 8192;
        public const int CARDTRANSACTIONS = 16384;
		public const int CUSTOMFIELDSCRIPTS = 32768;
        public const int CLIENTAPPLICATION = 65536;
		public const int OPTIONALSERVICESLICENSES = 131072;


		/// <summary>
		/// Upper bound for the failure counters in HandleFinishedUpload: a retry happens only while
		/// the incremented counter stays below it. With 1, the first failure gives ++count == 1; 1
		/// &lt; 1 is false, so the kind is released at once and no retry is issued. A value of 3
		/// would allow two retries before release.
		/// </summary>
		protected int _maxTries = 1;
		protected bool _paused = false;
		/// <summary>
		/// Failure counters for the three kinds that can be retried. Each is reset to 0 only when
		/// its upload succeeds, so failures on separate items keep adding up until then.
		/// </summary>
		protected int _receiptRetryCount = 0;
		protected int _expenseReportRetryCount = 0;
		protected int _expenseRecordRetryCount = 0;

		/// <summary>
		/// Pending work in arrival order. Run changes the head item in place, clearing the bits it
		/// has claimed, and dequeues it only once its ContextValue reaches 0. A partly claimed item
		/// therefore holds back every item behind it.
		/// </summary>
		protected Queue<QueueItem> _doQueue = new Queue<QueueItem>();
		/// <summary>
		/// Guards _doQueue, _ongoingUploads, the head item's ContextValue and the retry counters.
		/// The completion handlers take it too, so a release never interleaves with Run's claim
		/// sequence.
		/// </summary>
		protected object _doQueueLock = new object();
		/// <summary>
		/// Kinds currently in flight, keyed by ContextType; only the keys matter and each value is
		/// 0. It covers downloads as well as uploads, so Run does not dispatch an upload and a
		/// download of the same kind together. Run adds a key when it claims a kind, and the
		/// finished handlers or Stop remove it.
		/// </summary>
		protected Dictionary<ContextType, int> _ongoingUploads = new Dictionary<ContextType, int>();


		/// <summary>
		/// Set to true when Run starts.
		/// </summary>
		public  bool IsRunning
		{
			get;
			protected set;
		}

		/// <summary>
		/// Loop condition of Run. Stop clears it, but the loop only sees the change at the top of
		/// its next iteration, after any dispatch or sleep in progress has finished.
		/// </summary>
		public bool KeepAlive
		{
			get;
			set;
		}

		/// <summary>
		/// Registers the completion callbacks, then loops claiming and dispatching queued work, and
		/// unregisters the callbacks once KeepAlive turns false.
		/// </summary>
		public void Run()
		{
			KeepAlive = true;
			IsRunning = true;

            // The handlers are registered before the loop so that completions of the calls it
            // makes can release claimed kinds. They lock _doQueueLock just as the claiming code
            // does.
            UploadManagerFactory.GetManager().SetUploadFinishedHandler(this.HandleFinishedUpload);
            UpdateManagerFactory.GetManager().SetUpdateFinishedHandler(this.HandleFinishedDownload);

			// The first iteration skips the claim and dispatch block entirely and goes straight to
			// the queue check below, so the first pass only decides whether to wait.
			bool isFirstRun = true; //to avoid updates without queue items, do updatefile on first loop 
            bool restartThread;
			while(KeepAlive)
			{
				// context collects the bits claimed in this iteration, and type holds the head
				// item's direction. Both stay 0 and NONE when nothing is claimed, and then
				// dispatch is skipped.
				int context = 0;
				UpdateType type = UpdateType.NONE;
				try
				{
					restartThread = false;


					if(isFirstRun == false)
					{
						lock(_doQueueLock)
						{
                            QueueItem peekitem;
                            //Find what to process, we have to dig for it and remove it later
                            if (_doQueue.Count > 0)
							{
                                context = 0;
								// Peek, not Dequeue: the head item stays queued while some of its
								// kinds are still busy. Its remainder is claimed on a later pass
								// before any newer item is looked at.
								peekitem = _doQueue.Peek();
								if(peekitem != null)
								{
									// Each block claims one kind only if the head asks for it and
									// no upload or download of that kind is in flight. It marks
									// the kind busy, adds its bit to context and clears that bit
									// from the item. For example, a head of RECEIPTS | STORES (6)
									// with RECEIPTS busy yields context 2, and the item stays at
									// the head as 4.
									if (((peekitem.ContextValue & PERSON) == PERSON) && (_ongoingUploads.ContainsKey(ContextType.PERSON) == false))
									{
										// Add would throw on a duplicate key; the ContainsKey test
										// above rules that out.
										_ongoingUploads.Add(ContextType.PERSON, 0);
										context |= PERSON;

										peekitem.ContextValue = ((peekitem.ContextValue) & (~PERSON));
									}

									if (((peekitem.ContextValue & RECEIPTS) == RECEIPTS) && (_ongoingUploads.ContainsKey(ContextType.RECEIPTS) == false))
									{
										_ongoingUploads.Add(ContextType.RECEIPTS, 0);
										context |= RECEIPTS;
										peekitem.ContextValue = ((peekitem.ContextValue) & (~RECEIPTS));
									}

									if (((peekitem.ContextValue & EXPENSES) == EXPENSES) && (_ongoingUploads.ContainsKey(ContextType.EXPENSES) == false))
									{
										_ongoingUploads.Add(ContextType.EXPENSES, 0);
										context |= EXPENSES;
										peekitem.ContextValue = ((peekitem.ContextValue) & (~EXPENSES));
									}

									if (((peekitem.ContextValue & EXPENSEREPORTS) == EXPENSEREPORTS) && (_ongoingUploads.ContainsKey(ContextType.EXPENSEREPORTS) == false))
									{

										_ongoingUploads.Add(ContextType.EXPENSEREPORTS, 0);
										context |= EXPENSEREPORTS;
										peekitem.ContextValue = ((peekitem.ContextValue) & (~EXPENSEREPORTS));
									}


									if (((peekitem.ContextValue & STORES) == STORES) && (_ongoingUploads.ContainsKey(ContextType.STORES) == false))
									{
										_ongoingUploads.Add(ContextType.STORES, 0);
										context |= STORES;
										peekitem.ContextValue = ((peekitem.ContextValue) & (~STORES));
									}

									if (((peekitem.ContextValue & OFFERS) == OFFERS) && (_ongoingUploads.ContainsKey(ContextType.OFFERS) == false))
									{
										_ongoingUploads.Add(ContextType.OFFERS, 0);
										context |= OFFERS;
										peekitem.ContextValue = ((peekitem.ContextValue) & (~OFFERS));
									}

									if (((peekitem.ContextValue & NOTIFICATIONS) == NOTIFICATIONS) && (_ongoingUploads.ContainsKey(ContextType.NOTIFICATIONS) == false))
									{
										_ongoingUploads.Add(ContextType.NOTIFICATIONS, 0);
										context |= NOTIFICATIONS;
										peekitem.ContextValue = ((peekitem.ContextValue) & (~NOTIFICATIONS));
									}

									if (((peekitem.ContextValue & TAGS) == TAGS) && (_ongoingUploads.ContainsKey(ContextType.TAGS) == false))
									{
										_ongoingUploads.Add(ContextType.TAGS, 0);
										context |= TAGS;
										peekitem.ContextValue = ((peekitem.ContextValue) & (~TAGS));
									}

									if (((peekitem.ContextValue & COUNTRIES) == COUNTRIES) && (_ongoingUploads.ContainsKey(ContextType.COUNTRIES) == false))
									{
										_ongoingUploads.Add(ContextType.COUNTRIES, 0);
										context |= COUNTRIES;
										peekitem.ContextValue = ((peekitem.ContextValue) & (~COUNTRIES));
									}

									if (((peekitem.ContextValue & ORGANIZATIONS) == ORGANIZATIONS) && (_ongoingUploads.ContainsKey(ContextType.ORGANIZATIONS) == false))
									{
										_ongoingUploads.Add(ContextType.ORGANIZATIONS, 0);
										context |= ORGANIZATIONS;
										peekitem.ContextValue = ((peekitem.ContextValue) & (~ORGANIZATIONS));
									}

									if (((peekitem.ContextValue & OPTIONALSERVICESLICENSES) == OPTIONALSERVICESLICENSES) && (_ongoingUploads.ContainsKey(ContextType.OPTIONALSERVICESLICENSES) == false))
									{
										_ongoingUploads.Add(ContextType.OPTIONALSERVICESLICENSES, 0);
										context |= OPTIONALSERVICESLICENSES;
										peekitem.ContextValue = ((peekitem.ContextValue) & (~OPTIONALSERVICESLICENSES));
									}

                                    if (((peekitem.ContextValue & CARDTRANSACTIONS) == CARDTRANSACTIONS) && (_ongoingUploads.ContainsKey(ContextType.CARDTRANSACTIONS) == false))
                                    {
                                        _ongoingUploads.Add(ContextType.CARDTRANSACTIONS, 0);
                                        context |= CARDTRANSACTIONS;
                                        peekitem.ContextValue = ((peekitem.ContextValue) & (~CARDTRANSACTIONS));
                                    }

									if (((peekitem.ContextValue & CUSTOMFIELDSCRIPTS) == CUSTOMFIELDSCRIPTS) && (_ongoingUploads.ContainsKey(ContextType.CUSTOMFIELDSCRIPTS) == false))
									{
										_ongoingUploads.Add(ContextType.CUSTOMFIELDSCRIPTS, 0);
										context |= CUSTOMFIELDSCRIPTS;
										peekitem.ContextValue = ((peekitem.ContextValue) & (~CUSTOMFIELDSCRIPTS));
									}

                                    if (((peekitem.ContextValue & CLIENTAPPLICATION) == CLIENTAPPLICATION) && (_ongoingUploads.ContainsKey(ContextType.CLIENTAPPLICATION) == false))
                                    {
                                        _ongoingUploads.Add(ContextType.CLIENTAPPLICATION, 0);
                                        context |= CLIENTAPPLICATION;
                                        peekitem.ContextValue = ((peekitem.ContextValue) & (~CLIENTAPPLICATION));
                                    }

                                    //all contexts are in use, dont dequeue
                                    if (context == 0 && _doQueue.Count > 0)
                                    {
										// Nothing could be claimed, including when the head's
										// remaining value is 0. The loop will sleep and then retry
										// the same head item rather than look past it.
										restartThread = true;
									}
									else if(context != 0)
									{
										// The item leaves the queue only when every bit has been
										// claimed; otherwise it stays at the head with its
										// unclaimed bits. type is taken from the item either way,
										// so a partial claim is still dispatched in the item's
										// direction.
										if(peekitem.ContextValue == 0) 
										{
											_doQueue.Dequeue();
										}
										type = peekitem.UpdateTypValue;
									}
								}
							}
						}

						// The 2-second sleep is outside the lock, so producers and completion
						// handlers can run meanwhile. The hasWork check below then sees the
						// still-queued item, and the loop retries without waiting on _ev.
						if (restartThread == true)
						{
							Utilities.WriteLine("SLEEEEEEEEEEEEEEEEPING");
							Thread.Sleep(2000);
							restartThread = false;
						}



						// Dispatch runs after the lock is released, so calls into the managers do
						// not block enqueuers or the completion handlers. Calls follow the fixed
						// order written below, not the order in which the bits were claimed.
						if (context != 0)
						{
							// context is logged in hex, e.g. RECEIPTS | STORES prints 6 and
							// CARDTRANSACTIONS prints 4000.
							Utilities.WriteLine("Updater is processing a queueitem " + type.ToString() + " : " + context.ToString("x"));

							//Types of updates
							if (type == UpdateType.UPLOAD)
							{
								//Upload
								if ((context & PERSON) == PERSON)
								{
									// This branch has calls for nine kinds. Each kind claimed
									// above stays in _ongoingUploads until HandleFinishedUpload
									// removes it.
									Utilities.WriteLine("Calling UploadPerson()");
									UploadManagerFactory.GetManager().UploadPerson();
								}
								if ((context & STORES) == STORES)
								{
									Utilities.WriteLine("Calling UploadStores()");
									UploadManagerFactory.GetManager().UploadStores();
								}
								if ((context & RECEIPTS) == RECEIPTS)
								{
									Utilities.WriteLine("Calling UploadReceipts()");
									UploadManagerFactory.GetManager().UploadReceipts();
								}
								if ((context & EXPENSEREPORTS) == EXPENSEREPORTS)
								{
									Utilities.WriteLine("Calling UploadExpenseReports()");
									UploadManagerFactory.GetManager().UploadExpenseReports();
								}
								if ((context & EXPENSES) == EXPENSES)
								{
									Utilities.WriteLine("Calling UploadExpenseRecords()");
									UploadManagerFactory.GetManager().UploadExpenseRecords();
								}
								if ((context & OFFERS) == OFFERS)
								{
									Utilities.WriteLine("Calling UploadOffers()");
									UploadManagerFactory.GetManager().UploadOffers();
								}
								if ((context & NOTIFICATIONS) == NOTIFICATIONS)
								{
									Utilities.WriteLine("Calling UploadNotifications()");
									UploadManagerFactory.GetManager().UploadNotifications();
								}
								if ((context & TAGS) == TAGS)
								{
									Utilities.WriteLine("Calling UploadTags()");
									UploadManagerFactory.GetManager().UploadTags();
								}
								if ((context & CARDTRANSACTIONS) == CARDTRANSACTIONS)
								{
									Utilities.WriteLine("Calling UploadCardTransactions()");
									UploadManagerFactory.GetManager().UploadCardTransactions();
								}
							}

							if (type == UpdateType.DOWNLOAD)
							{
								//Download
								if ((context & PERSON) == PERSON)
								{
									// Download items may carry any bit, including the four that
									// DoUpload rejects. Here EXPENSES is updated before
									// EXPENSEREPORTS, the reverse of the upload order.
									Utilities.WriteLine("Calling UpdatePerson()");
									UpdateManagerFactory.GetManager().UpdatePerson();
								}
								if ((context & STORES) == STORES)
								{
									Utilities.WriteLine("Calling UpdateStores()");
									UpdateManagerFactory.GetManager().UpdateStores();
								}
								if ((context & RECEIPTS) == RECEIPTS)
								{
									Utilities.WriteLine("Calling UpdateReceipts()");
									UpdateManagerFactory.GetManager().UpdateReceipts();
								}
								if ((context & EXPENSES) == EXPENSES)
								{
									Utilities.WriteLine("Calling UpdateExpenses()");
									UpdateManagerFactory.GetManager().UpdateExpenses();
								}
								if ((context & EXPENSEREPORTS) == EXPENSEREPORTS)
								{
									Utilities.WriteLine("Calling UpdateExpenseReports()");
									UpdateManagerFactory.GetManager().UpdateExpenseReports();
								}
                                if ((context & OFFERS) == OFFERS)
                                {
                                    Utilities.WriteLine("Calling UpdateOffers()");
                                    UpdateManagerFactory.GetManager().UpdateOffers();
                                }
                                if ((context & NOTIFICATIONS) == NOTIFICATIONS)
                                {
                                    Utilities.WriteLine("Calling UpdateNotifications()");
                                    UpdateManagerFactory.GetManager().UpdateNotifications();
                                }
                                if ((context & TAGS) == TAGS)
                                {
                                    Utilities.WriteLine("Calling UpdateTags()");
                                    UpdateManagerFactory.GetManager().UpdateTags();
                                }
                                if ((context & COUNTRIES) == COUNTRIES)
                                {
                                    Utilities.WriteLine("Calling UpdateCountries()");
                                    UpdateManagerFactory.GetManager().UpdateCountries();
                                }
                                if ((context & ORGANIZATIONS) == ORGANIZATIONS)
                                {
                                    Utilities.WriteLine("Calling UpdateOrganizations()");
                                    UpdateManagerFactory.GetManager().UpdateOrganizations();
                                }
                                if ((context & OPTIONALSERVICESLICENSES) == OPTIONALSERVICESLICENSES)
                                {
                                    Utilities.WriteLine("Calling UpdateOptionalServicesLicenses()");
                                    UpdateManagerFactory.GetManager().UpdateOptionalServicesLicenses();
                                }
                                if ((context & CARDTRANSACTIONS) == CARDTRANSACTIONS)
                                {
                                    Utilities.WriteLine("Calling UpdateCardTransactions()");
                                    UpdateManagerFactory.GetManager().UpdateCardTransactions();
                                }
								if ((context & CUSTOMFIELDSCRIPTS) == CUSTOMFIELDSCRIPTS)
								{
									Utilities.WriteLine("Calling UpdateCustomFieldScripts()");
									UpdateManagerFactory.GetManager().UpdateCustomFieldScripts();
								}
                                if ((context & CLIENTAPPLICATION) == CLIENTAPPLICATION)
                                {
                                    Utilities.WriteLine("Calling UpdateClientApplication()");
                                    UpdateManagerFactory.GetManager().UpdateClientApplication();
                                }
                            }
						}

					}
					else
					{
						isFirstRun = false;
					}

				}
				catch(Exception exp)
				{
					// Any exception from claiming or dispatch is logged, and the loop continues
					// with its next iteration; _ongoingUploads is left as it is.
					Utilities.WriteLine(exp.Message);

				}

                // The loop waits only when the queue is empty. A head item that is still partly
                // busy keeps hasWork true, so the loop polls it through the 2-second sleep
                // instead.
                bool hasWork = false;
                lock (_doQueueLock)
                {
                    if (_doQueue.Count > 0)
                    {
                        hasWork = true;
                    }
                }
                if (hasWork == false)
                {
                    Utilities.WriteLine("Updater has nothing to do so enter wait");
                    // Woken by any enqueue method or by Stop; after Stop, the while check then
                    // ends the loop.
                    _ev.WaitOne();
                }
			}


			Utilities.WriteLine("Stopping updater");

            // Unregistering only after the loop keeps the handlers attached through the last
            // dispatch the loop made.
            UploadManagerFactory.GetManager().RemoveUploadFinishedHandler(new EventHandler(this.HandleFinishedUpload));
            UpdateManagerFactory.GetManager().RemoveUpdateFinishedHandler(new EventHandler(this.HandleFinishedDownload));
        }


        #region Updates

        //Do Upload
        internal void DoUpload (int context)
		{
			// Validation runs inside the lock but before Enqueue. A rejected mask adds nothing to
			// the queue, and the throw also skips the Set below.
			lock (_doQueueLock)
			{
				// A mask with any of these four bits is rejected whole, even if its other bits are
				// valid; e.g. RECEIPTS | COUNTRIES (260) throws.
				if  (((context & COUNTRIES) == COUNTRIES) ||
				     ((context & ORGANIZATIONS) == ORGANIZATIONS) ||
				     ((context & CUSTOMFIELDSCRIPTS) == CUSTOMFIELDSCRIPTS) ||
				     ((context & CLIENTAPPLICATION) == CLIENTAPPLICATION))
				{
					throw new ArgumentException("COUNTRIES, ORGANIZATIONS, CUSTOMFIELDSCRIPTS and CLIENTAPPLICATION are not allowed in DoUpload");
				}
					// Items are not merged with earlier queued ones. Calling DoUpload(RECEIPTS)
					// twice queues two items, and the second can claim RECEIPTS only after the
					// first upload's completion has released it.
					QueueItem qi = new QueueItem() { UpdateTypValue = UpdateType.UPLOAD, ContextValue = context };
					_doQueue.Enqueue(qi);
			}

			// Set is called after the lock is released. If Run is busy rather than waiting, the
			// event stays signaled and only makes its next wait return at once.
			_ev.Set();

		}

		/// <summary>
		/// Queues a download of Updater.ALL, which is 17406 = STORES | RECEIPTS | EXPENSES |
		/// EXPENSEREPORTS | OFFERS | NOTIFICATIONS | TAGS | COUNTRIES | ORGANIZATIONS |
		/// CARDTRANSACTIONS. PERSON, CUSTOMFIELDSCRIPTS, CLIENTAPPLICATION and
		/// OPTIONALSERVICESLICENSES are not in it, so those need DoDownload(int).
		/// </summary>
		internal void DoDownload()
		{
			lock (_doQueueLock)
			{
				QueueItem qi = new QueueItem() { UpdateTypValue = UpdateType.DOWNLOAD, ContextValue = Updater.ALL };
				_doQueue.Enqueue(qi);
             

			}

			_ev.Set();
		}

        /// <summary>
        /// Queues a download for any mask the caller picks. Unlike DoUpload there is no bit check,
        /// so every kind listed in Run's download branch can be requested.
        /// </summary>
        public void DoDownload(int context)
        {
            lock (_doQueueLock)
            {
                QueueItem qi = new QueueItem() { UpdateTypValue = UpdateType.DOWNLOAD, ContextValue = context };
                _doQueue.Enqueue(qi);
            }

            _ev.Set();
        }

        /// <summary>
        /// Queues the same kind of item as DoDownload(int) and signals _ev the same way; it differs
        /// only in being internal.
        /// </summary>
        internal void DoDownloadInternal(int context)
        {
            lock (_doQueueLock)
            {
                QueueItem qi = new QueueItem() {UpdateTypValue = UpdateType.DOWNLOAD, ContextValue = context};
                _doQueue.Enqueue(qi);


            }

            _ev.Set();
        }


        /// <summary>
        /// Clears the in-flight set under the lock, then clears KeepAlive and sets _ev, so a Run
        /// blocked in WaitOne wakes, sees KeepAlive false and exits. Queued items are left in
        /// _doQueue.
        /// </summary>
        public void Stop ()
		{
			lock (_doQueueLock)
			{
				_ongoingUploads.Clear();
			}
			KeepAlive = false;
			_ev.Set();
		}

		//Events and handlers

		private void HandleFinishedUpload(Object sender, EventArgs ea)
		{
			// Takes _doQueueLock so its removal from _ongoingUploads cannot interleave with Run's
			// claiming. Arguments that are not UploadFinishedEventArgs are ignored without
			// logging.
			lock (_doQueueLock)
			{
				UploadFinishedEventArgs e = ea as UploadFinishedEventArgs;
				if (e != null)
				{

					// For receipts, expense reports and expense records, a failure may reissue the
					// upload while keeping the kind claimed. For the other kinds, a failure just
					// releases the kind so a queued item can claim it again.
					if (!e.Success)
					{
						switch (e.UploadType)
						{
							case UploadType.Receipts:
								{
									Utilities.WriteLine("Failed to upload receipts");
									// Pre-increment counts this failure before the test (see
									// _maxTries for a trace). A retry leaves RECEIPTS in
									// _ongoingUploads, so no queued item can claim receipts until
									// the retry's own completion arrives. The retry call is made
									// while the lock is held.
									if(++_receiptRetryCount < _maxTries)
									{
										UploadManagerFactory.GetManager().UploadReceipts();

									}
									else
									{
										// After the last allowed failure the kind is released, and
										// the counter keeps its value until a success resets it.
										_ongoingUploads.Remove(ContextType.RECEIPTS);
									}
								}
								break;
							case UploadType.ExpenseReports:
								{
									Utilities.WriteLine("Failed to upload expense reports");
									if (++_expenseReportRetryCount < _maxTries)
									{
										UploadManagerFactory.GetManager().UploadExpenseReports();

									}
									else
									{
										_ongoingUploads.Remove(ContextType.EXPENSEREPORTS);
									}
								}
								break;
							case UploadType.ExpenseRecords:
								{
									Utilities.WriteLine("Failed to upload expense records");
									if (++_expenseRecordRetryCount < _maxTries)
									{
										UploadManagerFactory.GetManager().UploadExpenseRecords();

									}
									else
									{
										_ongoingUploads.Remove(ContextType.EXPENSES);
									}
								}
								break;
							case UploadType.Stores:
								{
									Utilities.WriteLine("Failed to upload stores");
									_ongoingUploads.Remove(ContextType.STORES);
								}
								break;
							case UploadType.Person:
								{
									Utilities.WriteLine("Failed to upload person");
									_ongoingUploads.Remove(ContextType.PERSON);
								}
								break;
							case UploadType.Offers:
								{
									Utilities.WriteLine("Failed to upload offers");
									_ongoingUploads.Remove(ContextType.OFFERS);
								}
								break;
							case UploadType.Notifications:
								{
									Utilities.WriteLine("Failed to upload notifications");
									_ongoingUploads.Remove(ContextType.NOTIFICATIONS);
								}
								break;
							case UploadType.Tags:
								{
									Utilities.WriteLine("Failed to upload tags");
									_ongoingUploads.Remove(ContextType.TAGS);
								}
								break;
                            case UploadType.CardTransactions:
                                {
                                    Utilities.WriteLine("Failed to upload card transactions");
                                    _ongoingUploads.Remove(ContextType.CARDTRANSACTIONS);
                                }
                                break;
							// Upload types without a case leave _ongoingUploads unchanged.
							default:
								{
									break;
								}
						}

					}
					else
					{
						switch (e.UploadType)
						{
							case UploadType.Receipts:
								{
									
									Utilities.WriteLine("Finished uploading receipts");
									// A success resets the failure counter, so the next failure of
									// this kind counts from 0 again.
									_receiptRetryCount = 0;
									_ongoingUploads.Remove(ContextType.RECEIPTS);

								}
								break;
							case UploadType.ExpenseReports:
								{
									
									Utilities.WriteLine("Finished uploading expense reports");
									_expenseReportRetryCount = 0;
									_ongoingUploads.Remove(ContextType.EXPENSEREPORTS);
								}
								break;
							case UploadType.ExpenseRecords:
								{
									
									Utilities.WriteLine("Finished uploading expense records");
									_expenseRecordRetryCount = 0;
									_ongoingUploads.Remove(ContextType.EXPENSES);
								}
								break;
							case UploadType.Stores:
								{
									Utilities.WriteLine("Finished uploading stores");
									_ongoingUploads.Remove(ContextType.STORES);
								}
								break;
							case UploadType.Person:
								{
									Utilities.WriteLine("Finished uploading person");
									_ongoingUploads.Remove(ContextType.PERSON);
								}
								break;
							case UploadType.Offers:
								{
									Utilities.WriteLine("Finished uploading offers");
									_ongoingUploads.Remove(ContextType.OFFERS);
								}
								break;
							case UploadType.Notifications:
								{
									Utilities.WriteLine("Finished uploading notifications");
									_ongoingUploads.Remove(ContextType.NOTIFICATIONS);
								}
								break;
							case UploadType.Tags:
								{
									Utilities.WriteLine("Finished uploading tags");
									_ongoingUploads.Remove(ContextType.TAGS);
								}
								break;
                            case UploadType.CardTransactions:
                                {
                                    Utilities.WriteLine("Finished uploading card transactions");
                                    _ongoingUploads.Remove(ContextType.CARDTRANSACTIONS);
                                }
                                break;
							default:
								{
									break;
								}

						}
					}



				}
			}
		}

		/// <summary>
		/// Counterpart for downloads: success and failure both just release the kind, and no
		/// download is retried here. Unlike the upload handler, it logs when the arguments are not
		/// UpdateFinishedEventArgs.
		/// </summary>
		private void HandleFinishedDownload(Object sender, EventArgs ea)
		{
			lock (_doQueueLock)
			{
				UpdateFinishedEventArgs e = ea as UpdateFinishedEventArgs;
				if (e != null)
				{

					if (e.Success)
					{

						// Cases use BL.UpdateType because the nested UpdateType enum hides the
						// imported one inside this class.
						switch (e.UpdateType)
						{
							case BL.UpdateType.Receipts:
								{

									Utilities.WriteLine("Finished updating receipts");
									_ongoingUploads.Remove(ContextType.RECEIPTS);

								}
								break;
							case BL.UpdateType.ExpenseReports:
								{

									Utilities.WriteLine("Finished updating expense reports");
									_ongoingUploads.Remove(ContextType.EXPENSEREPORTS);
								}
								break;
							case BL.UpdateType.Expenses:
								{
									Utilities.WriteLine("Finished updating expenses");
									_ongoingUploads.Remove(ContextType.EXPENSES);
								}
								break;
							case BL.UpdateType.Stores:
								{
									Utilities.WriteLine("Finished updating stores");
									_ongoingUploads.Remove(ContextType.STORES);
								}
								break;
							case BL.UpdateType.Person:
								{
									Utilities.WriteLine("Finished updating person");
									_ongoingUploads.Remove(ContextType.PERSON);
								}
								break;
							case BL.UpdateType.Offers:
								{
									Utilities.WriteLine("Finished updating offers");
									_ongoingUploads.Remove(ContextType.OFFERS);
								}
								break;
							case BL.UpdateType.Notifications:
								{
									Utilities.WriteLine("Finished updating notifications");
									_ongoingUploads.Remove(ContextType.NOTIFICATIONS);
								}
								break;
							case BL.UpdateType.Tags:
								{
									Utilities.WriteLine("Finished updating tags");
									_ongoingUploads.Remove(ContextType.TAGS);
								}
								break;
							case BL.UpdateType.Countries:
								{
									Utilities.WriteLine("Finished updating countries");
									_ongoingUploads.Remove(ContextType.COUNTRIES);
								}
								break;
							case BL.UpdateType.Organizations:
								{
									Utilities.WriteLine("Finished updating organizations");
									_ongoingUploads.Remove(ContextType.ORGANIZATIONS);
								}
								break;
                            case BL.UpdateType.CardTransactions:
                                {
                                    Utilities.WriteLine("Finished updating card transactions");
                                    _ongoingUploads.Remove(ContextType.CARDTRANSACTIONS);
                                }
                                break;
							case BL.UpdateType.CustomFieldScripts:
							{
								Utilities.WriteLine("Finished updating custom field scripts");
								_ongoingUploads.Remove(ContextType.CUSTOMFIELDSCRIPTS);
							}
							break;
                            case BL.UpdateType.ClientApplication:
                                {
                                    Utilities.WriteLine("Finished updating client application");
                                    _ongoingUploads.Remove(ContextType.CLIENTAPPLICATION);
                                }
                                break;
							case BL.UpdateType.OptionalServicesLicenses:
								{
									Utilities.WriteLine("Finished updating OptionalServicesLicenses");
									_ongoingUploads.Remove(ContextType.OPTIONALSERVICESLICENSES);
								}
								break;
							default:
								{
									break;
								}
						}
					}
					else
					{
						// A failed download releases the kind just as a success does, so a later
						// item asking for the same kind can start a fresh attempt.
						switch (e.UpdateType)
						{
							case BL.UpdateType.Receipts:
								{
									Utilities.WriteLine("Failed to updating receipts");
									_ongoingUploads.Remove(ContextType.RECEIPTS);
								}
								break;
							case BL.UpdateType.ExpenseReports:
								{
									Utilities.WriteLine("Failed to updating expense reports");
									_ongoingUploads.Remove(ContextType.EXPENSEREPORTS);
								}
								break;
							case BL.UpdateType.Expenses:
								{
									Utilities.WriteLine("Failed to updating expenses");
									_ongoingUploads.Remove(ContextType.EXPENSES);
								}
								break;
							case BL.UpdateType.Stores:
								{
									Utilities.WriteLine("Failed to updating stores");
									_ongoingUploads.Remove(ContextType.STORES);
								}
								break;
							case BL.UpdateType.Person:
								{
									Utilities.WriteLine("Failed to updating person");
									_ongoingUploads.Remove(ContextType.PERSON);
								}
								break;
							case BL.UpdateType.Offers:
								{
									Utilities.WriteLine("Failed to updating offers");
									_ongoingUploads.Remove(ContextType.OFFERS);
								}
								break;
							case BL.UpdateType.Notifications:
								{
									Utilities.WriteLine("Failed to updating notifications");
									_ongoingUploads.Remove(ContextType.NOTIFICATIONS);
								}
								break;
							case BL.UpdateType.Tags:
								{
									Utilities.WriteLine("Failed to updating tags");
									_ongoingUploads.Remove(ContextType.TAGS);
								}
								break;
							case BL.UpdateType.Countries:
								{
									Utilities.WriteLine("Failed to updating countries");
									_ongoingUploads.Remove(ContextType.COUNTRIES);
								}
								break;
							case BL.UpdateType.Organizations:
								{
									Utilities.WriteLine("Failed to updating organizations");
									_ongoingUploads.Remove(ContextType.ORGANIZATIONS);
									}
								break;
                            case BL.UpdateType.CardTransactions:
                                {
                                    Utilities.WriteLine("Failed to updating card transactions");
                                    _ongoingUploads.Remove(ContextType.CARDTRANSACTIONS);
                                }
                                break;
							case BL.UpdateType.CustomFieldScripts:
							{
								Utilities.WriteLine("Failed to updating custom field scripts");
								_ongoingUploads.Remove(ContextType.CUSTOMFIELDSCRIPTS);
							}
							break;
                            case BL.UpdateType.ClientApplication:
                                {
                                    Utilities.WriteLine("Failed to updating client application");
                                    _ongoingUploads.Remove(ContextType.CLIENTAPPLICATION);
                                }
                                break;
							case BL.UpdateType.OptionalServicesLicenses:
								{
									Utilities.WriteLine("Failed updating OptionalServicesLicenses");
									_ongoingUploads.Remove(ContextType.OPTIONALSERVICESLICENSES);
								}
								break;
							default:
								{
									break;
								}
						}
					}
				}
				else
				{
					Utilities.WriteLine("Alert!!! No argument supplied in HandleFinishedDownload");
				}
			}
		}

        #endregion

        /// <summary>
        /// Direction of a queued item; NONE is only Run's starting value for an iteration in which
        /// nothing is claimed.
        /// </summary>
        protected enum UpdateType

		{
			NONE,
			UPLOAD,
			DOWNLOAD
		}

		/// <summary>
		/// Keys for _ongoingUploads, one per kind Run can claim. The ordinal values are unrelated
		/// to the bit constants; each claim block maps its bit to its key by hand.
		/// </summary>
		protected enum ContextType
		{
			RECEIPTS,
			STORES,
			PERSON,
			EXPENSEREPORTS,
			EXPENSES,
			OFFERS,
			NOTIFICATIONS,
			TAGS,
			COUNTRIES,
			ORGANIZATIONS,
			CARDTRANSACTIONS,
			CUSTOMFIELDSCRIPTS,
            CLIENTAPPLICATION,
			OPTIONALSERVICESLICENSES
		}

		/// <summary>
		/// One queued request: a direction and a mask. Run changes ContextValue in place while the
		/// item is still queued, so it is only touched under _doQueueLock.
		/// </summary>
		protected class QueueItem
		{
			protected UpdateType _updateType;
			protected int _contextValue;

			public UpdateType UpdateTypValue
			{
				get { return _updateType; }
				set { _updateType = value; }
			}

			public int ContextValue
			{
				get { return _contextValue; }
				set { _contextValue = value; }
			}
		}
	}
}
