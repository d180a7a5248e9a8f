/*
 * Exposes expense records, expense reports, card transactions and the Jint script engine for
 * custom fields through the CoreFacade. Record edits go to the expense manager, or are held in the
 * open ExpenseReportTransaction until commit, and then work is queued on _syncQueue for upload and
 * download. AddOrUpdateItem, HandleObjectsUpdated and HandleObjectsUploaded merge items changed by
 * a sync into sorted in-memory lists under the caller's lock. The Jint methods share one engine
 * guarded by _jintEngineLocker. Where DataManager.Locker is also taken, it is always taken first,
 * and _jintEngineLocker is nested inside it.
 */
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.DAL;
using com.torrolix.mobile.core.jint;
using com.torrolix.mobile.core.SAL;
using Jint;
using Jint.Native.Object;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace com.torrolix.mobile.core
{
    public partial class CoreFacade
    {
        /// <summary>
        /// Reads the stored record by Id to get its sync status. If the status is anything other
        /// than NORMAL, the update is skipped and that status is returned, so the caller can tell
        /// the edit was not applied. Otherwise the record and both flags go to UpdateExpenseRecord.
        /// The returned status is the one read before the update.
        /// </summary>
        public async Task<RecordAndSyncStatus> UpdateExpenseRecordAsync(ExpenseRecord expenseRecord, bool doUpload = true, bool prepareCustomFields = true)
        {
            RecordAndSyncStatus recordAndSyncStatus = await GetExpenseRecordAsync(expenseRecord.Id);

            if (recordAndSyncStatus.SyncStatus != RecordSyncStatus.NORMAL)
            {
                return recordAndSyncStatus;
            }
            UpdateExpenseRecord(expenseRecord, doUpload, prepareCustomFields);
            return recordAndSyncStatus;
        }

        /// <summary>
        /// When a report transaction is open and holds this record, the transaction's copy is
        /// updated or dropped, and the method may return before anything is written. In every other
        /// case the record is persisted through the expense manager and, when doUpload is set,
        /// synced. The out flag mem marks a record that, per the comments below, is new in the
        /// transaction.
        /// </summary>
        internal void UpdateExpenseRecordInternal(ExpenseRecord expenseRecord, bool doUpload = true)
        {
            if (ExpenseReportTransaction.InTransaction)
            {
                bool mem;
                var e = ExpenseReportTransaction.GetExpenseRecord(expenseRecord.Id, out mem);
                if (e != null)
                {
                    // Set before any branch, so whichever copy ends up stored, in the transaction
                    // or through the manager, is flagged as modified.
                    expenseRecord.IsChanged = true;
                    if (expenseRecord.Status == StatusType.DELETED)
                    {
                        // Deleting a record that is not new while updates are kept in memory
                        // stores the deleted copy in the transaction. Nothing is persisted until
                        // commit.
                        if (!mem && ExpenseReportTransaction.KeepUpdatesInMemory)
                        {
                            ExpenseReportTransaction.AddOrUpdateExpense(expenseRecord, null);
                            return; // let it stay null and report will keep the record in report
                        }
                        else
                        {
                            // A new record (mem) was never persisted, so removing it from the
                            // transaction and returning drops it completely. An existing record
                            // falls through so the deletion is persisted below.
                            ExpenseReportTransaction.RemoveExpense(expenseRecord.Id);
                            if (mem)
                            {
                                return; //new record, do not save changes
                            }
                        }
                    }
                    else if (e.OrganizationId == expenseRecord.OrganizationId)
                    {
                        // Same organization, so the transaction copy is replaced. Persisting is
                        // deferred only when KeepNewInMemory is set and the record is new or
                        // updates are kept in memory. For example, KeepNewInMemory true, mem false
                        // and KeepUpdatesInMemory false falls through and is written now.
                        ExpenseReportTransaction.AddOrUpdateExpense(expenseRecord, null);
                        if (ExpenseReportTransaction.KeepNewInMemory && (mem || ExpenseReportTransaction.KeepUpdatesInMemory))
                        {
                            return; //new record, do not save changes, they will be saved when the commit is done
                        }
                    }
                    else
                    {
                        // The organization differs from the transaction's copy. The record is
                        // taken out of the transaction and written directly below.
                        ExpenseReportTransaction.RemoveExpense(expenseRecord.Id);
                    }
                }
            }
            // Reached when no transaction is open, the transaction does not hold the record, or no
            // branch above returned early.
            ExpenseManagerFactory.GetManager().UpdateExpenseRecord(expenseRecord);

            if (doUpload)
            {
                // Holding _syncQueue serializes these Sync requests with other users of the queue.
                // Inside a transaction whose report changed, and when updates are not held in
                // memory, the report and its dependencies are uploaded first. Records are then
                // uploaded and then downloaded, in that order.
                lock (_syncQueue)
                {

                    if (ExpenseReportTransaction.InTransaction)
                    {
                        if (ExpenseReportTransaction.Report.IsChanged && !ExpenseReportTransaction.KeepUpdatesInMemory)
                        {
                            Sync(SyncType.UploadExpenseReportAndDependencies, true);
                        }
                    }
                    Sync(SyncType.UploadExpenseRecords, true);
                    Sync(SyncType.DownloadExpenseRecords, true);
                }
            }
        }

        /// <summary>
        /// Removes the record from an open transaction that holds it. It then marks the record
        /// DELETED and changed, and hands it to the receipt manager rather than the expense
        /// manager. No sync is queued here.
        /// </summary>
        public void DeleteExpenseRecord(ExpenseRecord expenseRecord)
        {
            if (ExpenseReportTransaction.InTransaction)
            {
                bool mem;
                var e = ExpenseReportTransaction.GetExpenseRecord(expenseRecord.Id, out mem);
                if (e != null)
                {
                    ExpenseReportTransaction.RemoveExpense(expenseRecord.Id);
                }
            }
            expenseRecord.Status = StatusType.DELETED;
            expenseRecord.IsChanged = true;
            ReceiptManagerFactory.GetManager().DeleteExpenseRecord(expenseRecord);
        }

        /// <summary>
        /// Batch writes are refused inside a report transaction, and the caller is pointed to
        /// Commit. A null list does nothing. An empty list still queues a sync.
        /// </summary>
        public void UpdateExpenseRecords(IList<ExpenseRecord> expenseRecords)
        {
            if (Instance.ExpenseReportTransaction.InTransaction)
            {
                throw new InvalidOperationException("In ExpenseReport transaction, call core.CoreFacade.Instance.Commit() instead");
            }
            if (expenseRecords == null)
            {
                return;
            }

            foreach (ExpenseRecord expenseRecord in expenseRecords)
            {
                ExpenseManagerFactory.GetManager().UpdateExpenseRecord(expenseRecord);
            }
            lock (_syncQueue)
            {
                // Queue order is: download records, upload record meta and files, then a NOP item.
                // DoSync is started while the same lock is held.
                _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.DOWN, SyncType.DownloadExpenseRecords));
                _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, SyncType.UploadExpenseRecordsMetaAndFiles));
                _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));
                DoSync();
            }
        }

        /// <summary>
        /// Listeners receive Synchronized with an ExpenseReports upload result whether or not the
        /// change succeeded. On success AffectedIdentifiers carries the report's integer
        /// Identifier, not its string Id. On failure AffectedIdentifiers stays null, which
        /// HandleObjectsUploaded reads as a request to load a first page only when its list is
        /// empty.
        /// </summary>
        public async Task<IExpenseResponse> ChangeExpenseReportStatus(ExpenseReport report, StatusType status)
        {
            IExpenseResponse ret = await ExpenseManagerFactory.GetManager().ChangeExpenseReportStatus(report, status);
            var args = new UploadFinishedEventArgs(UploadType.ExpenseReports, ret.Success, null);
            if (ret.Success)
            {
                args.AffectedIdentifiers = new List<int>();
                args.AffectedIdentifiers.Add(report.Identifier);
            }
            Synchronized(this, args);
            return ret;
        }

        public async Task<bool> UploadReportsAndDependencies()
        {
            return await ExpenseManagerFactory.GetManager().UploadReportsAndDependencies();
        }

        public async Task<PreviewExpenseReport> CreateExpenseReportPreview(ExpenseReport report, List<ExpenseRecord> expenseRecords)
        {
            return await ExpenseManagerFactory.GetManager().CreateExpenseReportPreview(report, expenseRecords);
        }

        public int GetExpenseRecordCountByExpenseReport(string expenseReportId)
        {
            return ExpenseManagerFactory.GetManager().GetExpenseRecordCountByExpenseReport(expenseReportId);
        }

        public int GetExpenseRecordMarkedCompletedCountByExpenseReport(string expenseReportId)
        {
            return ExpenseManagerFactory.GetManager().GetExpenseRecordMarkedCompletedCountByExpenseReport(expenseReportId);
        }

        /// <summary>
        /// Returns the manager's list as is. GetTotalExpenseReportAmount accepts a null result.
        /// </summary>
        public IList<ExpenseRecord> GetExpenseRecordsByExpenseReport(string expenseReportId)
        {
            return ExpenseManagerFactory.GetManager().GetExpenseRecordsByExpenseReport(expenseReportId);
        }

        /// <summary>
        /// A true result from the manager queues the upload of the report with its dependencies,
        /// then record meta and files, then a NOP item, and starts DoSync. A false result queues
        /// nothing.
        /// </summary>
        public async Task<bool> SendExpenseReport(ExpenseReport report, IList<ExpenseRecord> expenseRecords)
        {
            var ret = await ExpenseManagerFactory.GetManager().SendExpenseReport(report, expenseRecords);
            if (ret)
            {
                _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.DOWN, SyncType.UploadExpenseReportAndDependencies));
                _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.DOWN, SyncType.UploadExpenseRecordsMetaAndFiles));
                _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));
                DoSync();
            }
            return ret;
        }

        /// <summary>
        /// An empty list of validation responses means the report was accepted, and only then is
        /// the upload queued. Any responses are returned to the caller unchanged, with no sync
        /// started.
        /// </summary>
        public async Task<List<ValidateResponse>> SendExpenseReport(string id)
        {
            var ret = await ExpenseManagerFactory.GetManager().SendExpenseReport(id);
            if (ret.Count == 0)
            {
                _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.DOWN, SyncType.UploadExpenseReportAndDependencies));
                _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.DOWN, SyncType.UploadExpenseRecordsMetaAndFiles));
                _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));
                DoSync();
            }
            return ret;
        }

        public bool IsUpdatingExpenses()
        {
            return UpdateManagerFactory.GetManager().IsUpdatingExpenses();
        }

        public bool IsUpdatingExpenseReports()
        {
            return UpdateManagerFactory.GetManager().IsUpdatingExpenseReports();
        }

        public int GetChangedExpenseRecordsCount()
        {
            return DataManager.GetChangedExpenseRecordsCount();
        }

        public int GetChangedExpenseReportsCount()
        {
            return DataManager.GetChangedExpenseReportsCount();
        }

        /// <summary>
        /// Sums Verification.Amount over the report's stored records. Records with no verification
        /// or no amount add nothing, and a null list gives 0. For example, amounts 10.5, none and 4
        /// total 14.5.
        /// </summary>
        public double GetTotalExpenseReportAmount(string expenseReportId)
        {
            double total = 0;
            IList<ExpenseRecord> expRecords =
                GetExpenseRecordsByExpenseReport(expenseReportId);
            if (expRecords != null)
            {
                foreach (ExpenseRecord expenseRecord in expRecords)
                {
                    if (expenseRecord.Verification != null)
                        if (expenseRecord.Verification.Amount.HasValue)
                            total += expenseRecord.Verification.Amount.Value;
                }
            }
            return total;
        }

        /// <summary>
        /// Same sum as GetTotalExpenseReportAmount, but over a list supplied by the caller instead
        /// of the stored records of a report.
        /// </summary>
        public double GetCurrentTotalExpenseReportAmount(List<ExpenseRecord> includedExpenses)
        {
            double total = 0;
            if (includedExpenses != null)
            {
                foreach (ExpenseRecord expenseRecord in includedExpenses)
                {
                    if (expenseRecord.Verification != null)
                        if (expenseRecord.Verification.Amount.HasValue)
                            total += expenseRecord.Verification.Amount.Value;
                }
            }
            return total;
        }

        public ExpenseCategory GetExpenseCategory(string id)
        {
            ExpenseCategory categoryById =
                DataManager.GetExpenseCategory(id);
            return categoryById;
        }

        public async Task<FleetManagementTripList> GetFleetManagementTrips(string expenseCategoryId)
        {
            return await ExpenseManagerFactory.GetManager().GetFleetManagementTrips(expenseCategoryId);
        }

        public async Task<string> GetFleetManagementTripOverviewURL(string expenseCategoryId, string tripId)
        {
            return await ExpenseManagerFactory.GetManager().GetFleetManagementTripOverviewURL(expenseCategoryId, tripId);
        }

        /// <summary>
        /// Each call uses a fresh ExpenseParser. Any exception is logged and swallowed, so a null
        /// result covers both a missing record and a failed request.
        /// </summary>
        public async Task<ExpenseRecord> GetRemoteExpenseRecord(string id)
        {
            ExpenseRecord result = null;
            try
            {
                ExpenseParser expenseParser = new ExpenseParser();
                result = await expenseParser.GetExpenseRecord(id);
            }
            catch (Exception e)
            {
                Utilities.WriteLine("Exception in GetRemoteExpenseRecord: {0}", e.Message);
            }
            return result;
        }

        /// <summary>
        /// Same pattern as GetRemoteExpenseRecord: any failure is logged and reported as null.
        /// </summary>
        public async Task<ExpenseReport> GetRemoteExpenseReport(string id)
        {
            ExpenseReport result = null;
            try
            {
                ExpenseParser expenseParser = new ExpenseParser();
                result = await expenseParser.GetExpenseReport(id);
            }
            catch (Exception e)
            {
                Utilities.WriteLine("Exception in GetRemoteExpenseReport: {0}", e.Message);
            }
            return result;
        }

        public int SaveExpenseRecord(ExpenseRecord expenseRecord)
        {
            return DataManager.SaveExpenseRecord(expenseRecord);
        }

        public async Task<List<SearchRepresentationGuestsResult>> SearchRepresentationGuest(string query, string organizationId)
        {
            return await ExpenseManagerFactory.GetManager().SearchRepresentationGuest(query, organizationId);
        }

        public async Task<ExchangeRate> GetExchangeRate(string source, string destination, DateTime date)
        {
            return await CurrencyManagerFactory.GetManager().GetExchangeRate(source, destination, date);
        }

        /// <summary>
        /// Keeps items ordered by comp, with the lowest-ranking item first, under listLocker. C#
        /// locks are reentrant, so callers that already hold listLocker can call this. An item with
        /// a known Identifier replaces the entry, or removes it when DELETED. A new DELETED item is
        /// ignored. The return value is true only when a new item was inserted.
        /// </summary>
        private static bool AddOrUpdateItem<T>(T item, List<T> items, object listLocker,
            Comparer<T> comp, bool doAdd = false) where T : BusinessEntityBase, IStatusObject
        {
            bool retval = false;
            lock (listLocker)
            {
                if (items == null)
                {
                    items = new List<T>();
                    if (doAdd)
                    {
                        items.Insert(0, item);
                        retval = true;
                    }
                    return retval;
                }
                // Matches on the integer Identifier, not on object equality.
                var i = items.FindIndex(r => r.Identifier == item.Identifier);
                if (i >= 0)
                {
                    if (item.Status == StatusType.DELETED)
                    {
                        items.RemoveAt(i);
                        return retval;
                    }
                    else
                    {
                        items[i] = item;
                        return retval;
                    }
                }
                if (item.Status == StatusType.DELETED)
                {
                    return false;
                }
                // Index 0 is tested here, so the loop below starts at 1. For example, with ranks
                // [a, b, c] and an item between b and c, it is inserted at index 2 and true is
                // returned.
                if (items.Count > 0 && comp.Compare(item, items[0]) < 0)
                {
                    items.Insert(0, item);
                    retval = true;
                    return retval;
                }
                bool found = false;

                for (i = 1; i < items.Count; i++)
                {
                    if (comp.Compare(item, items[i]) < 0)
                    {
                        items.Insert(i, item);
                        retval = found = true;
                        break;
                    }
                }

                // An item ranking after every entry is appended only when doAdd is set. Otherwise
                // it is left out and false is returned.
                if (doAdd && !found)
                {
                    items.Add(item);
                    retval = true;
                }
            }
            return retval;
        }

        /// <summary>
        /// Handles an update-finished event for one cached list. A null or empty list is replaced,
        /// through ref, by the first page from GetItems(0, ObjectFetchMoreCount), and the event's
        /// identifiers are not examined. When NewCount is zero or less, the list is left unchanged.
        /// </summary>
        private void HandleObjectsUpdated<T>(ref List<T> items, object listLocker,
            Func<int, int, IList<T>> GetItems, Func<int, T> GetItem,
            Comparer<T> comp, UpdateFinishedEventArgs args) where T : BusinessEntityBase, IStatusObject
        {
            lock (listLocker)
            {
                if (items == null || !items.Any())
                {
                    items = GetItems(0, Utilities.ObjectFetchMoreCount).ToList<T>();
                    return;
                }
                if (args.NewCount > 0)
                {
                    foreach (var identifier in args.AffectedIdentifiers)
                    {
                        // Each affected item is re-read. A found item is merged with
                        // AddOrUpdateItem without doAdd, so a new item ranking last is not added.
                        // A null result means the item is gone from storage and is removed from
                        // the list.
                        var item = GetItem(identifier);
                        if (item != null)
                        {
                            AddOrUpdateItem<T>(item, items, listLocker, comp);
                        }
                        else
                        {
                            var i = items.FindIndex(r => r.Identifier == identifier);
                            if (i >= 0)
                            {
                                items.RemoveAt(i);
                            }
                        }
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Handles an upload-finished event for one cached list. With AffectedIdentifiers set, each
        /// item is re-read and merged into the sorted list: replaced, inserted in order, appended,
        /// or removed when it no longer exists. Without identifiers, an empty list is loaded from
        /// GetItems, and the loaded identifiers are written back into args so later readers of the
        /// same event see them.
        /// </summary>
        private void HandleObjectsUploaded<T>(ref List<T> items, object listLocker,
            Func<int, int, IList<T>> GetItems, Func<int, T> GetItem,
            Comparer<T> comp, UploadFinishedEventArgs args) where T : BusinessEntityBase, IStatusObject
        {
            lock (listLocker)
            {
                if (args.AffectedIdentifiers != null)
                {
                    foreach (var identifier in args.AffectedIdentifiers)
                    {
                        var item = GetItem(identifier);
                        if (item != null)
                        {
                            if (items != null && items.Count > 0)
                            {
                                var i = items.FindIndex(r => r.Identifier == identifier);
                                if (i >= 0)
                                {
                                    // A re-read item with DELETED status leaves the existing entry
                                    // unchanged here.
                                    if (item.Status != StatusType.DELETED)
                                    {
                                        items[i] = item;
                                    }
                                }
                                else
                                {
                                    // Unlike AddOrUpdateItem, a new item is always added, and is
                                    // appended when it ranks after every entry.
                                    if (comp.Compare(item, items[0]) < 0)
                                    {
                                        items.Insert(0, item);
                                    }
                                    else
                                    {
                                        bool found = false;
                                        for (i = 1; i < items.Count; i++)
                                        {
                                            if (comp.Compare(item, items[i]) < 0)
                                            {
                                                items.Insert(i, item);
                                                found = true;
                                                break;
                                            }
                                        }
                                        if (!found)
                                        {
                                            items.Add(item);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A null list is created through ref, and the item is added
                                // without ordering because there is nothing to compare against.
                                if (items == null)
                                {
                                    items = new List<T>();
                                }
                                items.Add(item);
                            }
                        }
                        else if (items != null)
                        {
                            // GetItem returned null, so the item is treated as gone and removed
                            // from the list if present.
                            var i = items.FindIndex(r => r.Identifier == identifier);
                            if (i >= 0)
                            {
                                items.RemoveAt(i);
                            }
                        }
                    }
                    return;
                }
                if (items == null || items.Count == 0)
                {
                    items = GetItems(0, Utilities.ObjectFetchMoreCount).ToList<T>();
                    args.AffectedIdentifiers = items.Select<T, int>(i => i.Identifier).ToList<int>();
                }
            }
        }

        public IList<CardTransaction> GetCardTransactions(string organizationId = null)
        {
            return CardTransactionManagerFactory.GetManager().GetCardTransactions(organizationId);
        }

        /// <summary>
        /// A null list does nothing. Each transaction is persisted on its own, then one upload is
        /// queued for the whole batch. With doUpload false, the changes are only stored.
        /// </summary>
        public void UpdateCardTransactions(IList<CardTransaction> cardTransactions, bool doUpload = true)
        {
            if (cardTransactions != null)
            {
                foreach (CardTransaction cardTransaction in cardTransactions)
                {
                    CardTransactionManagerFactory.GetManager().UpdateCardTransaction(cardTransaction);
                }

                if (doUpload)
                {
                    lock (_syncQueue)
                    {
                        _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, SyncType.UploadCardTransactions));
                        _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));
                        DoSync();
                    }
                }
            }
        }

        /// <summary>
        /// Single-item form of UpdateCardTransactions, queueing one card-transaction upload after
        /// the write when doUpload is set.
        /// </summary>
        public void UpdateCardTransaction(CardTransaction cardTransaction, bool doUpload = true)
        {
            CardTransactionManagerFactory.GetManager().UpdateCardTransaction(cardTransaction);

            if (doUpload)
            {
                lock (_syncQueue)
                {
                    _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, SyncType.UploadCardTransactions));
                    _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));
                    DoSync();
                }
            }
        }

        public CardTransaction GetCardTransactionByVoucherId(string voucherId)
        {
            return CardTransactionManagerFactory.GetManager().GetCardTransactionByVoucherId(voucherId);
        }

        public CardTransaction GetCardTransaction(string id)
        {
            return CardTransactionManagerFactory.GetManager().GetCardTransaction(id);
        }

        /// <summary>
        /// Acts only when the existing record has a card transaction on its ReceiptVerification,
        /// and returns silently otherwise. The parser performs the swap and is given a callback
        /// that requests a card-transaction download.
        /// </summary>
        public void SwopExpenseRecordForCardTransaction(ExpenseRecord existingRecord, ExpenseRecord selectedRecord)
        {
            if ((existingRecord == null) || (existingRecord.ReceiptVerification == null) || (existingRecord.ReceiptVerification.CardTransaction == null))
            {
                return;
            }
            CardTransactionParser cardTransactionParser = new CardTransactionParser();
            cardTransactionParser.SwapExpenseRecordForCardTransaction(existingRecord, selectedRecord, new Action(() => { Instance.Sync(SyncType.DownloadCardTransactions, true); }));
        }

        /// <summary>
        /// Returns false without contacting the parser when the precondition fails. After the
        /// awaited swap, card transactions are downloaded whatever the swap returned.
        /// </summary>
        public async Task<bool> SwopExpenseRecordForCardTransactionAsync(ExpenseRecord existingRecord, ExpenseRecord selectedRecord)
        {
            bool success = false;
            if ((existingRecord != null) && (existingRecord.ReceiptVerification != null) && (existingRecord.ReceiptVerification.CardTransaction != null))
            {
                CardTransactionParser cardTransactionParser = new CardTransactionParser();
                success = await cardTransactionParser.SwapExpenseRecordForCardTransactionAsync(existingRecord, selectedRecord);
                Instance.Sync(SyncType.DownloadCardTransactions, true);
            }
            return success;
        }

        /// <summary>
        /// Takes DataManager.Locker before _jintEngineLocker, the same order Validate uses. The
        /// category is looked up by id and passed to the script together with the organization and
        /// class name. Returns false when the engine is not initialized.
        /// </summary>
        public bool SetOrginsationAndCategoryName(string organisationId, string expenseCategoryClassName, string categoryId)
        {
            bool retval = false;
            lock (DataManager.Locker)
            {
                lock (_jintEngineLocker)
                {
                    if (_jintEngine != null)
                    {
                        var category = Instance.GetExpenseCategory(categoryId);
                        retval = JintHelper.SetOrganisationAndCategoryName(_jintEngine, organisationId, expenseCategoryClassName, category);
                    }
                    else
                    {
                        Utilities.WriteLine("SetOrginsationAndCategoryName failed: Jint enginge is not initialized");
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// State set on the engine here and in SetContainer is what the GetCurrent methods and
        /// Validate later read back.
        /// </summary>
        public bool SetCurrentCardTransaction(CardTransaction transaction)
        {
            bool retval = false;

            lock (_jintEngineLocker)
            {
                if (_jintEngine != null)
                {
                    retval = JintHelper.SetCurrentCardTransaction(_jintEngine, transaction);
                }
                else
                {
                    Utilities.WriteLine("SetCurrentCardTransaction failed: Jint enginge is not initialized");
                }
            }
            return retval;
        }

        public bool SetContainer(CustomFieldContainerType container)
        {
            bool retval = false;

            lock (_jintEngineLocker)
            {
                if (_jintEngine != null)
                {
                    retval = JintHelper.SetContainer(_jintEngine, container);
                }
                else
                {
                    Utilities.WriteLine("SetContainer failed: Jint enginge is not initialized");
                }
            }
            return retval;
        }

        /// <summary>
        /// Falls back to EXPENSE_RECORD when the engine is missing, or when the script's string
        /// does not exactly match an enum name. Enum.Parse is case-sensitive here and throws on
        /// null or unknown text, and the catch turns that into the default.
        /// </summary>
        public CustomFieldContainerType GetCurrentContainer()
        {
            CustomFieldContainerType retval = CustomFieldContainerType.EXPENSE_RECORD;

            lock (_jintEngineLocker)
            {
                if (_jintEngine != null)
                {
                    var containerString = JintHelper.GetCurrentContainer(_jintEngine);
                    try
                    {
                        retval = (CustomFieldContainerType)Enum.Parse(typeof(CustomFieldContainerType), containerString);
                    }
                    catch
                    {
                        // ignored
                    }
                }
                else
                {
                    Utilities.WriteLine("SetContainer failed: Jint enginge is not initialized");
                }
            }
            return retval;
        }

        /// <summary>
        /// Returns an empty string, never null from this method itself, when the engine is not
        /// initialized.
        /// </summary>
        public string GetCurrentOrganizationId()
        {
            string retval = "";
            lock (_jintEngineLocker)
            {
                if (_jintEngine != null)
                {
                    retval = JintHelper.GetCurrentOrganizationId(_jintEngine);
                }
                else
                {
                    Utilities.WriteLine("GetCurrentOrganizationId failed: Jint enginge is not initialized");
                }
            }
            return retval;
        }

        public string GetCurrentCategoryClassName()
        {
            string retval = "";
            lock (_jintEngineLocker)
            {
                if (_jintEngine != null)
                {
                    retval = JintHelper.GetCurrentCategoryClassName(_jintEngine);
                }
                else
                {
                    Utilities.WriteLine("GetCurrentCategoryClassName failed: Jint enginge is not initialized");
                }
            }
            return retval;
        }

        /// <summary>
        /// Returns null when the engine is not initialized.
        /// </summary>
        public ExpenseCategory GetCurrentCategory()
        {
            ExpenseCategory retval = null;
            lock (_jintEngineLocker)
            {
                if (_jintEngine != null)
                {
                    retval = JintHelper.GetCurrentCategory(_jintEngine);
                }
                else
                {
                    Utilities.WriteLine("GetCurrentCategory failed: Jint enginge is not initialized");
                }
            }

            return retval;
        }

        /// <summary>
        /// Script exceptions are logged and yield an empty list. The result is sorted by SortOrder
        /// ascending into a new list. OrderBy is stable, so entries with equal SortOrder keep the
        /// engine's order.
        /// </summary>
        public IList<CustomFieldDefinition> GetCustomFieldDefinitions()
        {
            IList<CustomFieldDefinition> retval = new List<CustomFieldDefinition>();

            lock (_jintEngineLocker)
            {
                try
                {
                    if (_jintEngine != null)
                    {
                        retval = JintHelper.GetCustomFieldDefinitions(_jintEngine);
                    }
                    else
                    {
                        Utilities.WriteLine("GetCustomFieldDefinitions failed: Jint enginge is not initialized");
                    }
                }
                catch (Exception e)
                {
                    Utilities.WriteLine("GetCustomFieldsDefinition exception: " + e.Message);
                }
            }
            return retval.OrderBy(o => o.SortOrder).ToList();
        }

        /// <summary>
        /// Runs validation on a dedicated thread, so the awaiting caller is not blocked while both
        /// locks are acquired and the script runs. The result is handed back through a
        /// TaskCompletionSource. currentId is passed to the script unchanged, with -1 as the
        /// default.
        /// </summary>
        public async Task<IList<ValidateResponse>> Validate(int currentId = -1)
        {
            TaskCompletionSource<IList<ValidateResponse>> tcs = new TaskCompletionSource<IList<ValidateResponse>>();
            var thread = new System.Threading.Thread(() =>
            {
                IList<ValidateResponse> response = new List<ValidateResponse>();
                lock (DataManager.Locker)
                {
                    lock (_jintEngineLocker)
                    {
                        try
                        {
                            if (_jintEngine != null)
                            {
                                response = JintHelper.Validate(_jintEngine, currentId);
                            }
                            else
                            {
                                response.Add(new ValidateResponse()
                                {
                                    ErrorText = "Jint enginge is not initialized",
                                    Error = ValidateResponse.ErrorCode.INTERNAL
                                });
                                Utilities.WriteLine("Validate failed: Jint enginge is not initialized");
                            }
                        }
                        catch (Exception ex)
                        {
                            response.Add(new ValidateResponse()
                            {
                                ErrorText = ex.Message,
                                Error = ValidateResponse.ErrorCode.INTERNAL
                            });
                            Utilities.WriteLine("Validate exception: " + ex.Message);
                        }
                        // Called after the try/catch, so the awaiting caller always receives a
                        // list: the script's responses, or a single INTERNAL entry for a missing
                        // engine or an exception.
                        tcs.SetResult(response);
                    }
                }
            });
            thread.Start();
            return await tcs.Task;
        }
    }
}
