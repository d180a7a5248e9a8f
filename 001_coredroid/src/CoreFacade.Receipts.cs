/*
 * Keeps receipts in step between an in-memory list (_receipts), the local store reached through
 * ReceiptManagerFactory and DataManager, the server, and any open ExpenseReportTransaction. When a
 * transaction is open, writes go through it first and may stop there if it keeps changes in
 * memory. Otherwise they are persisted, merged into the in-memory lists, and followed by items on
 * _syncQueue that DoSync processes. Search mode swaps lists: the pre-search list is parked in
 * _receiptsLocal, while _receipts holds search results paged by _searchPosition. Paging and search
 * calls are serialized by the receipt mutex and the _inAsyncCall flag, and results are announced
 * through Synchronized events.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using System.Threading.Tasks;
using Android.Widget;
using System.Threading;
using RestSharp;
using Newtonsoft.Json;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.DAL;
using AndroidException = Java.Lang.Exception;
using System.Collections.Generic;
using com.torrolix.mobile.core.SAL;
using com.torrolix.mobile.core.DL;
using SQLite.Net.Interop;
using Android.Provider;
using Android.Database;
using Android.Graphics;
using Android.Net;
using Android.Content.PM;
using Android.Text;
using AndroidX.Core.App;
using Android.Support.V4.Content;
using Android.Locations;
using System.Linq;
using Jint;
using Android.Media;
using System.Xml.Serialization;
using AndroidApp = Android.App.Application;

namespace com.torrolix.mobile.core
{
    public partial class CoreFacade
    {
        /// <summary>
        /// Returns true when the server holds a newer copy of the report, judged by LastUpdated. In
        /// that case the local copy has already been replaced and listeners have been notified.
        /// With no network, no remote copy, or any exception, it returns false and leaves the local
        /// data unchanged.
        /// </summary>
        public async Task<bool> IsReportOld(ExpenseReport report)
        {
            bool old = false;
            try
            {
                if (HasNetwork())
                {
                    var parser = new RemoteParser<ExpenseReport, ExpenseReportList>(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
                    ExpenseReport r = await GetRemoteExpenseReport(report.Id);
                    // An equal LastUpdated counts as current. Only a strictly later server
                    // timestamp triggers the save and the event.
                    if (r != null && r.LastUpdated > report.LastUpdated)
                    {
                        DataManager.SaveExpenseReport(r);
                        // The event carries a single changed report Identifier, so listeners can
                        // refresh just that report.
                        Synchronized(this, new UpdateFinishedEventArgs(UpdateType.ExpenseReports, true, 1, new List<int>() { r.Identifier }));
                        old = true;
                    }
                }
            } catch(System.Exception exc)
            {
                Utilities.WriteLine("Exception: {0}", exc.Message);
            }
            return old;
        }
        /// <summary>
        /// Resolves the id against the local store first; an unknown id yields false without any
        /// network call. Exceptions are swallowed and also yield false.
        /// </summary>
        public async Task<bool> IsReportOld(string id)
        {
            bool ret = false;
            try
            {
                ExpenseReport report = DataManager.GetExpenseReport(id);
                if (report != null)
                {
                    ret = await IsReportOld(report);
                }
            }
            catch
            {
            }
            return ret;
        }
        /// <summary>
        /// Same pattern as the string overload of IsReportOld, but for expense records. It
        /// delegates to the ExpenseRecord overload and returns false for an unknown id or any
        /// exception.
        /// </summary>
        public async Task<bool> IsRecordOld(string id)
        {
            bool ret = false;
            try
            {
                ExpenseRecord record = DataManager.GetExpenseRecord(id);
                if (record != null)
                {
                    ret = await IsRecordOld(record);
                }
            }
            catch
            {
            }
            return ret;
        }

        /// <summary>
        /// True only when Android reports an active network that is connected. A missing
        /// ConnectivityManager, no active network, or an exception all give false, so callers treat
        /// those cases as offline.
        /// </summary>
        public bool HasNetwork()
        {
            bool network = false;

            try
            {
                ConnectivityManager conman = (ConnectivityManager)Utilities.GetAndroidContext().GetSystemService(Android.Content.Context.ConnectivityService);
                if (conman != null)
                {
                    NetworkInfo info = conman.ActiveNetworkInfo;
                    network = info != null && info.IsConnected;
                }
            } catch
            {
            }
            return network;
        }

        /// <summary>
        /// Holding the _syncQueue lock across both enqueues and DoSync keeps other threads from
        /// slipping their own items between these. Each UP item is followed by a NOP item, matching
        /// the batches enqueued elsewhere in this file.
        /// </summary>
        internal void DeleteExpenseReportSynchronize()
        {
            lock (_syncQueue)
            {
                _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, 16));
                _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));

                _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, 8));
                _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));
                DoSync();
            }
        }

        public OptionalServicesLicenses GetOptionalServicesLicenses()
        {
            return DataManager.GetOptionalServicesLicenses();
        }

        /* RECEIPT FUNCTIONS */
        protected void LockReceipts()
        {
            // Blocks until the receipt mutex is free. Every LockReceipts must be matched by a
            // ReleaseReceipts, as UpdateRemoteReceipt does in its finally blocks; otherwise later
            // receipt calls wait forever.
            _receiptMutex.WaitOne();
            Utilities.WriteLine("Thread {0} owns receipt mutex", Thread.CurrentThread.ManagedThreadId);
        }
        protected void ReleaseReceipts()
        {
            _receiptMutex.ReleaseMutex();
            Utilities.WriteLine("Thread {0} released receipt mutex", Thread.CurrentThread.ManagedThreadId);
        }
        /// <summary>
        /// Under the mutex, resets the search results, empties the in-memory list, and drops the
        /// parked pre-search list. A later search therefore starts from whatever _receipts holds
        /// then.
        /// </summary>
        internal void ClearReceipts()
        {
            LockReceipts();
            _searchReceiptList = new ReceiptList();
            if(_receipts != null)
            {
                _receipts.Clear();
            }
            _receiptsLocal = null;
            ReleaseReceipts();
        }
        /// <summary>
        /// Returns the new receipt's identifier. This is a temporary one from UniqueTempIdentifier
        /// when an open transaction keeps new items in memory and the receipt has an expense
        /// record; otherwise it is the identifier from the receipt manager. Set shouldLock,
        /// doUpload and prepareReceipt to control locking, sync, and pre-save preparation.
        /// </summary>
        public int AddReceipt(Receipt receipt, bool shouldLock = true, bool doUpload = true, bool prepareReceipt = false)
        {
            if (prepareReceipt)
            {
                PrepareReceiptBeforeSaving(receipt);
            }

            int addedReceiptIdentifier = 0;
            // The receipt is persisted unless all three hold: a transaction is open, it keeps new
            // items in memory, and the receipt has an expense record. For example, with no
            // transaction, InTransaction is false, so the manager stores the receipt.
            if (!ExpenseReportTransaction.InTransaction || !ExpenseReportTransaction.KeepNewInMemory || receipt.ExpenseRecord == null)
            {
                addedReceiptIdentifier = ReceiptManagerFactory.GetManager().AddReceipt(receipt, shouldLock);
            }
            else
            {
                // Fresh Guid ids and temporary identifiers let the in-memory receipt and record be
                // told apart from stored ones. The record is flagged changed and in memory until
                // the transaction writes it.
                receipt.Id = Guid.NewGuid().ToString();
                addedReceiptIdentifier = receipt.Identifier = UniqueTempIdentifier;

                receipt.ExpenseRecord.Id = Guid.NewGuid().ToString();
                receipt.ExpenseRecord.Identifier = UniqueTempIdentifier;
                receipt.ExpenseRecord.IsChanged = true;
                receipt.ExpenseRecord.InMemory = true;
                if (receipt.ExpenseRecord.Verification != null)
                {
                    // The verification shares the receipt's new Id so the two stay linked while
                    // only in memory.
                    receipt.ExpenseRecord.Verification.Id = receipt.Id;
                }
            }

            // Only records in the same organization as the transaction's report are tracked by it.
            // A record in another organization skips this block and continues to the list update
            // and sync.
            if (ExpenseReportTransaction.InTransaction && receipt.ExpenseRecord != null && receipt.ExpenseRecord.OrganizationId == ExpenseReportTransaction.Report.OrganizationId)
            {
                // Example: with a record whose ExpenseReportId equals the transaction report's Id,
                // the record lands in IncludedExpenses. A record for any other report lands in
                // ExcludedExpenses.
                if (ExpenseReportTransaction.Report.Id == receipt.ExpenseRecord.ExpenseReportId)
                {
                    ExpenseReportTransaction.IncludedExpenses.AddFirst(receipt.ExpenseRecord, receipt, ExpenseReportTransaction.KeepNewInMemory);
                }
                else
                {
                    ExpenseReportTransaction.ExcludedExpenses.AddFirst(receipt.ExpenseRecord, receipt, ExpenseReportTransaction.KeepNewInMemory);
                }
                if (ExpenseReportTransaction.KeepNewInMemory)
                {
                    // With KeepNewInMemory set, the receipt lives only in the transaction. The
                    // in-memory list, ReloadPerson and sync are all skipped.
                    return addedReceiptIdentifier;
                }
            }

            // ReorderReceipt returns true only when it has already moved the receipt because its
            // purchase date changed. Otherwise the receipt is added, or updated in place.
            if (!ReorderReceipt(receipt))
            {
                AddOrUpdateItem<Receipt>(receipt, _receipts, _receiptsLocker, new ReceiptComparer());
            }
            ReloadPerson();
            if (doUpload)
            {
                lock (_syncQueue)
                {
                    // The two UP items and a closing NOP are enqueued and processed together under
                    // the queue lock.
                    _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, 2));
                    _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, 4));
                    _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));
                    DoSync();
                }
            }

            return addedReceiptIdentifier;
        }
        /// <summary>
        /// Runs on the thread pool and returns before any deletion is done, so callers see changes
        /// only through Synchronized events and the lists. Each receipt is marked DELETED. Receipts
        /// known locally are updated as a batch, while unknown receipts that have an Id are pushed
        /// to the server one by one.
        /// </summary>
        public void DeleteReceipts(IList<Receipt> receipts)
        {
            Task.Run(async () =>
            {
                bool doHardUpdateStore = false;
                bool personUpdated = false;
                // Works on a copy of the new-receipt count. It is written back once, after the
                // loop, and only if a NEW receipt was deleted.
                int newReceiptCount = Person.NewReceiptCount;
                List<Receipt> receiptsToUpdate = new List<Receipt>();
                List<Receipt> receiptsUpdatedRemote = new List<Receipt>();

                foreach (Receipt r in receipts)
                {
                    if (r.Status == StatusType.NEW)
                    {
                        --newReceiptCount;
                        personUpdated = true;
                    }
                    // At most once per call, deleting a receipt whose store is of type FOURSQUARE
                    // resets the store sync markers. It also empties the Store table and the
                    // in-memory store list, under the store lock.
                    if (!doHardUpdateStore && !string.IsNullOrEmpty(r.StoreIdentifier))
                    {
                        Store store = GetStore(r.StoreIdentifier);
                        if (store != null && store.Type == StoreType.FOURSQUARE)
                        {
                            LockStores();
                            Utilities.LoginInfo.LastUpdatedStores = DateTime.MinValue;
                            Utilities.StoreOffset = 0;
                            SparaKvittotDatabase.ClearTable<Store>();

                            // Outside search mode the main store list is cleared; in search mode
                            // the _storesLocal list is cleared instead, if present.
                            if (!InSearchMode && _stores != null)
                            {
                                _stores.Clear();
                            }
                            else if (_storesLocal != null)
                            {
                                _storesLocal.Clear();
                            }
                            ReleaseStores();

                            doHardUpdateStore = true;
                        }
                    }

                    r.Status = StatusType.DELETED;
                    r.IsChanged = true;

                    // GetReceipt checks the open transaction first, then the local store. A null
                    // result means this receipt exists only on the server.
                    var receiptWithMatchingId = GetReceipt(r.Id);
                    // A receipt with an Id but no local copy is updated remotely at once, and the
                    // person's receipt count drops by one. A failure is only logged, so that
                    // receipt is neither counted nor reported.
                    if (r.Id != null && receiptWithMatchingId == null)
                    {
                        try
                        {
                            await Instance.UpdateRemoteReceipt(r);
                            receiptsUpdatedRemote.Add(r);
                            Person.ReceiptCount = Person.ReceiptCount - 1;
                            UpdatePerson();
                            if (Instance.InSearchMode && _searchReceiptList != null)
                            {
                                _receipts.Remove(r);
                            }
                        }
                        catch (System.Exception exc)
                        {
                            Utilities.WriteLine("Exception: {0}", exc.Message);
                        }
                    }
                    else
                    {
                        if(receiptWithMatchingId != null)
                        {
                            // Copying the local Identifier lets the batch update address the
                            // existing local receipt rather than a new one.
                            r.Identifier = receiptWithMatchingId.Identifier;
                        }
                        receiptsToUpdate.Add(r);
                    }
                    if (Instance.InSearchMode && _searchReceiptList != null)
                    {
                        // Keeps the search total shown to the user in step with deletions made
                        // while searching.
                        --_searchReceiptList.SearchCount;
                    }

                    Utilities.WriteLine("Deleting receipt: {0} - {1} - {2}", r.Description, r.AmountFormatted, r.PurchaseDateHuman);
                }

                if (receiptsToUpdate.Count > 0)
                {
                    UpdateReceipts(receiptsToUpdate);
                }
                if (receiptsUpdatedRemote.Count > 0)
                {
                    // The event count covers only receipts updated on the server. Locally batched
                    // deletions are announced by the sync that UpdateReceipts starts.
                    UpdateFinishedEventArgs args = new UpdateFinishedEventArgs(UpdateType.Receipts, true, receiptsUpdatedRemote.Count);
                    Synchronized(this, args);
                }
                if (personUpdated)
                {
                    Person.NewReceiptCount = newReceiptCount;
                    UpdatePerson();
                }
            });
        }
        /// <summary>
        /// Pages through the local store. For example, GetReceipts(20, 20) asks for the second
        /// block of 20.
        /// </summary>
        public IList<Receipt> GetReceipts(int offset, int max)
        {
            return ReceiptManagerFactory.GetManager().GetReceipts(offset, max);
        }
        public int GetReceiptCount()
        {
            return ReceiptManagerFactory.GetManager().GetReceiptCount();
        }
        /// <summary>
        /// An open transaction's copy takes precedence over the stored one, so uncommitted edits
        /// are what callers see.
        /// </summary>
        public Receipt GetReceipt(String id)
        {
            if (ExpenseReportTransaction.InTransaction)
            {
                bool includedInReport = false;
                Receipt receipt = ExpenseReportTransaction.GetReceipt(id, out includedInReport);
                if (receipt != null)
                {
                    return receipt;
                }
            }
            return ReceiptManagerFactory.GetManager().GetReceipt(id);
        }
        public Receipt GetReceipt(int identifier)
        {
            if (ExpenseReportTransaction.InTransaction)
            {
                bool includedInReport = false;
                Receipt receipt = ExpenseReportTransaction.GetReceipt(identifier, out includedInReport);
                if (receipt != null)
                {
                    return receipt;
                }
            }
            return ReceiptManagerFactory.GetManager().GetReceipt(identifier);
        }
        /// <summary>
        /// Declared async void but contains no await, so it runs to completion before returning.
        /// Callers cannot await it or observe its exceptions through a Task. When a transaction
        /// holds the receipt's record, it may end in the transaction; otherwise it persists,
        /// updates the lists, and optionally syncs.
        /// </summary>
        public async void UpdateReceipt(Receipt receipt, bool doSync = true, bool prepareReceipt = false)
        {
            if (prepareReceipt)
            {
                PrepareReceiptBeforeSaving(receipt);
            }

            if (ExpenseReportTransaction.InTransaction && receipt.ExpenseRecord != null)
            {
                bool includedInReport = false;
                ExpenseRecord record = ExpenseReportTransaction.GetExpenseRecord(receipt.ExpenseRecord.Id, out includedInReport);
                if (record != null)
                {
                    // Both receipt and record are flagged changed so the transaction writes them
                    // when it is committed.
                    receipt.IsChanged = receipt.ExpenseRecord.IsChanged = true;

                    if (receipt.Status == StatusType.DELETED)
                    {
                        receipt.ExpenseRecord.Status = StatusType.DELETED;
                        // A deleted expense outside the report is kept in the transaction as
                        // deleted when updates stay in memory, and nothing is stored. Otherwise
                        // the expense leaves the transaction, and storage is skipped only if it
                        // was part of the report.
                        if (!includedInReport && ExpenseReportTransaction.KeepUpdatesInMemory)
                        {
                            ExpenseReportTransaction.AddOrUpdateExpense(receipt.ExpenseRecord, receipt, true);
                            return;
                        }
                        else
                        {
                            ExpenseReportTransaction.RemoveExpense(receipt.ExpenseRecord.Id);
                            if (includedInReport)
                            {
                                return;
                            }
                        }
                    }
                    else if (record.OrganizationId == receipt.ExpenseRecord.OrganizationId)
                    {
                        ExpenseReportTransaction.AddOrUpdateExpense(receipt.ExpenseRecord, receipt, true);
                        // Example: with KeepNewInMemory set and the record included in the report,
                        // the update stays in the transaction and the method returns. If it was
                        // excluded and KeepUpdatesInMemory is false, it continues to storage.
                        if (ExpenseReportTransaction.KeepNewInMemory && (includedInReport || ExpenseReportTransaction.KeepUpdatesInMemory))
                        {
                            return;
                        }
                    }
                    else
                    {
                        // The record moved to another organization, so the transaction drops it
                        // and the change is stored normally below.
                        ExpenseReportTransaction.RemoveExpense(receipt.ExpenseRecord.Id);
                    }
                }
            }

            ReceiptManagerFactory.GetManager().UpdateReceipt(receipt);
            if (!ReorderReceipt(receipt))
            {
                AddOrUpdateItem<Receipt>(receipt, _receipts, _receiptsLocker, new ReceiptComparer());
            }
            // In search mode the parked pre-search list is updated too, so it is current when the
            // search ends.
            if (Instance.InSearchMode && _receiptsLocal != null && !ReorderReceipt(receipt))
            {
                AddOrUpdateItem<Receipt>(receipt, _receiptsLocal, _receiptsLocker, new ReceiptComparer());
            }

            ReloadPerson();

            if (doSync)
            {
                lock (_syncQueue)
                {
                    _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, 2));
                    _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, 4));
                    _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));
                    DoSync();
                }
            }
        }
        /// <summary>
        /// Batch form of UpdateReceipt. It has no transaction handling and always enqueues a sync,
        /// even for an empty list.
        /// </summary>
        public void UpdateReceipts(IList<Receipt> receipts)
        {
            ReceiptManagerFactory.GetManager().UpdateReceipts(receipts);
            foreach (Receipt r in receipts)
            {
                if (!ReorderReceipt(r))
                {

                    AddOrUpdateItem<Receipt>(r, _receipts, _receiptsLocker, new ReceiptComparer());
                }
                if (Instance.InSearchMode && _receiptsLocal != null && !ReorderReceipt(r))
                {
                    AddOrUpdateItem<Receipt>(r, _receiptsLocal, _receiptsLocker, new ReceiptComparer());
                }
            }
            lock (_syncQueue)
            {
                _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, 2));
                _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, 4));
                _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));
                DoSync();
            }
        }

        /// <summary>
        /// Removes by Id from the visible list: the parked pre-search list in search mode,
        /// otherwise _receipts. An unknown id changes nothing.
        /// </summary>
        internal void RemoveReceipt(String id)
        {
            int index = -1;
            if (InSearchMode)
            {
                index = _receiptsLocal.FindIndex(r =>
                {
                    return r.Id == id;
                });
            }
            else
            {
                index = _receipts.FindIndex(r =>
                {
                    return r.Id == id;
                });
            }

            if (index >= 0)
            {
                if (InSearchMode)
                {
                    _receiptsLocal.RemoveAt(index);
                }
                else
                {
                    _receipts.RemoveAt(index);
                }
            }
        }
        /// <summary>
        /// Finds the stored copy by Id in the list for the current mode. Only when the purchase
        /// date differs does it remove that copy and re-add the receipt through AddOrUpdateItem
        /// with the final flag set. It returns true only in that case, which tells callers not to
        /// add the receipt again.
        /// </summary>
        internal bool ReorderReceipt(Receipt receipt)
        {
            int index = -1;
            bool changed = false;
            Receipt r = null;
            List<Receipt> list = null;

            if (InSearchMode)
            {
                index = _receiptsLocal.FindIndex(r2 => r2.Id == receipt.Id);
                if (index >= 0)
                {
                    list = _receiptsLocal;
                    r = _receiptsLocal[index];
                }
            }
            else
            {
                index = _receipts.FindIndex(r2 => r2.Id == receipt.Id);
                if (index >= 0)
                {
                    list = _receipts;
                    r = _receipts[index];
                }
            }

            if (r != null)
            {
                if (r.PurchaseDateTime != receipt.PurchaseDateTime)
                {
                    changed = true;
                    list.RemoveAt(index);
                    AddOrUpdateItem(receipt, _receipts, _receiptsLocker, new ReceiptComparer(), true);
                }
            }
            return changed;
        }
        /// <summary>
        /// Sends the receipt to the server, then mirrors the returned copy locally and in the
        /// lists. It fires one Synchronized event and returns the server's copy.
        /// </summary>
        public async Task<Receipt> UpdateRemoteReceipt(Receipt receipt, bool prepareReceipt = false)
        {
            if (prepareReceipt)
            {
                PrepareReceiptBeforeSaving(receipt);
            }

            // Expense report
            if (ExpenseReportTransaction.InTransaction && receipt.ExpenseRecord != null)
            {
                bool includedInReport = false;
                ExpenseRecord record = ExpenseReportTransaction.GetExpenseRecord(receipt.ExpenseRecord.Id, out includedInReport);
                if (record != null)
                {
                    // A deletion on either the receipt or its record takes the expense out of the
                    // transaction. A same-organization edit updates the expense there instead.
                    if (receipt.ExpenseRecord.Status == StatusType.DELETED || receipt.Status == StatusType.DELETED)
                    {
                        ExpenseReportTransaction.RemoveExpense(receipt.ExpenseRecord.Id);
                    }
                    else if (record.OrganizationId == receipt.ExpenseRecord.OrganizationId)
                    {
                        ExpenseReportTransaction.AddOrUpdateExpense(receipt.ExpenseRecord, receipt, true);
                    }
                    else
                    {
                        ExpenseReportTransaction.RemoveExpense(receipt.ExpenseRecord.Id);
                        receipt.ExpenseRecord.Identifier = 0; // Set to zero so that it does not try to reuse the receipt from database.
                    }
                }
            }

            Receipt updated_receipt = await ReceiptManagerFactory.GetManager().UpdateRemoteReceipt(receipt);
            // The server copy is matched to any local copy by Id.
            Receipt originalReceipt = DataManager.GetReceipt(updated_receipt.Id);
            if(originalReceipt != null)
            {
                // Keeping the local Identifier lets SaveReceipt write over the existing local
                // receipt.
                updated_receipt.Identifier = originalReceipt.Identifier;
                DataManager.SaveReceipt(updated_receipt, true);
                LockReceipts();
                try
                {
                    // In search mode the parked list is merged and any matching search result is
                    // replaced in place. Outside search mode, _receipts is merged directly.
                    if (InSearchMode)
                    {
                        AddOrUpdateItem<Receipt>(updated_receipt, _receiptsLocal, _receiptsLocker, new ReceiptComparer());
                        int index = _receipts.FindIndex(r =>
                        {
                            return r.Id == updated_receipt.Id;
                        });
                        if (index >= 0)
                        {
                            _receipts[index] = updated_receipt;
                        }
                    }
                    else
                    {
                        AddOrUpdateItem<Receipt>(updated_receipt, _receipts, _receiptsLocker, new ReceiptComparer());
                    }
                }
                finally
                {
                    ReleaseReceipts();
                }
            }
            else
            {
                // With no local receipt, only the expense record from the server is stored.
                if(updated_receipt.ExpenseRecord != null)
                {
                    DataManager.SaveExpenseRecord(updated_receipt.ExpenseRecord);
                }
            }

            // Even without a local copy, a receipt shown in the search results is swapped for the
            // server version.
            if (originalReceipt == null)
            {
                LockReceipts();
                try
                {
                    if (InSearchMode)
                    {
                        int index = _receipts.FindIndex(r =>
                        {
                            return r.Id == updated_receipt.Id;
                        });
                        if (index >= 0)
                        {
                            _receipts[index] = updated_receipt;
                        }
                    }
                }
                finally
                {
                    ReleaseReceipts();
                }
            }

            UpdateFinishedEventArgs args = new UpdateFinishedEventArgs(UpdateType.Receipts, true, 1);
            Synchronized(this, args);

            return updated_receipt;
        }

        /// <summary>
        /// Finds the receipts in internal.
        /// </summary>
        /// <returns>The receipts in internal.</returns>
        /// <param name="searchString">Search string.</param>
        /// <param name="begin">If set to <c>true</c> begin.</param>
        protected async Task<ReceiptList> FindReceiptsInternal(string searchString = null, bool begin = false)
        {
            // begin starts a new query at offset 0. The first search ever parks the current list
            // in _receiptsLocal. Later searches keep that parked list and just drop the previous
            // results.
            if (begin)
            {
                _searchPosition = 0;
                _queryString = searchString;
                lock (_receiptsLocker)
                {
                    if (!_firstReceiptSearchDone)
                    {
                        _receiptsLocal = _receipts;
                    }
                    _receipts = new List<Receipt>();
                    _firstReceiptSearchDone = true;
                }
            }
            ReceiptList receipts;
            try
            {
                // Each call asks for the next page, ReceiptFetchMoreCount receipts starting at
                // _searchPosition.
                receipts = await ReceiptManagerFactory.GetManager().GetReceipts(_queryString, Utilities.ReceiptFetchMoreCount, _searchPosition);
            }
            catch (Exception)
            {
                //Parser Exception, we should receive a valid list
                Utilities.WriteLine("Oops");
                // Any failure yields null, which callers treat as no results.
                return null;
            }

            if (receipts != null)
            {
                // Example: a first page of 20 receipts moves _searchPosition from 0 to 20, so the
                // next call starts there.
                _searchPosition += receipts.Receipts.Count;
            }
            return receipts;
        }

        /// <summary>
        /// Finds the more receipts.
        /// </summary>
        /// <returns>The more receipts.</returns>
        protected async Task<ReceiptList> FindMoreReceipts()
        {
            var tcs = new TaskCompletionSource<ReceiptList>();

            // Continues the current query from _searchPosition and appends the page to the search
            // results in _receipts.
            _searchReceiptList = await FindReceiptsInternal(null, false);
            if (_searchReceiptList != null)
            {
                foreach (Receipt r in _searchReceiptList.Receipts)
                {
                    _receipts.Add(r);
                }
                tcs.SetResult(_searchReceiptList);
            }
            else
            {
                tcs.SetResult(null);
            }

            // The source is always completed above, so reading Result here does not block.
            return tcs.Task.Result;
        }

        /// <summary>
        /// Finds the receipts.
        /// </summary>
        /// <returns>The receipts.</returns>
        /// <param name="searchString">Search string.</param>
        public async Task<int> FindReceipts(string searchString)
        {
            // Returns -1 when another search or paging call is running. Otherwise it returns the
            // number of receipts on the first page, or 0 on failure.
            if (_inAsyncCall)
            {
                return -1;
            }
            LockReceipts();
            _inAsyncCall = true;
            SetSearchMode(true, SearchType.RECEIPTS);
            // Results go into _receipts, which FindReceiptsInternal has just replaced with an
            // empty list.
            _searchReceiptList = await FindReceiptsInternal(searchString, true);
            if (_searchReceiptList != null)
            {
                foreach (Receipt r in _searchReceiptList.Receipts)
                {
                    _receipts.Add(r);
                }
            }

            // The event reports success only when a page arrived, with that page's count.
            UpdateFinishedEventArgs args = new UpdateFinishedEventArgs(UpdateType.Receipts, _searchReceiptList != null, _searchReceiptList != null ? _searchReceiptList.Receipts.Count : 0);
            Synchronized(this, args);
            _inAsyncCall = false;
            ReleaseReceipts();
            return _searchReceiptList != null && _searchReceiptList.Receipts != null ? _searchReceiptList.Receipts.Count : 0;
        }

        /// <summary>
        /// The server-reported total for the current search, decremented by DeleteReceipts; 0 when
        /// no search has run.
        /// </summary>
        public int GetTotalReceiptSearchCount()
        {
            if (_searchReceiptList != null)
            {
                return _searchReceiptList.SearchCount;
            }
            return 0;
        }

        /// <summary>
        /// Shallow copy: a new list holding the same receipt objects.
        /// </summary>
        private List<Receipt> CloneList(IList<Receipt> list)
        {
            List <Receipt> clone = new List<Receipt>();
            foreach (Receipt r in list)
            {
                clone.Add(r);
            }
            return clone;
        }

        /// <summary>
        /// During a transaction, a receipt already known to the transaction or the local store is
        /// returned without calling the server.
        /// </summary>
        public async Task<Receipt> GetRemoteReceipt(String id)
        {
            if(ExpenseReportTransaction.InTransaction)
            {
                Receipt r = GetReceipt(id);
                if(r != null)
                {
                    return r;
                }
            }
            return await ReceiptManagerFactory.GetManager().GetRemoteReceipt(id);
        }

        /// <summary>
        /// Delegates to the receipt manager, which builds a receipt from the code and amount.
        /// </summary>
        public async Task<Receipt> AddReceipt(String receiptCode, double amount = 0)
        {
            return await ReceiptManagerFactory.GetManager().AddReceipt(receiptCode, amount);
        }

        /// <summary>
        /// Loads more receipts.
        /// </summary>
        /// <returns>The more receipts.</returns>
        /// <param name="count">Count.</param>
        public async Task<List<Receipt>> LoadMoreReceipts(int count = 20)
        {
            var result = new TaskCompletionSource<List<Receipt>>();
            if (_inAsyncCall)
            {
                result.SetResult(null);
                return result.Task.Result;
            }
            LockReceipts();
            _inAsyncCall = true;
            int localReceiptCount = 0;
            int totalReceiptCount = 0;
            // Outside search mode, local means receipts in the local store and total means the
            // person's receipt count. In search mode both relate to the search, and local equals
            // _receipts.Count, so the local-store branch is skipped.
            if (!_inSearchMode)
            {
                localReceiptCount = GetReceiptCount();
                totalReceiptCount = Person.ReceiptCount;
            }
            else
            {
                if (_searchReceiptList != null)
                {
                    localReceiptCount = _receipts.Count;
                    totalReceiptCount = _searchReceiptList.SearchCount;
                }
            }
            // Example: 40 stored and 20 in memory with count 20 fetches GetReceipts(20, 20) from
            // the local store.
            if (localReceiptCount > _receipts.Count)
            {
                await Task.Run(() =>
                {
                    // If the manager's list is not a List<Receipt>, the cast gives null and the
                    // result is null.
                    var additional = GetReceipts(_receipts.Count, count) as List<Receipt>;
                    if (additional != null)
                    {
                        // remove duplicates
                        List<Receipt> duplicates = new List<Receipt>();
                        foreach (Receipt r in additional)
                        {
                            // A false return from AddOrUpdateItem is taken as the receipt already
                            // being present. Such receipts are removed so only new ones are
                            // returned.
                            if (!AddOrUpdateItem(r, _receipts, _receiptsLocker, new ReceiptComparer(), true))
                            {
                                duplicates.Add(r);
                            }
                        }
                        foreach (Receipt r in duplicates)
                        {
                            additional.Remove(r);
                        }
                    }
                    result.SetResult(additional);
                });
            }
            else if (totalReceiptCount > _receipts.Count)
            {
                if (InSearchMode)
                {
                    _searchReceiptList = await FindMoreReceipts();
                    if (_searchReceiptList != null)
                    {
                        result.SetResult(_searchReceiptList.Receipts);
                    }
                    else
                    {
                        result.SetResult(null);
                    }
                }
                else
                {
                    // The number of receipts already uploaded serves as the server offset, clamped
                    // to 0.
                    int offset = DataManager.GetUploadedReceiptsCount();
                    if(offset < 0)
                    {
                        offset = 0;
                    }
                    //Get from api
                    var parser = new ReceiptParser();
                    try
                    {
                        // The remaining work runs in the callback, which completes result. The
                        // method waits on result below, so the flag and mutex stay held until the
                        // callback has run.
                        parser.GetReceipts(count, offset, ReceiptParser.SortParameter.DATE, ReceiptParser.SortOrder.DESCENDING, "", DateTime.MinValue, () =>
                        {
                            ReceiptList rlist = parser.Receipts;
                            if (rlist != null && Person != null)
                            {
                                // The server's totals overwrite the person's counts, so
                                // totalReceiptCount reflects them on the next call.
                                Person.ReceiptCount = rlist.TotalCount;
                                Person.NewReceiptCount = rlist.NewCount;
                                DataManager.SavePerson(Person, false, false, true, true);
                            }

                            if (rlist == null || rlist.Receipts == null || rlist.Receipts.Count == 0)
                            {
                                Utilities.WriteLine("CoreFacade: No receipt data downloaded, skipping");
                            }
                            else
                            {
                                Utilities.WriteLine("CoreFacade: Found " + rlist.Receipts.Count + " new receipts");
                                DataManager.SaveReceipts(rlist.Receipts);
                                Utilities.WriteLine("CoreFacade: Saved " + rlist.Receipts.Count + " receipt");
                            }

                            if (parser.Receipts != null)
                            {
                                if (parser.Receipts.Receipts != null)
                                {
                                    // remove duplicates
                                    List<Receipt> duplicates = new List<Receipt>();
                                    foreach (Receipt r in parser.Receipts.Receipts)
                                    {
                                        if (!AddOrUpdateItem(r, _receipts, _receiptsLocker, new ReceiptComparer(), true))
                                        {
                                            duplicates.Add(r);
                                        }
                                    }
                                    foreach (Receipt r in duplicates)
                                    {
                                        parser.Receipts.Receipts.Remove(r);
                                    }
                                }
                                result.SetResult(parser.Receipts.Receipts);
                            }
                            else
                            {
                                result.SetResult(null);
                            }
                        });
                    } catch
                    {
                        // A failure in starting the request completes the result with null, so the
                        // wait below does not hang.
                        result.SetResult(null);
                    }
                }
            }
            else
            {
                result.SetResult(null);
            }

            // Waits for whichever branch completes result, including the server callback, before
            // clearing the busy flag and releasing the mutex.
            await result.Task;

            _inAsyncCall = false;
            ReleaseReceipts();

            return result.Task.Result;
        }
    }
}
