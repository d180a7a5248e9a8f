/*
 * Pages notifications and offers into in-memory lists, and routes expense record and report reads
 * and writes through the expense manager, the active ExpenseReportTransaction, the local data
 * manager and the sync queue. Both LoadMore methods follow one pattern. They page from the local
 * store while it holds more items than the in-memory list, otherwise they ask the server parser,
 * and either way they keep only the items that AddOrUpdateItem accepts into the shared list.
 * Expense reads look inside an active transaction before falling back to the manager, and report
 * writes are refused while one is active. Offer and report writes queue an UP item and a NOP item
 * under the _syncQueue lock and then call DoSync, while record adds call Sync directly. The async
 * lookups compare remote and local copies and report a sync status.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.DAL;
using com.torrolix.mobile.core.SAL;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;

namespace com.torrolix.mobile.core
{
    public partial class CoreFacade
    {
        /// <summary>
        /// Returns the next page of notifications, or null when a load is already running, nothing
        /// more exists, or starting the server request throws. The source depends on counts: with
        /// 20 in memory, 25 stored locally and 40 on the server, the local store is paged from
        /// offset 20; with 20 stored locally instead, the server parser is asked for count items
        /// from offset 20. The page holds only items for which AddOrUpdateItem returned true.
        /// </summary>
        public async Task<List<Notification>> LoadMoreNotifications(int count)
        {
            // The result is completed either from a Task.Run body or from the parser callback, so
            // the method can await one task whatever branch supplied the data.
            TaskCompletionSource<List<Notification>> result = new TaskCompletionSource<List<Notification>>();

            // _inAsyncCall is shared with LoadMoreOffers, so a load of either kind in progress
            // makes this call return null at once, without taking the notification lock.
            if (_inAsyncCall)
            {
                result.SetResult(null);
                return result.Task.Result;
            }

            LockNotifications();
            _inAsyncCall = true;

            Int32 fromSO = 0;
            Int32 localnotificationCount = this.GetNotificationCount();
            // fromSO is the server total stored on Person; it is compared with the in-memory count
            // only when the local store has nothing beyond what is already in the list.
            fromSO = Person.NotificationCount;

            if (localnotificationCount > _notifications.Count)
            {
                await Task.Run(() =>
                {
                    // Reads count items starting at the in-memory count, so the offset follows how
                    // many notifications _notifications already holds. The as-cast yields null if
                    // the store returns another IList type, and that null becomes the result.
                    List<Notification> orders = GetNotifications(_notifications.Count, count) as List<Notification>;
                    if (orders != null)
                    {
                        List<Notification> removableItems = new List<Notification>();
                        //removing already added notifications
                        foreach (var item in orders)
                        {
                            // AddOrUpdateItem merges each item into _notifications under
                            // _notificationsLocker using NotificationComparer; items for which it
                            // returns false are collected here and dropped from the page handed
                            // back.
                            if (!AddOrUpdateItem<Notification>(
                                item, _notifications, _notificationsLocker, new NotificationComparer(), true))
                            {
                                removableItems.Add(item);
                            }
                        }

                        //calling RemoveAll is not an option here because it may give true for an other item
                        //wich has already been added so that item will not be displayed then
                        foreach (var item in removableItems)
                        {
                            orders.Remove(item);
                        }
                    }
                    result.SetResult(orders);
                });
            }
            else if (fromSO > _notifications.Count)
            {
                NotificationParser parser = new NotificationParser();
                try
                {
                    // Asks for count items from an offset equal to the in-memory count, newest
                    // created first, with DateTime.MinValue as the date argument; the data arrives
                    // through the callback, which completes result.
                    parser.GetNotifications(count, _notifications.Count, NotificationParser.SortParameter.CREATED,
                        NotificationParser.SortOrder.DESCENDING, DateTime.MinValue,
                        new Action(() =>
                        {
                            NotificationList notifications = parser.Notifications;

                            if (notifications != null && Person != null)
                            {
                                // The server totals are copied onto Person and persisted, so a
                                // later call compares fromSO against the fresh total.
                                Person.NotificationCount = notifications.TotalCount;
                                Person.NewNotificationCount = (notifications.NewCount);

                                //write down people info
                                DataManager.SavePerson(Person, false, false, true, true);
                            }

                            if (notifications == null || notifications.Notifications == null
                                                      || notifications.Notifications.Count == 0)
                            {
                                Utilities.WriteLine("CoreFacade: No notifications data downloaded, skipping");
                            }
                            else
                            {
                                Utilities.WriteLine("CoreFacade: Found " + notifications.Notifications.Count +
                                                    " new notifications");
                                // Downloaded notifications are saved to local storage before
                                // merging, which lets a later call page them through the local
                                // branch.
                                DataManager.SaveNotifications(notifications.Notifications);
                                Utilities.WriteLine("CoreFacade: Saved " + notifications.Notifications.Count +
                                                    " offers");
                            }

                            // The merge applies the local-branch rule to the parser's own list, so
                            // the list handed back contains only items AddOrUpdateItem accepted.
                            if (parser.Notifications != null)
                            {
                                if (parser.Notifications.Notifications != null)
                                {
                                    List<Notification> removableItems = new List<Notification>();
                                    //removing already added notifications
                                    foreach (var item in parser.Notifications.Notifications)
                                    {
                                        if (!AddOrUpdateItem<Notification>(
                                            item, _notifications, _notificationsLocker,
                                            new NotificationComparer(), true))
                                        {
                                            removableItems.Add(item);
                                        }
                                    }

                                    //calling RemoveAll is not an option here because it may give true for an other item
                                    //wich has already been added so that item will not be displayed then
                                    foreach (var item in removableItems)
                                    {
                                        parser.Notifications.Notifications.Remove(item);
                                    }
                                }

                                result.SetResult(parser.Notifications.Notifications);
                            }
                            else
                            {
                                result.SetResult(null);
                            }

                            // The callback clears _inAsyncCall when it runs; the method body also
                            // clears it before awaiting the result.
                            _inAsyncCall = false;
                        }));
                }
                catch
                {
                    // An exception while starting the server request yields a null page instead of
                    // propagating to the caller.
                    result.SetResult(null);
                }
            }
            else
            {
                // Neither the local store nor the server total exceeds the in-memory count, so
                // there is nothing more to load.
                result.SetResult(null);
            }

            // The flag and the notification lock are released here, before result is awaited; the
            // awaited value is whatever the chosen branch set.
            _inAsyncCall = false;
            ReleaseNotifications();
            return await result.Task;
        }

        /// <summary>
        /// Delegates to the update manager, which tracks whether a notification update is running.
        /// </summary>
        public bool IsUpdatingNotifications()
        {
            return (UpdateManagerFactory.GetManager().IsUpdatingNotifications());
        }

        /// <summary>
        /// Blocks until the calling thread owns _offerMutex; each call needs a matching
        /// ReleaseOffers.
        /// </summary>
        protected void LockOffers()
        {
            _offerMutex.WaitOne();
            Utilities.WriteLine("Thread {0} owns offer mutex", Thread.CurrentThread.ManagedThreadId);
        }

        protected void ReleaseOffers()
        {
            _offerMutex.ReleaseMutex();
            Utilities.WriteLine("Thread {0} released offer mutex", Thread.CurrentThread.ManagedThreadId);
        }

        /// <summary>
        /// Empties the in-memory offer list under the same mutex that LoadMoreOffers takes, so the
        /// two do not run at once.
        /// </summary>
        protected void ClearOffers()
        {
            LockOffers();
            _offers.Clear();
            ReleaseOffers();
        }

        public IList<Offer> GetOffers()
        {
            return (OfferManagerFactory.GetManager().GetOffers());
        }

        /// <summary>
        /// Pages offers from the local store through the offer manager; LoadMoreOffers passes the
        /// in-memory count as the offset.
        /// </summary>
        public IList<Offer> GetOffers(Int32 offset, Int32 max)
        {
            return (OfferManagerFactory.GetManager().GetOffers(offset, max));
        }

        public Offer GetOffer(Int32 id)
        {
            return (OfferManagerFactory.GetManager().GetOffer(id));
        }

        public Int32 GetOfferCount()
        {
            return (OfferManagerFactory.GetManager().GetOfferCount());
        }

        /// <summary>
        /// Saves the offer through the manager, reloads Person, then queues an upload under the
        /// sync-queue lock.
        /// </summary>
        public void UpdateOffer(Offer offer)
        {
            OfferManagerFactory.GetManager().UpdateOffer(offer);
            ReloadPerson();

            lock (_syncQueue)
            {
                // Code 32 is the sync type shared by UpdateOffer and UpdateOffers. The NOP item
                // follows it, and DoSync runs while the lock is still held, so the enqueuing
                // methods here, which all take the same lock, cannot slip an item between the pair
                // and the start of processing.
                _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, 32));
                _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));
                DoSync();
            }
        }

        /// <summary>
        /// Same upload sequence as UpdateOffer, applied after the manager saves a whole list of
        /// offers.
        /// </summary>
        public void UpdateOffers(List<Offer> offers)
        {
            OfferManagerFactory.GetManager().UpdateOffers(offers);
            ReloadPerson();

            lock (_syncQueue)
            {
                _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, 32));
                _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));
                DoSync();
            }
        }

        /// <summary>
        /// Offer counterpart of LoadMoreNotifications, with the same counts and branches, using
        /// _offers, _offersLocker, OfferComparer and Person.OfferCount. Unlike the notification
        /// version, its server callback does not clear _inAsyncCall.
        /// </summary>
        public async Task<List<Offer>> LoadMoreOffers(int count)
        {
            var result = new TaskCompletionSource<List<Offer>>();

            // Shares _inAsyncCall with LoadMoreNotifications, so either load in progress makes
            // this return null immediately.
            if (_inAsyncCall)
            {
                result.SetResult(null);
                return result.Task.Result;
            }

            LockOffers();
            _inAsyncCall = true;

            Int32 fromSO = 0;
            Int32 localOfferCount = this.GetOfferCount();
            fromSO = Person.OfferCount;

            Utilities.WriteLine("LoadMoreOffers is working");
            if (localOfferCount > _offers.Count)
            {
                await Task.Run(() =>
                {
                    // Example: with 10 offers in memory and count 10, local items 10 to 19 are
                    // read, and any that AddOrUpdateItem rejects are removed from the returned
                    // page.
                    List<Offer> orders = GetOffers(_offers.Count, count) as List<Offer>;
                    if (orders != null)
                    {
                        var removableItems = new List<Offer>();
                        //removing already added offers
                        foreach (var item in orders)
                        {
                            if (!AddOrUpdateItem(
                                item, _offers, _offersLocker, new OfferComparer(), true))
                            {
                                removableItems.Add(item);
                            }
                        }

                        //calling RemoveAll is not an option here because it may give true for an other item
                        //wich has already been added so that item will not be displayed then
                        foreach (var item in removableItems)
                        {
                            orders.Remove(item);
                        }
                    }
                    result.SetResult(orders);
                });
            }
            else if (fromSO > _offers.Count)
            {
                OfferParser parser = new OfferParser();
                try
                {
                    // Requests count offers after the ones already in memory, newest created
                    // first; the callback saves them, updates Person's offer totals and completes
                    // result.
                    parser.GetOffers(count, _offers.Count, OfferParser.SortParameter.CREATED,
                        OfferParser.SortOrder.DESCENDING, DateTime.MinValue, new Action(() =>
                        {
                            Utilities.WriteLine("LoadMoreOffers got data");
                            OfferList offers = parser.Offers;

                            if (offers != null && Person != null)
                            {
                                Person.OfferCount = offers.TotalCount;
                                Person.NewOfferCount = (offers.NewCount);

                                //write down people info
                                DataManager.SavePerson(Person, false, false, true, true);
                            }

                            if (offers == null || offers.Offers == null || offers.Offers.Count == 0)
                            {
                                Utilities.WriteLine("CoreFacade: No offers data downloaded, skipping");
                            }
                            else
                            {
                                Utilities.WriteLine("CoreFacade: Found " + offers.Offers.Count + " new offers");
                                // Saving the downloaded page locally raises GetOfferCount, so the
                                // next call can page through the local branch.
                                DataManager.SaveOffers(offers.Offers);
                                Utilities.WriteLine("CoreFacade: Saved " + offers.Offers.Count + " offers");
                            }

                            if (parser.Offers != null)
                            {
                                if (parser.Offers.Offers != null)
                                {
                                    var removableItems = new List<Offer>();
                                    //removing already added offers
                                    foreach (var item in parser.Offers.Offers)
                                    {
                                        if (!AddOrUpdateItem(
                                            item, _offers, _offersLocker, new OfferComparer(), true))
                                        {
                                            removableItems.Add(item);
                                        }
                                    }

                                    //calling RemoveAll is not an option here because it may give true for an other item
                                    //wich has already been added so that item will not be displayed then
                                    foreach (var item in removableItems)
                                    {
                                        parser.Offers.Offers.Remove(item);
                                    }
                                }

                                // Returns the parser's own list after the rejected items have been
                                // removed from it.
                                result.SetResult(parser.Offers.Offers);
                            }
                            else
                            {
                                result.SetResult(null);
                            }
                        }));
                }
                catch
                {
                    result.SetResult(null);
                }
            }
            else
            {
                result.SetResult(null);
            }

            // Released before awaiting result; the returned list comes from whichever branch
            // completed it.
            _inAsyncCall = false;
            ReleaseOffers();
            return await result.Task;
        }

        /// <summary>
        /// Passes the coupon id to the offer manager and returns its response unchanged.
        /// </summary>
        public async Task<Response> RedeemCoupon(string couponId)
        {
            Response res = await OfferManagerFactory.GetManager().RedeemCoupon(couponId);
            return res;
        }

        public bool IsUpdatingOffers()
        {
            return (UpdateManagerFactory.GetManager().IsUpdatingOffers());
        }

        /// <summary>
        /// These expense reads go straight to the manager from ExpenseManagerFactory and do not
        /// consult the report transaction.
        /// </summary>
        public IList<ExpenseRecord> GetExpenseRecords()
        {
            return ExpenseManagerFactory.GetManager().GetExpenseRecords();
        }

        public IList<ExpenseReport> GetExpenseReports()
        {
            return ExpenseManagerFactory.GetManager().GetExpenseReports();
        }

        public int GetUnusedExpenseCountByOrganization(String organizationId)
        {
            return ExpenseManagerFactory.GetManager().GetUnusedExpenseRecordCountByOrganization(organizationId);
        }

        /// <summary>
        /// The defaults ask for unused records and not used ones; both flags are forwarded to the
        /// manager unchanged.
        /// </summary>
        public IList<ExpenseRecord> GetExpenseRecordsByVerificationTypeAndOrganization(VerificationType type, String organizationId, Boolean getUnusedRecords = true, Boolean getUsedRecords = false)
        {
            return ExpenseManagerFactory.GetManager().GetExpenseRecordsByVerificationTypeAndOrganization(type,organizationId,getUnusedRecords,getUsedRecords);
        }

        public IList<ExpenseRecord> GetUnusedExpenseRecordsByOrganization(String organizationId)
        {
            return ExpenseManagerFactory.GetManager().GetUnusedExpenseRecordsByOrganization(organizationId);
        }

        public IList<ExpenseRecord> GetUnusedDisconnectedExpenseRecordsByOrganization(String organizationId)
        {
            return ExpenseManagerFactory.GetManager().GetUnusedDisconnectedExpenseRecordsByOrganization(organizationId);
        }
        public int GetExpenseReportCountByOrganization(String organizationId)
        {
            return ExpenseManagerFactory.GetManager().GetExpenseReportCountByOrganization(organizationId);
        }
        /// <summary>
        /// Overload that narrows the count to reports having one of the given statuses.
        /// </summary>
        public int GetExpenseReportCountByOrganization(String organizationId, StatusType[] statuses)
        {
            return ExpenseManagerFactory.GetManager().GetExpenseReportCountByOrganization(organizationId,statuses);
        }

        public IList<ExpenseReport> GetExpenseReportsByOrganization(String organizationId)
        {
            return ExpenseManagerFactory.GetManager().GetExpenseReportsByOrganization(organizationId);
        }
        /// <summary>
        /// Looks up by local integer identifier. While a transaction is active, its copy is
        /// preferred, because records created in memory during the transaction exist only there.
        /// The stored record is read only when the transaction has none with that identifier.
        /// </summary>
        public ExpenseRecord GetExpenseRecord(Int32 identifier)
        {
            if (ExpenseReportTransaction.InTransaction)
            {
                Boolean reportChanged = false;
                // The reportChanged flag from the transaction lookup is not used here.
                ExpenseRecord record = ExpenseReportTransaction.GetExpenseRecord(identifier, out reportChanged);

                if (record != null)
                {
                    return record;
                }
            }

            return ExpenseManagerFactory.GetManager().GetExpenseRecord(identifier);
        }

        /// <summary>
        /// Returns the local record, refreshed from the server when a network is available,
        /// together with one of the statuses NORMAL, REPORT_LOCKED, UPDATED, REMOVED or
        /// REPORT_MOVED. Without a network, or when the server returns nothing, the local lookup
        /// result comes back with NORMAL.
        /// </summary>
        public async Task<RecordAndSyncStatus> GetExpenseRecordAsync(string id)
        {
            var result = new RecordAndSyncStatus { SyncStatus = RecordSyncStatus.NORMAL };

            //do a lookup locally
            ExpenseRecord localRecord = GetExpenseRecord(id);

            //do a lookup remotely if we have network, this might update our local
            if (HasNetwork())
            {
                var parser = new RemoteParser<ExpenseRecord, ExpenseRecordList>(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);

                // The remote copy decides what follows; the local copy serves only for comparison.
                var remoteRecord = await GetRemoteExpenseRecord(id);
                if (remoteRecord != null)
                {
                    // A record whose report the server reports as locked is not saved locally; the
                    // method returns REPORT_LOCKED without assigning Record.
                    if (remoteRecord.ExpenseReportId != null)
                    {
                        ReportAndSyncStatus report = await GetExpenseReportAsync(remoteRecord.ExpenseReportId);
                        if (report.SyncStatus == ReportSyncStatus.LOCKED)
                        {
                            result.SyncStatus = RecordSyncStatus.REPORT_LOCKED;
                            return result;
                        }
                    }

                    // Forces a save when the local fuel-benefits record lacks OdometerEndPrev but
                    // the remote copy has one, even if LastUpdated has not advanced.
                    var subSistanceChanged = false;

                    if (localRecord != null)
                        if (localRecord.FuelBenefitsSpecificationVerification != null)
                            if (localRecord.VerificationType == VerificationType.FUEL_BENEFITS)
                            {
                                if (!localRecord.FuelBenefitsSpecificationVerification.OdometerEndPrev.HasValue)
                                {
                                    if (remoteRecord.FuelBenefitsSpecificationVerification.OdometerEndPrev.HasValue)
                                    {
                                        subSistanceChanged = true;
                                    }
                                }
                            }

                    // The remote copy is saved when there is no local record, when it is newer, or
                    // when the odometer check set the flag. Example: local LastUpdated 10:00 and
                    // remote 10:05 saves it and reports UPDATED; with equal timestamps the local
                    // copy stays and the status stays NORMAL.
                    if (localRecord == null || (remoteRecord.LastUpdated > localRecord.LastUpdated) || subSistanceChanged)
                    {
                        result.SyncStatus = RecordSyncStatus.UPDATED;

                        // The identifier returned by SaveExpenseRecord is published to internal
                        // handling and the Synchronized event; a value of 0 is treated below as
                        // the record having been removed.
                        Int32 recordId = DataManager.SaveExpenseRecord(remoteRecord);

                        var updateArgs = new UpdateFinishedEventArgs(UpdateType.Expenses, true, 1, new List<Int32> { recordId });
                        HandleFinishedUpdateInternal(updateArgs);

                        Synchronized.Invoke(this, updateArgs);

                        if (recordId == 0)
                        {
                            result.SyncStatus = RecordSyncStatus.REMOVED;
                            return result;
                        }
                        else if (localRecord != null && localRecord.ExpenseReportId != remoteRecord.ExpenseReportId)
                        {
                            // When the record changed reports, the previous report is read by the
                            // local record's old report id and returned in ReportOld. A record
                            // that had no report leaves ReportOld unset but still yields
                            // REPORT_MOVED.
                            if (!String.IsNullOrEmpty(localRecord.ExpenseReportId))
                                result.ReportOld = GetExpenseReport(localRecord.ExpenseReportId);
                            result.SyncStatus = RecordSyncStatus.REPORT_MOVED;
                        }

                        // From here the remote copy is what the caller receives.
                        localRecord = remoteRecord;
                    }
                }
            }

            result.Record = localRecord;

            return result;
        }

        /// <summary>
        /// String-id counterpart of GetExpenseRecord(Int32), with the same transaction-first
        /// lookup.
        /// </summary>
        public ExpenseRecord GetExpenseRecord(String id)
        {
            if (ExpenseReportTransaction.InTransaction)
            {
                Boolean reportChanged = false;
                ExpenseRecord record = ExpenseReportTransaction.GetExpenseRecord(id, out reportChanged);

                if (record != null)
                {
                    return record;
                }
            }

            return ExpenseManagerFactory.GetManager().GetExpenseRecord(id);
        }

        /// <summary>
        /// During a transaction only the transaction's own report is served from memory; any other
        /// identifier is read from the manager.
        /// </summary>
        public ExpenseReport GetExpenseReport(Int32 identifier)
        {
            if (ExpenseReportTransaction.InTransaction)
            {
                if (ExpenseReportTransaction.Report.Identifier == identifier)
                {
                    return ExpenseReportTransaction.Report;
                }
            }

            return ExpenseManagerFactory.GetManager().GetExpenseReport(identifier);
        }

        public ExpenseReport GetExpenseReport(String id)
        {
            if (ExpenseReportTransaction.InTransaction)
            {
                if (ExpenseReportTransaction.Report.Id == id)
                {
                    return ExpenseReportTransaction.Report;
                }
            }
            return ExpenseManagerFactory.GetManager().GetExpenseReport(id);
        }

        /// <summary>
        /// Returns the report by string id, refreshed from the server only when it exists locally
        /// and a network is available. A report the server marks as not editable is stored and
        /// flagged LOCKED whatever its timestamp. An editable one is stored and flagged UPDATED
        /// only when its LastUpdated is newer; otherwise the status stays NORMAL.
        /// </summary>
        public async Task<ReportAndSyncStatus> GetExpenseReportAsync(string id)
        {
            var result = new ReportAndSyncStatus { SyncStatus = ReportSyncStatus.NORMAL };

            //do a lookup locally
            var report = GetExpenseReport(id);

            //do a lookup remotely if we have network, this might update our local
            if (report != null && HasNetwork())
            {
                var parser = new RemoteParser<ExpenseReport, ExpenseReportList>(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
                var remoteReport = await GetRemoteExpenseReport(report.Id);
                if (remoteReport != null)
                {
                    var save = false;
                    if (!remoteReport.IsEditable())
                    {
                        result.SyncStatus = ReportSyncStatus.LOCKED;
                        save = true;
                    }
                    else if (remoteReport.LastUpdated > report.LastUpdated)
                    {
                        result.SyncStatus = ReportSyncStatus.UPDATED;
                        save = true;
                    }

                    if (save)
                    {
                        DataManager.SaveExpenseReport(remoteReport);
                        // The saved report's identifier goes to internal handling and the
                        // Synchronized event, then Sync is called with type 8192.
                        var updateArgs = new UpdateFinishedEventArgs(UpdateType.ExpenseReports, true, 1, new List<int> { remoteReport.Identifier });
                        HandleFinishedUpdateInternal(updateArgs);
                        Synchronized.Invoke(this, updateArgs);
                        Sync(8192, true);
                    }
                }
                report = remoteReport;
            }

            result.Report = report;

            return result;
        }

        /// <summary>
        /// Refused during a transaction. Outside one, the report is stored through the manager and,
        /// unless doUpload is false, queued for upload with code 16, the code also used for report
        /// updates and deletes.
        /// </summary>
        public int AddExpenseReport(ExpenseReport expenseReport, bool doUpload = true)
        {
            if (ExpenseReportTransaction.InTransaction)
            {
                throw new InvalidOperationException("Can't call AddExpenseReport when in ExpenseReport transaction state.");
            }

            int retVal = ExpenseManagerFactory.GetManager().AddExpenseReport(expenseReport);

            if (doUpload)
            {
                lock (_syncQueue)
                {
                    _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, 16));
                    _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));
                    DoSync();
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns a new report from the manager; no sync item is queued here, unlike
        /// AddExpenseReport.
        /// </summary>
        public ExpenseReport CreateExpenseReport(String name, String organizationId)
        {
            return ExpenseManagerFactory.GetManager().CreateExpenseReport(name,organizationId);
        }

        /// <summary>
        /// Refused during a transaction; otherwise it saves through the manager and queues the same
        /// code-16 upload sequence as AddExpenseReport.
        /// </summary>
        public void UpdateExpenseReport(ExpenseReport expenseReport, bool doUpload = true)
        {
            if (ExpenseReportTransaction.InTransaction)
            {
                throw new InvalidOperationException("Can't call UpdateExpenseReport when in ExpenseReport transaction state.");
            }

            ExpenseManagerFactory.GetManager().UpdateExpenseReport(expenseReport);

            if (doUpload)
            {
                lock (_syncQueue)
                {
                    _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, 16));
                    _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));
                    DoSync();
                }
            }
        }

        /// <summary>
        /// Deletes a report after detaching its records, and returns false instead when sync types
        /// 8 or 16 are running, when the report's remote status is not NORMAL, or when any record's
        /// remote status is not NORMAL.
        /// </summary>
        public async Task<bool> DeleteExpenseReportAndClearExpenseRecordsAsync(ExpenseReport report)
        {
            if (ExpenseReportTransaction.InTransaction)
            {
                throw new InvalidOperationException("Can't call DeleteExpenseReport when in ExpenseReport transaction state. Call ExpenseReportTransaction.DeleteExpenseReport() instead.");
            }

            if (Instance.IsSynchronizing(new int[]{ 8, 16 }))
            {
                return false;
            }

            // A report that the server shows as locked or updated stops the delete before any
            // record is touched.
            var r = await GetExpenseReportAsync(report.Id);
            if (r.SyncStatus != ReportSyncStatus.NORMAL)
            {
                return false;
            }
            
            IList<ExpenseRecord> records = GetExpenseRecordsByExpenseReport(report.Id);

            // Each record is checked against the server before its report id is cleared in memory.
            // UpdateExpenseRecords runs only after the loop, so an early return leaves the stored
            // records unchanged, although records already visited have ExpenseReportId null in
            // memory.
            foreach (var rec in records)
            {
                var r2 = await GetExpenseRecordAsync(rec.Id);
                if (r2.SyncStatus != RecordSyncStatus.NORMAL)
                {
                    return false;
                }

                rec.ExpenseReportId = null;
            }

            // Records are detached and saved first, and only then is the report deleted.
            UpdateExpenseRecords(records);

            DeleteExpenseReport(report);

            return true;
        }

        /// <summary>
        /// Synchronous variant that checks only the running sync types 8 and 16 and skips the
        /// remote status checks made by the async version.
        /// </summary>
        public bool DeleteExpenseReportAndClearExpenseRecords(ExpenseReport report)
        {
            if (ExpenseReportTransaction.InTransaction)
            {
                throw new InvalidOperationException("Can't call DeleteExpenseReport when in ExpenseReport transaction state. Call ExpenseReportTransaction.DeleteExpenseReport() instead.");
            }

            if (Instance.IsSynchronizing(new int[] { 8, 16 }))
            {
                return false;
            }

            IList<ExpenseRecord> records = GetExpenseRecordsByExpenseReport(report.Id);

            foreach (var rec in records)
            {
                rec.ExpenseReportId = null;
            }

            UpdateExpenseRecords(records);

            DeleteExpenseReport(report);

            return true;
        }

        /// <summary>
        /// Deletion only sets Status to DELETED and saves the report through the manager's update.
        /// The report stays in storage, and the change is queued for upload like any other report
        /// update.
        /// </summary>
        public void DeleteExpenseReport(ExpenseReport expenseReport, bool doUpload = true)
        {
            if (ExpenseReportTransaction.InTransaction)
            {
                throw new InvalidOperationException("Can't call DeleteExpenseReport when in ExpenseReport transaction state. Call ExpenseReportTransaction.DeleteExpenseReport() instead.");
            }

            expenseReport.Status = StatusType.DELETED;
            ExpenseManagerFactory.GetManager().UpdateExpenseReport(expenseReport);

            if (doUpload)
            {
                lock (_syncQueue)
                {
                    _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.UP, 16));
                    _syncQueue.Enqueue(new SyncQueueItem(SyncQueueItemDirection.NOP, 0));
                    DoSync();
                }
            }
        }

        /// <summary>
        /// The status, ongoing, submitted and paid queries pass straight to the manager, and a null
        /// organizationId is forwarded as given.
        /// </summary>
        public IList<ExpenseReport> GetExpenseReportsByStatus(StatusType[] statuses)
        {
            return ExpenseManagerFactory.GetManager().GetExpenseReportsByStatus(statuses);
        }

        public IList<ExpenseReport> GetOngoingExpenseReports(String organizationId = null)
        {
            return ExpenseManagerFactory.GetManager().GetOngoingExpenseReports(organizationId);
        }

        public IList<ExpenseReport> GetSubmittedExpenseReports(String organizationId = null)
        {
            return ExpenseManagerFactory.GetManager().GetSubmittedExpenseReports(organizationId);
        }

        public IList<ExpenseReport> GetPaidExpenseReports(String organizationId = null)
        {
            return ExpenseManagerFactory.GetManager().GetPaidExpenseReports(organizationId);
        }

        public int GetOngoingExpenseReportCountByOrganization(String organizationId)
        {
            return ExpenseManagerFactory.GetManager().GetOngoingExpenseReportCountByOrganization(organizationId);
        }

        public int GetSumbittedExpenseReportCountByOrganization(String organizationId)
        {
            return ExpenseManagerFactory.GetManager().GetSumbittedExpenseReportCountByOrganization(organizationId);
        }

        public int GetPaidExpenseReportCountByOrganization(String organizationId)
        {
            return ExpenseManagerFactory.GetManager().GetPaidExpenseReportCountByOrganization(organizationId);
        }

        /// <summary>
        /// Prepares the verification that matches ClassType before adding. At most one prepare
        /// method runs, and none runs when prepareVerification is false or the type has no branch.
        /// Verification is read unconditionally, so it must be set.
        /// </summary>
        public int AddExpenseRecord(ExpenseRecord expenseRecord, bool doUpload = true, bool prepareVerification = true)
        {
            //If type = RECEIPT then create and store ReceiptSpecificationVerification
            if (expenseRecord.Verification.ClassType == VerificationType.RECEIPT && prepareVerification)
            {
                PrepareReceiptVerificationBeforeSaving(expenseRecord);
            }
            else if (expenseRecord.Verification.ClassType == VerificationType.CAR_SPECIFICATION && prepareVerification)
            {
                PreparCarSpecificationBeforeSaving(expenseRecord);
            }
            else if (expenseRecord.Verification.ClassType == VerificationType.SUBSISTENCE_ALLOWANCE && prepareVerification)
            {
                PreparSubsistenceAllowanceBeforeSaving(expenseRecord);
            }
            else if (expenseRecord.Verification.ClassType == VerificationType.FUEL_BENEFITS && prepareVerification)
            {
                PrepareFuelBenefitsBeforeSaving(expenseRecord);
            }

            return AddExpenseRecordInternal(expenseRecord, doUpload);
        }

        /// <summary>
        /// Should only be used internaly (can by external classes)
        /// </summary>
        public int AddExpenseRecordInternal(ExpenseRecord expenseRecord, bool doUpload = true)
        {
            // Holds the local identifier from the manager, or a temporary identifier when the
            // record is kept in memory during a transaction.
            int retVal = 0;

            // The record is stored through the manager unless a transaction is active and
            // KeepNewInMemory is set. In that case it exists only in memory, with a fresh GUID id
            // and a temporary identifier.
            if (!ExpenseReportTransaction.InTransaction || !ExpenseReportTransaction.KeepNewInMemory)
            {
                //retVal is the the local id or identifier
                retVal = ExpenseManagerFactory.GetManager().AddExpenseRecord(expenseRecord);
            }
            else
            {
                expenseRecord.Id = Guid.NewGuid().ToString();
                retVal = expenseRecord.Identifier = UniqueTempIdentifier;
                expenseRecord.IsChanged = true;
                expenseRecord.InMemory = true;

                if (expenseRecord.Verification !=null)
                {
                    // The verification takes the record's new id so the two stay linked while the
                    // record is not stored.
                    expenseRecord.Verification.Id = expenseRecord.Id;
                }
            }

            //If we are in a report transaction and the expense record is new we also add it to transaction
            if (ExpenseReportTransaction.InTransaction && expenseRecord.OrganizationId == ExpenseReportTransaction.Report.OrganizationId)
            {
                // Records of the transaction report's organization go to IncludedExpenses when
                // they belong to that report and to ExcludedExpenses otherwise; records of another
                // organization join neither list.
                if (ExpenseReportTransaction.Report.Id == expenseRecord.ExpenseReportId)
                {
                    ExpenseReportTransaction.IncludedExpenses.AddFirst(expenseRecord, null, ExpenseReportTransaction.KeepNewInMemory);
                }
                else
                {
                    ExpenseReportTransaction.ExcludedExpenses.AddFirst(expenseRecord, null, ExpenseReportTransaction.KeepNewInMemory);
                }

                // Records kept in memory return here, so no sync is started for them.
                if (ExpenseReportTransaction.KeepNewInMemory)
                {
                    return retVal;
                }
            }

            //We are not saving Expenses when in a transaction but first when a transaction has ended
            if (doUpload)
            {
                lock (_syncQueue)
                {
                    // During a transaction whose report has changed, with new records stored
                    // directly, the report sync 16 is started before the record syncs 2048 and
                    // 32768.
                    if (ExpenseReportTransaction.InTransaction && ExpenseReportTransaction.Report.IsChanged && !ExpenseReportTransaction.KeepNewInMemory)
                    {
                        Sync(16, true);
                    }

                    Sync(new int[] { 2048, 32768 });
                }
            }

            return retVal;
        }

        /// <summary>
        /// Runs the same verification preparation as AddExpenseRecord and then requires an existing
        /// id. The check comes after preparation, so a record without an id is still prepared
        /// before the exception is thrown.
        /// </summary>
        public void UpdateExpenseRecord(ExpenseRecord expenseRecord, bool doUpload = true, bool prepareCustomFields = true)
        {
            if (expenseRecord.Verification.ClassType == VerificationType.RECEIPT && prepareCustomFields)
            {
                PrepareReceiptVerificationBeforeSaving(expenseRecord);
            }
            else if (expenseRecord.Verification.ClassType == VerificationType.CAR_SPECIFICATION && prepareCustomFields)
            {
                PreparCarSpecificationBeforeSaving(expenseRecord);
            }
            else if (expenseRecord.Verification.ClassType == VerificationType.SUBSISTENCE_ALLOWANCE && prepareCustomFields)
            {
                PreparSubsistenceAllowanceBeforeSaving(expenseRecord);
            }
            else if (expenseRecord.Verification.ClassType == VerificationType.FUEL_BENEFITS && prepareCustomFields)
            {
                PrepareFuelBenefitsBeforeSaving(expenseRecord);
            }

            if (String.IsNullOrEmpty(expenseRecord.Id))
            {
                throw new InvalidOperationException("Expense seems to be a new expense because id is missing, use AddExpenseRecord instead.");
            }

            // Saving and any upload are left to UpdateExpenseRecordInternal, which receives the
            // caller's doUpload flag.
            UpdateExpenseRecordInternal(expenseRecord, doUpload);
        }
    }
}
