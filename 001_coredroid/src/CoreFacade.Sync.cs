/*
 * Keeps a queue of upload and download steps for the sync layer and starts them one at a time, and
 * merges finished uploads back into the in-memory lists for receipts, notifications, offers and
 * stores. Public Sync overloads turn an update type into queue items and end each batch with a NOP
 * marker; DoSync takes items off the shared _syncQueue under its lock, tracking the running one in
 * _onGoingSyncItem and _workInProgress. The IsSynchronizing and IsUploading queries read the same
 * queue and current item. The methods that save an expense report transaction write every new,
 * changed and moved expense, then queue the report and record uploads. A helper also checks the
 * app's store listing for a newer version.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.DAL;
using com.torrolix.mobile.core.SAL;

namespace com.torrolix.mobile.core
{
    public partial class CoreFacade
	{
		#region private functions

		/// <summary>
		/// Handles an upload-finished event by its UploadType, merging the uploaded objects into
		/// the matching in-memory list while that list's lock is held. The Receipts and
		/// ExpenseRecords branches also end a pending sync-all wait.
		/// </summary>
		private void HandleFinishedUploadInternal(EventArgs ea)
		{
			// Direct cast, so any other EventArgs type throws InvalidCastException.
			UploadFinishedEventArgs args = (UploadFinishedEventArgs)ea;
			if (args.UploadType == UploadType.Receipts)
			{
				LockReceipts();
				try
				{
					bool orderRecent = false;
					if (args.AffectedIdentifiers != null)
					{
						// Walks the identifiers from the end so that RemoveAt(i) below does not
						// shift entries that are still to be visited.
						for (int i = args.AffectedIdentifiers.Count - 1; i >= 0; i--)
						{
							Receipt receipt = ReceiptManagerFactory.GetManager().GetReceipt(args.AffectedIdentifiers[i]);
							if (receipt != null)
							{
								// While an expense report transaction is open, the transaction's
								// copy of the receipt's expense is refreshed from the stored
								// receipt.
								if (ExpenseReportTransaction.InTransaction && receipt.ExpenseRecord != null)
								{
									ExpenseReportTransaction.AddOrUpdateExpense(receipt.ExpenseRecord, receipt, false, false);
								}

								// When no older receipt exists and Person.ReceiptCount is above
								// GetReceiptCount(), the receipt and its expense record are
								// deleted from storage and from the in-memory list. Its identifier
								// is then dropped from args, so the merge below skips it.
								if (!DataManager.OlderReceiptExist(receipt) && Person.ReceiptCount > GetReceiptCount())
								{
									if (receipt.ExpenseRecord != null)
										DataManager.DeleteExpenseRecord(receipt.ExpenseRecord);
									DataManager.DeleteItem(receipt);

									RemoveReceipt(receipt.Id);
									args.AffectedIdentifiers.RemoveAt(i);
								}
								else
								{
									// Overwritten for each receipt that reaches this branch.
									// Because the loop runs backwards, the value kept comes from
									// the lowest-index receipt that was reordered.
									orderRecent = ReorderReceipt(receipt);
								}
							}
						}
					}

					// The generic merge runs only when the last reorder returned false. In search
					// mode the local search list is merged as well as the main list.
					if (!orderRecent)
					{
						if (InSearchMode)
						{
							HandleObjectsUploaded(ref _receiptsLocal, _receiptsLocker, GetReceipts, GetReceipt, new ReceiptComparer(), args);
						}
						HandleObjectsUploaded(ref _receipts, _receiptsLocker, GetReceipts, GetReceipt, new ReceiptComparer(), args);
					}
				}
				finally
				{
					ReleaseReceipts();
				}

				// Wakes a caller that waits on _syncAllEvent and clears the flag, so each sync-all
				// round is signalled once.
				if (_syncAllInProgress)
				{
					_syncAllEvent.Set();
					_syncAllInProgress = false;
				}
			}
			else if (args.UploadType == UploadType.Notifications)
			{
				// Notifications, offers and stores merge the same way as receipts, each under its
				// own lock, with nothing to delete or reorder.
				LockNotifications();
				try
				{
					HandleObjectsUploaded(ref _notifications, _notificationsLocker, GetNotifications, GetNotification, new NotificationComparer(), args);
				}
				finally
				{
					ReleaseNotifications();
				}
			}
			else if (args.UploadType == UploadType.Offers)
			{
				LockOffers();
				try
				{
					HandleObjectsUploaded(ref _offers, _offersLocker, GetOffers, GetOffer, new OfferComparer(), args);
				}
				finally
				{
					ReleaseOffers();
				}
			}
			else if (args.UploadType == UploadType.Stores)
			{
				LockStores();
				try
				{
					HandleObjectsUploaded(ref _stores, _storesLocker, GetStores, GetStore, new StoreComparer(), args);
				}
				finally
				{
					ReleaseStores();
				}
			}
			else if (args.UploadType == UploadType.ExpenseRecords)
			{

				// Expense records are stored elsewhere, so only an open transaction is refreshed.
				// Identifiers with no stored record are skipped, and the receipt argument is
				// passed as null.
				if (ExpenseReportTransaction.InTransaction && args.AffectedIdentifiers != null)
				{
					for (int i = args.AffectedIdentifiers.Count - 1; i >= 0; i--)
					{
						ExpenseRecord record = ExpenseManagerFactory.GetManager().GetExpenseRecord(args.AffectedIdentifiers[i]);
						if (record != null && ExpenseReportTransaction.InTransaction)
						{
							ExpenseReportTransaction.AddOrUpdateExpense(record, null, false, true);
						}
					}
				}

				// Expense record uploads also end a pending sync-all wait.
				if (_syncAllInProgress)
				{
					_syncAllEvent.Set();
					_syncAllInProgress = false;
				}
			}
			else if (args.UploadType == UploadType.ExpenseReports)
			{
				if (ExpenseReportTransaction.InTransaction && args.AffectedIdentifiers != null)
				{
					for (int i = args.AffectedIdentifiers.Count - 1; i >= 0; i--)
					{
						// Only the report that the open transaction holds is reloaded. Other
						// uploaded report identifiers are ignored here.
						if (args.AffectedIdentifiers[i] == ExpenseReportTransaction.Report.Identifier)
						{
							ExpenseReport report = ExpenseManagerFactory.GetManager().GetExpenseReport(args.AffectedIdentifiers[i]);
							if (report != null)
							{
								ExpenseReportTransaction.Report = report;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Maps a raw number back to an UpdateType. Any unlisted value, including the
		/// ExpenseReportAndExpenses variants, falls back to Person.
		/// </summary>
		private UpdateType GetUpdateType(int type)
		{
			switch (type)
			{
				case (int)UpdateType.Person:
					return UpdateType.Person;

				case (int)UpdateType.Stores:
					return UpdateType.Stores;

				case (int)UpdateType.Receipts:
					return UpdateType.Receipts;

				case (int)UpdateType.Expenses:
					return UpdateType.Expenses;

				case (int)UpdateType.ExpenseReports:
					return UpdateType.ExpenseReports;

				case (int)UpdateType.Offers:
					return UpdateType.Offers;

				case (int)UpdateType.Notifications:
					return UpdateType.Notifications;

				case (int)UpdateType.Tags:
					return UpdateType.Tags;

				case (int)UpdateType.Countries:
					return UpdateType.Countries;

				case (int)UpdateType.Organizations:
					return UpdateType.Organizations;

				case (int)UpdateType.OptionalServicesLicenses:
					return UpdateType.OptionalServicesLicenses;

				case (int)UpdateType.CardTransactions:
					return UpdateType.CardTransactions;

				case (int)UpdateType.CustomFieldScripts:
					return UpdateType.CustomFieldScripts;

                case (int)UpdateType.ClientApplication:
                    return UpdateType.ClientApplication;

                default:
					return UpdateType.Person;
			}
		}

		/// <summary>
		/// Starts the next queued step under the _syncQueue lock. It returns true when work is
		/// already running or a real item was started, and false when the queue is empty or a NOP
		/// was consumed.
		/// </summary>
		private bool DoSync()
		{
			lock (_syncQueue)
			{
				// Only one step runs at a time. Repeat calls while _workInProgress is set start
				// nothing.
				if (_workInProgress)
					return true;

				if (_syncQueue.Count > 0)
				{
					_workInProgress = true;
					var item = _syncQueue.Dequeue();
					// A NOP marks the end of a batch. If items follow it, the next one is started
					// without being recorded in _onGoingSyncItem, and the method still returns
					// false.
					if (item.Direction == SyncQueueItemDirection.NOP)
					{
						if (_syncQueue.Count > 0)
						{
							item = _syncQueue.Dequeue();
							if (item.Direction != SyncQueueItemDirection.NOP)
							{
								if (item.Direction == SyncQueueItemDirection.UP)
								{
									Utilities.WriteLine("----------------------> CoreFacade::DoSync.DoUpload( {0} )", GetContextType(item.Type));
									Utilities.DoUpload(item.Type);
								}
								else
								{
									Utilities.WriteLine("----------------------> CoreFacade::DoSync.DoDownload( {0} )", GetContextType(item.Type));
									Utilities.DoDownload(item.Type);
								}
							}
						}
						else
						{
							// A NOP with nothing after it closes the batch and clears the running
							// state, so IsSynchronizing(type) and IsUploading stop reporting it.
							_onGoingSyncItem = null;
							_workInProgress = false;
						}
						return false;
					}
					else
					{
						// Recorded so that IsSynchronizing(type) and IsUploading can see which
						// step is in flight.
						_onGoingSyncItem = item;

						if ( item.Direction == SyncQueueItemDirection.UP )
						{
							Utilities.WriteLine("----------------------> CoreFacade::DoSync.DoUpload( {0} )", GetContextType(item.Type));
							Utilities.DoUpload(item.Type);
						}
						else
						{
							Utilities.WriteLine("----------------------> CoreFacade::DoSync.DoDownload( {0} )", GetContextType(item.Type));
							Utilities.DoDownload(item.Type);
						}
					}
					return true;
				}
				else
					return false;
			}
		}

		/// <summary>
		/// Gives a readable name for a type number, used only in the log lines here. Unlisted
		/// numbers give "UNKNOWN".
		/// </summary>
		public string GetContextType(int type)
		{
			if (type == (int)UpdateType.Countries)
				return "COUNTRIES";
			else if (type == (int)UpdateType.ExpenseReports)
				return "EXPENSEREPORTS";
			else if (type == (int)UpdateType.Expenses)
				return "EXPENSES";
			else if (type == (int)UpdateType.Notifications)
				return "NOTIFICATIONS";
			else if (type == (int)UpdateType.Offers)
				return "OFFERS";
			else if (type == (int)UpdateType.Organizations)
				return "ORGANIZATIONS";
			else if (type == (int)UpdateType.OptionalServicesLicenses)
				return "OPTIONALSERVICESLICENSES";
			else if (type == (int)UpdateType.Person)
				return "PERSON";
			else if (type == (int)UpdateType.Receipts)
				return "RECEIPTS";
			else if (type == (int)UpdateType.Stores)
				return "STORES";
			else if (type == (int)UpdateType.Tags)
				return "TAGS";
			else if (type == (int)UpdateType.ExpenseReportAndExpenses)
				return "EXPENSEREPORT_AND_EXPENSES";
			else if (type == (int)UpdateType.ExpenseReportAndExpenses_DOWN)
				return "EXPENSEREPORT_AND_EXPENSES_DOWN";
			else if (type == (int)UpdateType.ExpenseReportAndExpenses_UP)
				return "EXPENSEREPORT_AND_EXPENSES_UP";
			else if (type == (int)UpdateType.CardTransactions)
				return "CARDTRANSACTIONS";
			else if (type == (int)UpdateType.CustomFieldScripts)
				return "CUSTOMFIELDSCRIPTS";
			else if (type == (int)UpdateType.ClientApplication)
				return "CLIENTAPPLICATION";

			return "UNKNOWN";
		}

		#endregion private functions

		#region public functions

		/// <summary>
		/// Queues steps for every type without starting them, then appends a single NOP and calls
		/// DoSync once for the whole batch. needProcessing becomes true if any type queued work,
		/// and every type is still queued either way.
		/// </summary>
		public void Sync(int[] types)
		{
			bool needProcessing = false;

			foreach (int type in types)
			{
				if (!needProcessing)
				{
					needProcessing = Sync(type, false);
				}
				else
				{
					Sync(type, false);
				}
			}

			if (needProcessing)
			{
				// Nothing is appended or started when no type produced queue items, for example an
				// empty array.
				_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));
				DoSync();
			}
		}

		public void Sync(params UpdateType[] types) => Sync(Array.ConvertAll(types, t => (int)t));

		public bool Sync(UpdateType type, bool doSync = true) => Sync((int)type, doSync);

		/// <summary>
		/// Queues the upload and download steps for one type under the queue lock. It returns
		/// whether anything was queued; an unhandled type queues nothing and returns false. With
		/// doSync true it also appends the closing NOP and starts processing. For example,
		/// Sync(UpdateType.Tags) queues DOWN Tags, then a NOP, then calls DoSync.
		/// </summary>
		public bool Sync(int type, bool doSync = true)
		{
			bool needProcessing = false;

			lock (_syncQueue)
            {
				Utilities.WriteLine("----------------------> CoreFacade::Sync( {0} )", GetContextType(type));
				switch (type)
				{
					case (int)UpdateType.Person:
						{
							needProcessing = true;

							_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, (int)UploadType.Person));
							_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.DOWN, (int)UpdateType.Organizations));
							_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.DOWN, (int)UpdateType.OptionalServicesLicenses));
							_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.DOWN, (int)UpdateType.Person));
						}
						break;

					case (int)UpdateType.Receipts:
					case (int)UpdateType.Stores:
					case (int)UpdateType.Tags:
					case (int)UpdateType.Offers:
					case (int)UpdateType.Notifications:
					case (int)UpdateType.Countries:
					case (int)UpdateType.Organizations:
					case (int)UpdateType.CardTransactions:
					case (int)UpdateType.CustomFieldScripts:
					case (int)UpdateType.ClientApplication:
						// Notifications and card transactions push local changes up before
						// pulling. The other listed types are download-only.
						if ( type == (int)UpdateType.Notifications || type == (int)UpdateType.CardTransactions )
						{
							_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, type));
							needProcessing = true;
						}

						{
							_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.DOWN, type));
							needProcessing = true;
						}
						break;

					case (int)UpdateType.ExpenseReports:
						{
							_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, (int)UploadType.ExpenseReports));
							_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.DOWN, (int)UpdateType.ExpenseReports));

							needProcessing = true;
						}
						break;

					case (int)UpdateType.Expenses:
						{
							_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, (int)UploadType.ExpenseRecords));
							_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.DOWN, (int)UpdateType.Expenses));

							needProcessing = true;
						}
						break;

					case (int)UpdateType.ExpenseReportAndExpenses_UP:
						{
							_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, (int)UploadType.ExpenseReports));
							_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, (int)UploadType.ExpenseRecords));

							needProcessing = true;
						}
						break;

					// Uploads reports then records, with NOP markers separating the report
					// download and the expense download into their own steps.
					case (int)UpdateType.ExpenseReportAndExpenses:
						{
							needProcessing = true;

							_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, (int)UploadType.ExpenseReports));
							_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, (int)UploadType.ExpenseRecords));

							_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));

							_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.DOWN, (int)UpdateType.ExpenseReports));

							_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));

							_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.DOWN, (int)UpdateType.Expenses));
						}
						break;

					case (int)UpdateType.ExpenseReportAndExpenses_DOWN:
						{
							_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.DOWN, (int)UpdateType.ExpenseReports));
							_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.DOWN, (int)UpdateType.Expenses));

							needProcessing = true;
						}
						break;
				}

				// When called from Sync(int[]), doSync is false, so the batch gets one shared NOP
				// there instead of one per type.
				if (doSync && needProcessing)
				{
					_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));
					DoSync();
				}
            }

			return needProcessing;
		}

		public bool IsSynchronizing(UpdateType type) => IsSynchronizing((int)type);

		/// <summary>
		/// True when any given type equals the Type of the item that DoSync recorded as running.
		/// Returns false when no item is recorded or when the array is empty.
		/// </summary>
		public bool IsSynchronizing(params int[] types)
		{
			lock (_syncQueue)
			{
				bool matchFound = false;

				for (int i = 0; i < types.Length && !matchFound; i++)
				{
					Utilities.WriteLine("Testing if type {0} matches ongoing type {1}", types[i], _onGoingSyncItem?.Type);
					matchFound = _onGoingSyncItem?.Type == types[i] ? true : false;
				}

				return matchFound;
			}
		}

		/// <summary>
		/// True when the running item or any still-queued item is an upload. Downloads alone give
		/// false.
		/// </summary>
		public bool IsUploading()
		{
			lock (_syncQueue)
			{
				if (_syncQueue.Count > 0 || _onGoingSyncItem != null)
				{
					if (_onGoingSyncItem != null && _onGoingSyncItem.Direction == SyncQueueItemDirection.UP)
					{
						return true;
					}

					foreach (var item in _syncQueue)
					{
						if (item.Direction == SyncQueueItemDirection.UP)
						{
							return true;
						}
					}
				}

				return false;
			}
		}

		/// <summary>
		/// Looks only at queued items, so it turns false once the last item is dequeued, even while
		/// that item still runs.
		/// </summary>
		public bool IsSynchronizing()
		{
			lock (_syncQueue)
			{
				if (_syncQueue.Count > 0)
					return true;

				return false;
			}
		}

		/// <summary>
		/// IsLocked, IsUpdating and GetChangedItemsCount pass straight through to the upload
		/// manager, update manager and data manager.
		/// </summary>
		public bool IsLocked(int identifier, UploadType type)
		{
			return UploadManager.IsLocked(identifier, type);
		}

		public bool IsUpdating()
		{
			return UpdateManagerFactory.GetManager().IsUpdating();
		}

		public int GetChangedItemsCount()
		{
			int count = DataManager.GetChangedItemsCount();
			return count;
		}
		#endregion public functions

		#region ExpenseReportTransaction

		/// <summary>
		/// Polls on a pool thread, without delay, until the queue is empty and _syncTypeInProgress
		/// is false. It then waits another 500 ms and completes with 1.
		/// </summary>
		public async Task<int> LoadingExpenseReportsAsync()
		{
			var tcs = new TaskCompletionSource<int>();
			await Task.Run(() =>
			{
				do
				{
				} while (IsSynchronizing() || _syncTypeInProgress);
				Thread.Sleep(500);
				tcs.SetResult(1);
			});
			return await tcs.Task;
		}

		public void InitExpenseReportTransaction(int id, bool keepNewInMemory, bool keepUpdatedInMemory = false)
		{
            ExpenseReportTransaction.Init(id, keepNewInMemory, keepUpdatedInMemory);
        }

		/// <summary>
		/// Each async Init wrapper runs the matching synchronous Init on a pool thread and
		/// completes with 1 when it returns.
		/// </summary>
		public async Task<int> InitExpenseReportTransactionAsync(int id, bool keepNewInMemory, bool keepUpdatedInMemory = false)
		{
			var tcs = new TaskCompletionSource<int>();
			await Task.Run(() =>
			{
				ExpenseReportTransaction.Init(id, keepNewInMemory, keepUpdatedInMemory);

				tcs.SetResult(1);
			});
			return await tcs.Task;
		}

		public void InitExpenseReportTransaction(string id, bool keepNewInMemory, bool keepUpdatedInMemory = false)
		{
			ExpenseReportTransaction.Init(id, keepNewInMemory, keepUpdatedInMemory);
		}

		public async Task<int> InitExpenseReportTransactionAsync(string id, bool keepNewInMemory, bool keepUpdatedInMemory = false)
		{
			var tcs = new TaskCompletionSource<int>();
			await Task.Run(() =>
			{
				ExpenseReportTransaction.Init(id, keepNewInMemory, keepUpdatedInMemory);

				tcs.SetResult(1);
			});
			return await tcs.Task;
		}

		public void InitExpenseReportTransaction(ExpenseReport report, bool keepNewInMemory, bool keepUpdatedInMemory = false)
        {
            ExpenseReportTransaction.Init(report, keepNewInMemory, keepUpdatedInMemory);
        }

        public async Task<int> InitExpenseReportTransactionAsync(ExpenseReport report, bool keepNewInMemory, bool keepUpdatedInMemory = false)
		{
			var tcs = new TaskCompletionSource<int>();
			await Task.Run(() =>
			{
				ExpenseReportTransaction.Init(report, keepNewInMemory, keepUpdatedInMemory);

				tcs.SetResult(1);
			});
			return await tcs.Task;
		}

		/// <summary>
		/// Creates a transaction for a new report. Unless keepNewInMemory is set, the report is
		/// stored at once with Identifier 0 and a report upload is started in the background
		/// without waiting for it. Returns the id from Init.
		/// </summary>
		public string InitExpenseReportTransaction(string organizationId, string name, bool keepNewInMemory, bool keepUpdatedInMemory = false)
		{
			var tcs = new TaskCompletionSource<bool>();
			string id = ExpenseReportTransaction.Init(organizationId, name, keepNewInMemory, keepUpdatedInMemory);

			if (!keepNewInMemory)
			{
				ExpenseReportTransaction.Report.Identifier = 0;
				ExpenseManagerFactory.GetManager().AddExpenseReport(ExpenseReportTransaction.Report);
				Task.Run(async () => await UploadManager.UploadExpenseReports());
			}

			return id;
		}

		/// <summary>
		/// Same as the synchronous version, except that Init runs on a pool thread and the report
		/// upload is awaited before the id is returned.
		/// </summary>
		public async Task<string> InitExpenseReportTransactionAsync(string organizationId, string name, bool keepNewInMemory, bool keepUpdatedInMemory = false)
		{
			var tcs = new TaskCompletionSource<string>();
			await Task.Run(() =>
			{
				string id = ExpenseReportTransaction.Init(organizationId, name, keepNewInMemory, keepUpdatedInMemory);
				tcs.SetResult(id);
			});

			if (!keepNewInMemory)
			{
				ExpenseReportTransaction.Report.Identifier = 0;
				ExpenseManagerFactory.GetManager().AddExpenseReport(ExpenseReportTransaction.Report);
				await UploadManager.UploadExpenseReports();
			}

			return await tcs.Task;
		}

		/// <summary>
		/// Writes every pending change of a transaction to storage in a fixed order: report,
		/// excluded expenses, included expenses, then moved expenses. With doUpload set it queues
		/// the uploads afterwards. prepareContentBeforeSaving is applied to receipt content before
		/// each non-receipt add or update, and saveProcessCallback reports progress.
		/// </summary>
		public void SaveExpenseReportTransaction(ExpenseReportTransaction transaction, bool doUpload = true, Action<Content> prepareContentBeforeSaving = null, Action<int, int> saveProcessCallback = null)
		{
			int current = 0;
			int total = 0;

			// MovedExpenses is not part of this check.
			if (transaction == null || transaction.ExcludedExpenses == null || transaction.IncludedExpenses == null)
			{
				throw new ArgumentNullException();
			}

			// A new report is stored with Identifier 0; otherwise the existing report is updated.
			if (transaction.NewReport)
			{
				transaction.Report.Identifier = 0;
				Instance.AddExpenseReport(transaction.Report, false);
			}
			else
			{
				Instance.UpdateExpenseReport(transaction.Report, false);
			}

			// The total is counted before any save so progress has a fixed denominator. For
			// example, 2 in-memory excluded, 1 dirty included and 1 moved gives total 4, and the
			// callback receives 0/4, then 1/4 up to 4/4.
			if (saveProcessCallback != null)
			{
				for (int i = 0; i < transaction.ExcludedExpenses.Size(); i++)
				{
					ExpenseContainer container = transaction.ExcludedExpenses.GetContainer(i);
					if (container.InMemory || container.Dirty)
					{
						total++;
					}
				}

				for (int i = 0; i < transaction.IncludedExpenses.Size(); i++)
				{
					ExpenseContainer container = transaction.IncludedExpenses.GetContainer(i);
					if (container.InMemory || container.Dirty)
					{
						total++;
					}
				}

				for (int i = 0; i < transaction.MovedExpenses.Size(); i++)
				{
					if (transaction.MovedExpenses.GetContainer(i) != null)
					{
						total++;
					}
				}

				saveProcessCallback(current, total);
			}

			for (int i = 0; i < transaction.ExcludedExpenses.Size(); i++)
			{
				ExpenseContainer container = transaction.ExcludedExpenses.GetContainer(i);
				// In-memory containers have never been stored, so their ids are cleared and they
				// are added as new rows. Dirty ones are updated in place.
				if (container.InMemory)
				{
					container.Record.Id = null;
					container.Record.Identifier = 0;
					container.Record.Verification.Id = null;

					// A receipt-verified expense with a receipt attached is saved by adding the
					// receipt. Every other expense is saved as a bare expense record.
					if (container.Record.Verification.ClassType == VerificationType.RECEIPT && container.Receipt != null)
					{
						container.Receipt.Id = null;
						container.Receipt.Identifier = 0;
						Instance.AddReceipt(container.Receipt, true, false, false);

						if (saveProcessCallback != null)
						{
							saveProcessCallback(++current, total);
						}
					}
					else
					{
						PrepareReceiptVerificationContentBeforeSaving(container.Record, prepareContentBeforeSaving);
						Instance.AddExpenseRecordInternal(container.Record, false);

						if (saveProcessCallback != null)
						{
							saveProcessCallback(++current, total);
						}

						// Content data is released after each save, once the callback has run.
						ResetReceiptVerificationContentAfterSaving(container.Record);
					}

					// Cleared after saving, so a second save of the same transaction updates
					// instead of adding again.
					container.InMemory = false;
				}
				else if (container.Dirty)
				{
					if (container.Record.Verification.ClassType == VerificationType.RECEIPT && container.Receipt != null)
					{
						Instance.UpdateReceipt(container.Receipt, false, false);

						if (saveProcessCallback != null)
						{
							saveProcessCallback(++current, total);
						}
					}
					else
					{
						PrepareReceiptVerificationContentBeforeSaving(container.Record, prepareContentBeforeSaving);
						Instance.UpdateExpenseRecordInternal(container.Record, false);

						if (saveProcessCallback != null)
						{
							saveProcessCallback(++current, total);
						}

						ResetReceiptVerificationContentAfterSaving(container.Record);
					}
				}
			}

			// Included expenses follow exactly the same add or update rules as excluded ones.
			for (int j = 0; j < transaction.IncludedExpenses.Size(); j++)
			{
				ExpenseContainer container = transaction.IncludedExpenses.GetContainer(j);
				if (container.InMemory)
				{
					container.Record.Id = null;
					container.Record.Identifier = 0;
					container.Record.Verification.Id = null;

					if (container.Record.Verification.ClassType == VerificationType.RECEIPT && container.Receipt != null)
					{
						container.Receipt.Id = null;
						container.Receipt.Identifier = 0;
						Instance.AddReceipt(container.Receipt, true, false, false);

						if (saveProcessCallback != null)
						{
							saveProcessCallback(++current, total);
						}
					}
					else
					{
						PrepareReceiptVerificationContentBeforeSaving(container.Record, prepareContentBeforeSaving);
						Instance.AddExpenseRecordInternal(container.Record, false);

						if (saveProcessCallback != null)
						{
							saveProcessCallback(++current, total);
						}

						ResetReceiptVerificationContentAfterSaving(container.Record);
					}

					container.InMemory = false;
				}
				else if (container.Dirty)
				{
					if (container.Record.Verification.ClassType == VerificationType.RECEIPT && container.Receipt != null)
					{
						Instance.UpdateReceipt(container.Receipt, false, false);

						if (saveProcessCallback != null)
						{
							saveProcessCallback(++current, total);
						}
					}
					else
					{
						PrepareReceiptVerificationContentBeforeSaving(container.Record, prepareContentBeforeSaving);
						Instance.UpdateExpenseRecordInternal(container.Record, false);

						if (saveProcessCallback != null)
						{
							saveProcessCallback(++current, total);
						}

						ResetReceiptVerificationContentAfterSaving(container.Record);
					}
				}
			}

			// Moved containers are always updated, never added, and skip the content prepare and
			// reset steps.
			for (int j = 0; j < transaction.MovedExpenses.Size(); j++)
			{
				ExpenseContainer container = transaction.MovedExpenses.GetContainer(j);
				if (container != null)
				{
					if (container.Record.Verification.ClassType == VerificationType.RECEIPT && container.Receipt != null)
					{
						Instance.UpdateReceipt(container.Receipt, false, false);

						if (saveProcessCallback != null)
						{
							saveProcessCallback(++current, total);
						}
					}
					else
					{
						Instance.UpdateExpenseRecordInternal(container.Record, false);

						if (saveProcessCallback != null)
						{
							saveProcessCallback(++current, total);
						}
					}
				}
			}

			// Reports are queued before records, each followed by a NOP. DoSync is called while
			// the lock is still held, and it takes the same lock on the same thread.
			if (doUpload)
			{
				lock (_syncQueue)
				{
					_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, (int)UploadType.ExpenseReports));
					_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));
					_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, (int)UploadType.ExpenseRecords));
					_syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));
					DoSync();
				}
			}
		}

		// Delegate to prepare the receipt upload content, if required before saving to database.
		// This is the responsibility of the control who has created the expense.
		internal void PrepareReceiptVerificationContentBeforeSaving(ExpenseRecord record, Action<Content> prepareContentBeforeSaving)
		{
			// Runs only when a delegate, a receipt verification and its content list are all
			// present.
			if (prepareContentBeforeSaving != null && record.ReceiptVerification != null && record.ReceiptVerification.Content != null)
			{
				foreach (var content in record.ReceiptVerification.Content)
				{
					prepareContentBeforeSaving(content);
				}
			}
		}

		// Delegate to reset the receipt upload content after saving to database.
		// This is the responsibility of the control who has created the expense.
		internal void ResetReceiptVerificationContentAfterSaving(ExpenseRecord record)
		{
			// Sets Data to null on every content item, whether or not the prepare delegate touched
			// it.
			if (record.ReceiptVerification != null && record.ReceiptVerification.Content != null)
			{
				foreach (var content in record.ReceiptVerification.Content)
				{
					content.Data = null;
				}
			}
		}

		/// <summary>
		/// Returns true only when the server copy of the record is newer than the local one. In
		/// that case the server copy is saved locally and Synchronized is raised with its
		/// identifier. Any exception, or no network, gives false.
		/// </summary>
		public async Task<bool> IsRecordOld(ExpenseRecord record)
		{
			var old = false;
			try
			{
				if (HasNetwork())
				{
					RemoteParser<ExpenseRecord, ExpenseRecordList> parser = new RemoteParser<ExpenseRecord, ExpenseRecordList>(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
					var serverExpense = await GetRemoteExpenseRecord(record.Id);
					if (serverExpense != null && serverExpense.LastUpdated > record.LastUpdated)
					{
						DataManager.SaveExpenseRecord(serverExpense);
						Synchronized?.Invoke(this, new UpdateFinishedEventArgs(UpdateType.Person | UpdateType.Receipts, true, 1, new List<int>()
						{
							serverExpense.Identifier
						}));
						old = true;
					}
				}
			}
			catch
			{

			}
			return old;
		}

		/// <summary>
		/// Returns the version shown on the store listing, and stores it in NewVersion, only when
		/// it is higher than the installed version name. Otherwise, or without network or on any
		/// request error, it returns null.
		/// </summary>
		public async Task<string> CurrentVersion()
		{
			if (HasNetwork())
			{
				string version = null, currentVersion = null;
				try
				{
					var count = Count++;
					string packageName = Android.App.Application.Context.PackageName;
					// The listing page is requested with the app's own package name.
					HttpWebRequest request = (HttpWebRequest)WebRequest.Create(@"https://play.google.com/store/apps/details?id=" + packageName + "&hl=en_CA");
					request.Method = "GET";
					request.ContentType = "application/json";
					var response = (HttpWebResponse)request.GetResponse();
					var responseString = request.GetResponse().ToString();
					// Matches the first dotted number, one to three digits per part, that sits
					// between the listing's marker text and a closing span tag.
					string source, pattern = @"(?<=""htlgb"">)(\d{1,3}\.\d{1,3}\.{0,1}\d{0,3})(?=<\/span>)";
					using (var webResponse = request.GetResponse())
					using (var stream = new StreamReader(webResponse.GetResponseStream()))
					{
						source = stream.ReadToEnd();
						var matches = new Regex(pattern, RegexOptions.Compiled).Matches(source);
						// An empty version is treated as not found, and the installed version is
						// then not read.
						version = matches.Count > 0 ? matches[0].Value : "";
						if (!string.IsNullOrEmpty(version)) //Compare versions only if current version was detected			
							currentVersion = Android.App.Application.Context.PackageManager.GetPackageInfo(Android.App.Application.Context.PackageName, 0).VersionName;
					}
				}
				catch (Exception e)
				{
					Console.WriteLine(e);
				}

				// Both strings must be present before System.Version parses them. A value that
				// does not parse throws here, outside the try block.
				if (!string.IsNullOrEmpty(currentVersion) && !string.IsNullOrEmpty(version))
				{
					Version playStoreVersion = new Version(currentVersion);
					// Despite its name, playStoreVersion holds the installed version, and the
					// scraped store version is compared against it.
					if (new Version(version).CompareTo(playStoreVersion) > 0)
					{
						NewVersion = version;
						return version;
					}
				}
			}
			return null;
		}
		#endregion ExpenseReportTransaction
	}
}
