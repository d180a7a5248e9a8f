/*
 * Pushes locally changed records to the server and writes the server's returned copies back
 * through DataManager. The record types are stores, receipts, the person, tags, expense reports,
 * offers, notifications, expense records and card transactions. Each batch method except
 * UploadPerson takes the shared one-slot semaphore and sets IsUpdating. It then reads the changed
 * items, raises UploadStarted with their identifiers and awaits a per-item helper for each item in
 * turn, clearing that item's entry in the in-progress dictionary afterwards. Finally it raises
 * UploadFinished with the same event-args object. Each helper wraps a callback-style parser call
 * in a TaskCompletionSource so the batch loop can await it and catch its failure.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using com.torrolix.mobile.core.SAL;
using com.torrolix.mobile.core.DL;
using com.torrolix.mobile.core.DAL;

using SQLite;
using RestSharp;
using SQLiteNetExtensions.Attributes;
using Newtonsoft.Json;
using System.Threading;

#endregion

namespace com.torrolix.mobile.core.BL
{
    static class UploadManager
    {
        #region Private classes

        /// <summary>
        /// Key type for _ongoingUploads. It pairs a local Identifier with an UploadType, so the
        /// same number used by two record kinds gives two separate entries.
        /// </summary>
        private class Upload
        {
            /// <summary>
            /// Compares keys by value rather than by reference. IsLocked, Lock and Unlock each
            /// build a fresh Upload, and without this comparer none of those new instances would
            /// ever match a stored key.
            /// </summary>
            public class UploadComparer : IEqualityComparer<Upload>
            {
                public bool Equals (Upload a, Upload b) => a.Identifier == b.Identifier && a.Type == b.Type;

                /// <summary>
                /// XOR of the two fields. For example, Identifier 5 with a Type whose numeric value
                /// is 3 hashes to 6. Identifier 6 with value 0 also gives 6, and Equals then tells
                /// such colliding keys apart.
                /// </summary>
                public int GetHashCode(Upload a) => a.Identifier ^ (int)a.Type;
            }

            #region Public properties

            public int Identifier { get; set; }

            public UploadType Type { get; set; }

            #endregion
        }

        #endregion


        #region EventHandlers

        /// <summary>
        /// Both events start with an empty handler, so the field is not null even before anyone
        /// subscribes. Every batch passes null as sender and shares one UploadFinishedEventArgs
        /// between its started and finished events.
        /// </summary>
        public static event EventHandler UploadStarted = delegate{};
        public static event EventHandler UploadFinished = delegate{};

        #endregion

        #region Class members

        /// <summary>
        /// Monitor object used only by UploadPerson. It is separate from _semaphoreSlim, so a
        /// person upload does not wait for, or block, the semaphore-guarded batches.
        /// </summary>
        static object _locker = new object();

        #endregion

        #region Class variables

        /// <summary>
        /// Items currently marked as being uploaded. Only the presence of a key matters; the stored
        /// value is always 0.
        /// </summary>
        static Dictionary<Upload, Int32> _ongoingUploads = new Dictionary<Upload, int>(new Upload.UploadComparer());

        /// <summary>
        /// Initial and maximum count of one. Only one semaphore-guarded batch runs at a time, and
        /// later callers wait asynchronously in WaitAsync instead of blocking a thread.
        /// </summary>
        static SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);

        #endregion

        #region Public properties

        /// <summary>
        /// Set to true at the start of every upload method. Each completion branch sets it back to
        /// false; for the person upload this happens inside the parser callback.
        /// </summary>
        public static bool IsUpdating { get; set; }
        #endregion

        #region Public methods

        /// <summary>
        /// Builds a temporary key and looks it up through UploadComparer, so it matches any earlier
        /// Lock call with the same identifier and type.
        /// </summary>
        public static bool IsLocked(int identifier, UploadType type) => _ongoingUploads.ContainsKey(new Upload { Identifier = identifier, Type = type} );

        /// <summary>
        /// Marks an item as in progress. Dictionary.Add throws ArgumentException on a duplicate
        /// key, and the empty catch turns a second Lock of the same pair into a no-op.
        /// </summary>
        public static void Lock(int identifier, UploadType type)
        {
            try
            {
                _ongoingUploads.Add(new Upload { Identifier = identifier, Type = type }, 0);
            }
            catch { }
        }
        /// <summary>
        /// Called by every batch loop after each item, whether that item's upload succeeded or
        /// threw. Dictionary.Remove returns false for an absent key, so unlocking an item that was
        /// never locked does nothing.
        /// </summary>
        static void Unlock(int identifier, UploadType type)
        {
            try
            {
                _ongoingUploads.Remove(new Upload { Identifier = identifier, Type = type });
            }
            catch { }
        }

        #endregion

        #region Upload Stores

        /// <summary>
        /// Declared async void, so a caller cannot await it or see its exceptions. Completion is
        /// visible only through UploadFinished and IsUpdating.
        /// </summary>
        public static async void UploadStores()
        {
            // The wait sits before the try, so the finally block releases the semaphore only after
            // it has actually been acquired.
            await _semaphoreSlim.WaitAsync();
            try
            {
                IsUpdating = true;

                // The args start with Success false and no identifiers. The branches below fill
                // them in before either event is raised.
                UploadFinishedEventArgs uploadFinishedEventArgs = new UploadFinishedEventArgs(UploadType.Stores, false, null);

                IEnumerable <Store> changedStores = DataManager.GetChangedStores();

                if (changedStores != null && changedStores.Count() > 0)
                {
                    // Identifiers are captured before any upload runs, so listeners of both events
                    // see the whole batch, including items that later fail.
                    uploadFinishedEventArgs.AffectedIdentifiers = changedStores.Select(i => i.Identifier).ToList();

                    UploadStarted?.Invoke(null, uploadFinishedEventArgs);

                    // Success is set to true up front, and any item that throws sets it to false
                    // for good. With five stores and one failure, the four others are still saved,
                    // but the batch reports false.
                    uploadFinishedEventArgs.Success = true;

                    foreach (Store changedStore in changedStores)
                    {
                        try
                        {
                            // Stores go up one at a time. The next AddStore starts only after the
                            // previous parser callback has completed its task.
                            await AddStore(changedStore);
                        }
                        catch (Exception ex)
                        {
                            uploadFinishedEventArgs.Success = false;
                        }

                        // Runs for both succeeded and failed stores, so a failed store does not
                        // stay marked as in progress.
                        Unlock(changedStore.Identifier, UploadType.Stores);
                    }

                    UploadFinished?.Invoke(null, uploadFinishedEventArgs);

                    IsUpdating = false;
                }
                else
                {
                    // An empty batch counts as success. UploadStarted is skipped, and
                    // UploadFinished carries null AffectedIdentifiers.
                    uploadFinishedEventArgs.Success = true;

                    UploadFinished?.Invoke(null, uploadFinishedEventArgs);

                    IsUpdating = false;
                }
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// A non-empty Id sends UpdateStore and an empty one sends AddStore. Both callbacks run the
        /// same completion steps, and the returned task finishes only when the parser invokes its
        /// callback or the call throws.
        /// </summary>
        static async Task<Store> AddStore(Store store)
        {
            TaskCompletionSource<Store> tcs = new TaskCompletionSource<Store>();

            StoreParser storeParser = new StoreParser();

            if (!string.IsNullOrEmpty(store.Id))
            {
                try
                {
                    Utilities.WriteLine("UploadManager: Uploading changed store with id: " + store.Identifier);
                    // The parser's Store is the copy that gets saved. The local Identifier and
                    // ReceiptId are copied onto it from the original so the saved object keeps its
                    // local key and receipt link. Its IsChanged flag is also cleared.
                    storeParser.UpdateStore(store, () =>
                    {
                        if (storeParser.Store != null)
                        {
                            storeParser.Store.IsChanged = false;
                            storeParser.Store.Identifier = store.Identifier;
                            storeParser.Store.ReceiptId = store.ReceiptId;

                            // The receipt linked by ReceiptId takes the uploaded store's logo URL,
                            // Id and name. Its Store reference is cleared before SaveReceipt is
                            // called.
                            Receipt receipt = DataManager.GetReceipt(store.ReceiptId);
                            if (receipt != null)
                            {
                                receipt.StoreIconUrl = storeParser.Store.StoreLogoUrl;
                                receipt.StoreIdentifier = storeParser.Store.Id;
                                receipt.StoreName = storeParser.Store.Name;
                                receipt.Store = null;
                                DataManager.SaveReceipt(receipt, true);
                            }

                            // The store is saved after its receipt, and the task completes only
                            // after both saves. The batch loop therefore moves on only once local
                            // data reflects this upload.
                            DataManager.SaveStore(storeParser.Store);
                            tcs.SetResult(storeParser.Store);
                        }
                        else
                        {
                            Utilities.WriteLine("UploadManager: Failed to upload store");
                            // A null parser Store counts as failure. The plain Exception makes the
                            // await in UploadStores throw, which sets the batch's Success to
                            // false.
                            tcs.SetException(new Exception());
                        }

                    });

                }
                catch (Exception ex)
                {
                    // Catches exceptions thrown synchronously by the UpdateStore call itself, as
                    // opposed to failures reported later through the callback.
                    tcs.SetException(ex);
                }
            }
            else
            {
                try
                {
                    // New-store path. The record has no Id yet, so AddStore is used, and the
                    // callback below repeats the update path's local bookkeeping.
                    Utilities.WriteLine("UploadManager: Uploading store with id: " + store.Identifier);
                    storeParser.AddStore(store, () =>
                    {
                        if (storeParser.Store != null)
                        {
                            storeParser.Store.IsChanged = false;
                            storeParser.Store.Identifier = store.Identifier;
                            storeParser.Store.ReceiptId = store.ReceiptId;

                            Receipt receipt = DataManager.GetReceipt(store.ReceiptId);
                            if (receipt != null)
                            {
                                receipt.StoreIconUrl = storeParser.Store.StoreLogoUrl;
                                receipt.StoreIdentifier = storeParser.Store.Id;
                                receipt.StoreName = storeParser.Store.Name;
                                receipt.Store = null;
                                DataManager.SaveReceipt(receipt, true);
                            }

                            DataManager.SaveStore(storeParser.Store);
                            tcs.SetResult(storeParser.Store);
                        }
                        else
                        {
                            Utilities.WriteLine("UploadManager: Failed to upload store");
                            tcs.SetException(new Exception());
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Synchronous failure of AddStore is turned into a faulted task, just like a
                    // callback failure.
                    tcs.SetException(ex);
                }
            }

            return await tcs.Task;
        }
        #endregion

        #region Upload Receipts
        /// <summary>
        /// Returns the number of changed receipts found, not the number that uploaded successfully.
        /// Three receipts with one failure return 3 while UploadFinished reports Success false.
        /// </summary>
        public static async Task<int> UploadReceipts()
        {
            await _semaphoreSlim.WaitAsync();
            try
            {
                
                IsUpdating = true;

                int noUploaded = 0;
                // This source is completed synchronously on both branches before the final await,
                // so that await returns the stored count at once.
                TaskCompletionSource<int> tcs = new TaskCompletionSource<int>();

                IEnumerable<Receipt> changedReceipts = DataManager.GetChangedReceipts();

                UploadFinishedEventArgs uploadFinishedEventArgs = new UploadFinishedEventArgs(UploadType.Receipts, false, null);

                if (changedReceipts != null && changedReceipts.Count() > 0)
                {
                    uploadFinishedEventArgs.AffectedIdentifiers = changedReceipts.Select(i => i.Identifier).ToList();

                    // The count is taken from the identifier list before any upload runs. Failed
                    // and skipped receipts are included.
                    noUploaded = uploadFinishedEventArgs.AffectedIdentifiers.Count;

                    UploadStarted?.Invoke(null, uploadFinishedEventArgs);

                    uploadFinishedEventArgs.Success = true;

                    foreach (Receipt receipt in changedReceipts)
                    {
                        try
                        {
                            // A receipt that AddReceipt skips completes with null instead of
                            // throwing, so it does not set Success to false.
                            await AddReceipt(receipt);
                        }
                        catch (Exception ex)
                        {
                            uploadFinishedEventArgs.Success = false;
                        }

                        // Unlocked whether the receipt was uploaded, skipped, deleted or failed.
                        Unlock(receipt.Identifier, UploadType.Receipts);
                    }

                    tcs.SetResult(noUploaded);

                    UploadFinished?.Invoke(null, uploadFinishedEventArgs);

                    IsUpdating = false;
                }
                else
                {
                    // Nothing changed, so the returned count is 0 and the empty batch is reported
                    // as successful.
                    tcs.SetResult(0);

                    IsUpdating = false;

                    uploadFinishedEventArgs.Success = true;

                    UploadFinished?.Invoke(null, uploadFinishedEventArgs);
                }
                return await tcs.Task;
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Works in three steps. It first fills in store details from a local store when possible,
        /// then skips receipts whose store is not ready, and finally updates, deletes or adds the
        /// receipt. Every path completes tcs exactly once before the final await.
        /// </summary>
        static async Task<Receipt> AddReceipt(Receipt receipt)
        {
            TaskCompletionSource<Receipt> tcs = new TaskCompletionSource<Receipt>();

            // Cleared when the store lookup fails, which keeps the parser branches from running
            // after tcs already holds a null result.
            bool uploadReceipt = true;

            // A receipt with no StoreIdentifier but a StoreFoursquareId is matched to a local
            // store through GetFoursquareStore. If that store has a non-empty Id, its Id, logo and
            // name are copied in and StoreFoursquareId is cleared. Otherwise the receipt is
            // skipped with a null result.
            if (string.IsNullOrEmpty(receipt.StoreIdentifier) && !string.IsNullOrEmpty(receipt.StoreFoursquareId))
            {
                Store store = DataManager.GetFoursquareStore(receipt.StoreFoursquareId);

                if (store != null && !string.IsNullOrEmpty(store.Id))
                {
                    receipt.StoreIdentifier = store.Id;
                    receipt.StoreIconUrl = store.StoreLogoUrl;
                    receipt.StoreFoursquareId = null;
                    receipt.StoreName = store.Name;
                }
                else
                {
                    tcs.SetResult(null);
                    uploadReceipt = false;
                }
            }

            if (uploadReceipt)
            {
                ReceiptParser receiptParser = new ReceiptParser();

                // A receipt whose attached Store is itself marked changed is not sent. It
                // completes with null, and the caller does not count this as a failure.
                if (receipt.Store != null && receipt.Store.IsChanged)
                {
                    tcs.SetResult(null);
                }
                else if (!string.IsNullOrEmpty(receipt.Id))
                {
                    Utilities.WriteLine("UploadManager: Uploading changed receipt with id: {0} - {1}", receipt.Id, receipt.Description);
                    try
                    {
                        // Update path for receipts that already have an Id. The callback saves the
                        // parser's returned receipt, not the original object.
                        receiptParser.UpdateReceipt(receipt, () =>
                        {
                            if (receiptParser.Receipt != null)
                            {
                                receiptParser.Receipt.IsChanged = false;
                                // The returned receipt takes the local Identifier so that
                                // SaveReceipt receives the local key together with the server's
                                // data. IsChanged is cleared on the line above.
                                receiptParser.Receipt.Identifier = receipt.Identifier;
                                Utilities.WriteLine("UploadManager: Saving changed receipt with id: {0} - {1} - {2}", receipt.Identifier, receipt.Description, receiptParser.Receipt.Id);
                                DataManager.SaveReceipt(receiptParser.Receipt, true);
                                tcs.SetResult(receiptParser.Receipt);
                            }
                            else
                            {
                                Utilities.WriteLine("UploadManager: Failed to upload/update receipt with id " + receipt.Id);
                                // The parser's own Exception becomes the task's fault, so the
                                // await in UploadReceipts throws it and the batch's Success
                                // becomes false.
                                tcs.SetException(receiptParser.Exception);
                            }


                        });
                    }
                    catch (Exception ex)
                    {
                        tcs.SetException(ex);
                    }
                }
                else if (receipt.Status == StatusType.DELETED)
                {
                    // A receipt with no Id but DELETED status is only passed to
                    // SparaKvittotDatabase.DeleteItem. No parser call is made, and the result is
                    // the receipt itself.
                    SparaKvittotDatabase.DeleteItem<Receipt>(receipt);
                    tcs.SetResult(receipt);
                }
                else
                {
                    Utilities.WriteLine("UploadManager: Uploading new receipt with id: {0} - {1}", receipt.Identifier, receipt.Description);
                    try
                    {
                        // New-receipt path, taken when there is no Id and the status is not
                        // DELETED. The callback copies the local Identifier onto the returned
                        // receipt and saves it, as the update path does.
                        receiptParser.AddReceipt(receipt, () =>
                        {
                            if (receiptParser.Receipt != null)
                            {
                                receiptParser.Receipt.IsChanged = false;
                                receiptParser.Receipt.Identifier = receipt.Identifier;
                                Utilities.WriteLine("UploadManager: Saving new receipt with id: {0} - {1} - {2}", receipt.Identifier, receipt.Description, receiptParser.Receipt.Id);
                                DataManager.SaveReceipt(receiptParser.Receipt, true);
                                tcs.SetResult(receiptParser.Receipt);

                            }
                            else
                            {
                                Utilities.WriteLine("UploadManager: Failed to upload/add receipt with id " + receipt.Identifier);
                                tcs.SetException(receiptParser.Exception);
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        tcs.SetException(ex);
                    }
                }
            }
            return await tcs.Task;
        }

        #endregion

        #region Upload Person

        /// <summary>
        /// Synchronous, and guarded by _locker rather than the semaphore. The lock covers reading
        /// the person and starting UpdatePerson. UploadFinished and the IsUpdating reset come from
        /// the parser callback, so they happen whenever the parser invokes it.
        /// </summary>
        public static void UploadPerson()
        {
            lock (_locker)
            {
                IsUpdating = true;

                // The person upload never sets AffectedIdentifiers, so both events carry null
                // identifiers.
                UploadFinishedEventArgs uploadFinishedEventArgs = new UploadFinishedEventArgs(UploadType.Person, false, null);

                Person person = DataManager.GetPerson();

                // Only a person marked IsChanged is sent. A missing or unchanged person goes
                // straight to a successful UploadFinished without UploadStarted.
                if (person != null && person.IsChanged)
                {
                    UploadStarted?.Invoke(null, uploadFinishedEventArgs);

                    Utilities.WriteLine("UploadManager: Uploading person");
                    PersonParser personParser = new PersonParser();
                    personParser.UpdatePerson(person, () =>
                    {
                        if (personParser.Person != null)
                        {
                            personParser.Person.IsChanged = false;
                            personParser.Person.Identifier = person.Identifier;
                            personParser.Person.ReceiptCount = person.ReceiptCount;
                            personParser.Person.NewReceiptCount = person.NewReceiptCount;
                            personParser.Person.OfferCount = person.OfferCount;
                            personParser.Person.NewOfferCount = person.NewOfferCount;
                            personParser.Person.NotificationCount = person.NotificationCount;
                            personParser.Person.NewNotificationCount = person.NewNotificationCount;
                            personParser.Person.TodosCount = person.TodosCount;
                            Utilities.WriteLine("UploadManager: Saving updated person");
                            // The boolean arguments are passed through to DataManager.SavePerson
                            // as they stand.
                            DataManager.SavePerson(personParser.Person, true, false, true, true);

                            uploadFinishedEventArgs.Success = true;

                        }
                        else
                        {
                            // On failure, the parser's exception message is logged and Success
                            // stays false. UploadFinished is still raised below.
                            Utilities.WriteLine("UploadManager: Failed to update person: " + personParser.Exception.Message);
                        }

                        // Raised from inside the callback in both the success and failure cases.
                        UploadFinished?.Invoke(null, uploadFinishedEventArgs);

                        IsUpdating = false;
                    });

                }
                else
                {
                    uploadFinishedEventArgs.Success = true;

                    UploadFinished?.Invoke(null, uploadFinishedEventArgs);

                    IsUpdating = false;
                }
            }
        }
        #endregion

        #region Upload Tags

        /// <summary>
        /// Same batch pattern as UploadStores: async void, guarded by the semaphore, with tags
        /// awaited one by one and unlocked after each.
        /// </summary>
        public static async void UploadTags()
        {
            await _semaphoreSlim.WaitAsync();
            try
            {
                IsUpdating = true;

                UploadFinishedEventArgs uploadFinishedEventArgs = new UploadFinishedEventArgs(UploadType.Tags, false, null);

                IEnumerable<Tag> changedTags = DataManager.GetChangedTags();

                // A null or empty tag list skips UploadStarted and reports a successful
                // UploadFinished.
                if (changedTags != null && changedTags.Count() > 0)
                {
                    uploadFinishedEventArgs.AffectedIdentifiers = changedTags.Select(i => i.Identifier).ToList();

                    UploadStarted?.Invoke(null, uploadFinishedEventArgs);

                    uploadFinishedEventArgs.Success = true;

                    foreach (Tag tag in changedTags)
                    {
                        try
                        {
                            await AddTag(tag);
                        }
                        catch (Exception ex)
                        {
                            // Any failed tag marks the whole batch unsuccessful. The remaining
                            // tags are still attempted.
                            uploadFinishedEventArgs.Success = false;
                        }

                        Unlock(tag.Identifier, UploadType.Tags);
                    }

                    UploadFinished?.Invoke(null, uploadFinishedEventArgs);

                    IsUpdating = false;

                }
                else
                {
                    IsUpdating = false;

                    uploadFinishedEventArgs.Success = true;

                    UploadFinished?.Invoke(null, uploadFinishedEventArgs);
                }
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Tags are sent through PersonParser. A non-empty Id leads to UpdateTag, DELETED with no
        /// Id to a local delete only, and anything else to AddTag.
        /// </summary>
        static async Task<Tag> AddTag(Tag tag)
        {
            TaskCompletionSource<Tag> tcs = new TaskCompletionSource<Tag>();

            PersonParser personParser = new PersonParser();

            if (!string.IsNullOrEmpty(tag.Id))
            {
                Utilities.WriteLine("UploadManager: Uploading changed tag with id: {0} - {1}", tag.Id, tag.Name);
                try
                {
                    personParser.UpdateTag(tag, () =>
                    {
                        if (personParser.Tag != null)
                        {
                            // Besides clearing IsChanged, the returned tag takes the original's
                            // TagGroupId and local Identifier, so the saved copy keeps its group
                            // and local key.
                            personParser.Tag.IsChanged = false;
                            personParser.Tag.TagGroupId = tag.TagGroupId;
                            personParser.Tag.Identifier = tag.Identifier;
                            Utilities.WriteLine("UploadManager: Saving changed tag with id: {0} - {1} - {2}", personParser.Tag.Identifier, personParser.Tag.Name, personParser.Tag.Id);
                            DataManager.SaveTag(personParser.Tag);
                            tcs.SetResult(personParser.Tag);
                        }
                        else
                        {
                            Utilities.WriteLine("UploadManager: Failed to upload/update tag with id " + tag.Id);
                            // Faults the task with the parser's exception, which the batch loop
                            // turns into Success false.
                            tcs.SetException(personParser.Exception);
                        }


                    });
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            }
            else if (tag.Status == StatusType.DELETED)
            {
                // A tag with no Id but DELETED status is removed through
                // SparaKvittotDatabase.DeleteItem without any parser call.
                SparaKvittotDatabase.DeleteItem<Tag>(tag);
                tcs.SetResult(tag);
            }
            else
            {
                Utilities.WriteLine("UploadManager: Uploading new tag with id: {0} - {1}", tag.Identifier, tag.Name);
                try
                {
                    // New-tag path. Its callback does the same TagGroupId and Identifier copying
                    // as the update path before SaveTag.
                    personParser.AddTag(tag, () =>
                    {
                        if (personParser.Tag != null)
                        {
                            personParser.Tag.IsChanged = false;
                            personParser.Tag.TagGroupId = tag.TagGroupId;
                            personParser.Tag.Identifier = tag.Identifier;
                            Utilities.WriteLine("UploadManager: Saving new tag with id: {0} - {1} - {2}", personParser.Tag.Identifier, personParser.Tag.Name, personParser.Tag.Id);
                            DataManager.SaveTag(personParser.Tag);
                            tcs.SetResult(personParser.Tag);
                        }
                        else
                        {
                            Utilities.WriteLine("UploadManager: Failed to upload/add tag with id " + tag.Identifier);
                            tcs.SetException(personParser.Exception);
                        }
                    });
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            }

            return await tcs.Task;
        }
        #endregion

        #region Upload ExpenseReport
        /// <summary>
        /// Returns the Id of each changed expense report, taken from expenseReports after every
        /// upload has been attempted. Failed reports are not filtered out, so the list does not
        /// reflect Success.
        /// </summary>
        public static async Task<IList<string>> UploadExpenseReports()
        {
            await _semaphoreSlim.WaitAsync();
            try
            {
                IsUpdating = true;

                TaskCompletionSource<IList<string>> tcs = new TaskCompletionSource<IList<string>>();

                UploadFinishedEventArgs uploadFinishedEventArgs = new UploadFinishedEventArgs(UploadType.ExpenseReports, false, null);

                IEnumerable<ExpenseReport> expenseReports = DataManager.GetChangedExpenseReports();

                // An empty batch returns an empty list and reports success without raising
                // UploadStarted.
                if (expenseReports != null && expenseReports.Count() > 0)
                {

                    uploadFinishedEventArgs.AffectedIdentifiers = expenseReports.Select(i => i.Identifier).ToList();

                    var noUploaded = uploadFinishedEventArgs.AffectedIdentifiers.Count;

                    UploadStarted?.Invoke(null, uploadFinishedEventArgs);

                    uploadFinishedEventArgs.Success = true;

                    foreach (ExpenseReport expenseReport in expenseReports)
                    {
                        try
                        {
                            // Reports are awaited in sequence. A failure only clears Success, and
                            // the loop continues.
                            await AddExpenseReport(expenseReport);
                        }
                        catch (Exception ex)
                        {
                            uploadFinishedEventArgs.Success = false;
                        }

                        Unlock(expenseReport.Identifier, UploadType.ExpenseReports);
                    }

                    // The list is built by enumerating expenseReports again after the loop.
                    tcs.SetResult(expenseReports.Select(i => i.Id).ToList());

                    UploadFinished?.Invoke(null, uploadFinishedEventArgs);

                    IsUpdating = false;
                }
                else
                {
                    tcs.SetResult(new List<string>());

                    uploadFinishedEventArgs.Success = true;

                    UploadFinished?.Invoke(null, uploadFinishedEventArgs);

                    IsUpdating = false;
                }
                return await tcs.Task;
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// A non-empty Id leads to UpdateExpenseReport, DELETED with no Id to a local delete, and
        /// anything else to AddExpenseReport. Only the local Identifier is copied onto the returned
        /// report before saving.
        /// </summary>
        static async Task<ExpenseReport> AddExpenseReport(ExpenseReport expenseReport)
        {
            TaskCompletionSource<ExpenseReport> tcs = new TaskCompletionSource<ExpenseReport>();

            ExpenseParser expenseParser = new ExpenseParser();

            if (!string.IsNullOrEmpty(expenseReport.Id))
            {
                Utilities.WriteLine("UploadManager: Uploading changed expense report with id: {0} - {1}", expenseReport.Identifier, expenseReport.Name);
                try
                {
                    expenseParser.UpdateExpenseReport(expenseReport, () =>
                    {
                        if (expenseParser.ExpenseReport != null)
                        {
                            expenseParser.ExpenseReport.IsChanged = false;
                            expenseParser.ExpenseReport.Identifier = expenseReport.Identifier;
                            // The saved object is the parser's ExpenseReport, with IsChanged
                            // cleared and the local Identifier restored.
                            DataManager.SaveExpenseReport(expenseParser.ExpenseReport);
                            tcs.SetResult(expenseParser.ExpenseReport);
                        }
                        else
                        {
                            Utilities.WriteLine("UploadManager: Failed to upload/update expense report with id " + expenseReport.Identifier);
                            tcs.SetException(expenseParser.Exception);
                        }


                    });
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            }
            else if (expenseReport.Status == StatusType.DELETED)
            {
                // The report is deleted locally through SparaKvittotDatabase.DeleteItem, and no
                // request is made.
                SparaKvittotDatabase.DeleteItem<ExpenseReport>(expenseReport);
                tcs.SetResult(expenseReport);
            }
            else
            {
                Utilities.WriteLine("UploadManager: Uploading new expense report with id: {0} - {1}", expenseReport.Identifier, expenseReport.Name);
                try
                {
                    // New-report path, with the same callback handling as the update path.
                    expenseParser.AddExpenseReport(expenseReport, () =>
                    {
                        if (expenseParser.ExpenseReport != null)
                        {
                            expenseParser.ExpenseReport.IsChanged = false;
                            expenseParser.ExpenseReport.Identifier = expenseReport.Identifier;
                            DataManager.SaveExpenseReport(expenseParser.ExpenseReport);
                            tcs.SetResult(expenseParser.ExpenseReport);
                        }
                        else
                        {
                            Utilities.WriteLine("UploadManager: Failed to upload/add expense report with id " + expenseReport.Identifier);
                            tcs.SetException(expenseParser.Exception);
                        }
                    });
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            }

            return await tcs.Task;
        }
        #endregion

        #region Upload Offers

        /// <summary>
        /// Same batch pattern as UploadStores, for offers.
        /// </summary>
        public static async void UploadOffers()
        {
            await _semaphoreSlim.WaitAsync();
            try
            {
                IsUpdating = true;

                UploadFinishedEventArgs uploadFinishedEventArgs = new UploadFinishedEventArgs(UploadType.Offers, false, null);

                IEnumerable<Offer> offers = DataManager.GetChangedOffers();

                if (offers != null && offers.Count() > 0)
                {
                    uploadFinishedEventArgs.AffectedIdentifiers = offers.Select(i => i.Identifier).ToList();

                    UploadStarted?.Invoke(null, uploadFinishedEventArgs);

                    uploadFinishedEventArgs.Success = true;

                    foreach (Offer offer in offers)
                    {
                        try
                        {
                            // AddOffer only updates offers. An offer without an Id completes with
                            // null, which the loop treats as success, and it is unlocked all the
                            // same.
                            await AddOffer(offer);
                        }
                        catch (Exception ex)
                        {
                            uploadFinishedEventArgs.Success = false;
                        }

                        Unlock(offer.Identifier, UploadType.Offers);
                    }

                    UploadFinished?.Invoke(null, uploadFinishedEventArgs);

                    IsUpdating = false;
                }
                else
                {
                    uploadFinishedEventArgs.Success = true;

                    UploadFinished?.Invoke(null, uploadFinishedEventArgs);

                    IsUpdating = false;
                }
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// There is one server path: offers with a non-empty Id go to UpdateOffer. Offers without
        /// one complete immediately with null.
        /// </summary>
        static async Task<Offer> AddOffer(Offer offer)
        {
            TaskCompletionSource<Offer> tcs = new TaskCompletionSource<Offer>();

            OfferParser offerParser = new OfferParser();

            if (!string.IsNullOrEmpty(offer.Id))
            {
                Utilities.WriteLine("UploadManager: Uploading changed offer with id: {0}", offer.Id);
                try
                {

                    offerParser.UpdateOffer(offer, () =>
                    {
                        if (offerParser.Offer != null)
                        {
                            offerParser.Offer.IsChanged = false;
                            // The returned offer keeps the local Identifier, and IsChanged is
                            // cleared, before SaveOffer.
                            offerParser.Offer.Identifier = offer.Identifier;
                            Utilities.WriteLine("UploadManager: Saving changed offer with id: {0}", offerParser.Offer.Id);
                            DataManager.SaveOffer(offerParser.Offer);
                            tcs.SetResult(offerParser.Offer);
                        }
                        else
                        {
                            Utilities.WriteLine("UploadManager: Failed to update offer with id " + offer.Id);
                            tcs.SetException(offerParser.Exception);
                        }


                    });
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            }
            else
            {
                // No add or delete path exists for offers, so one without an Id is skipped and not
                // reported as a failure.
                tcs.SetResult(null);
            }

            return await tcs.Task;
        }
        #endregion


        #region Upload Notifications
        /// <summary>
        /// Same batch pattern as UploadOffers, for notifications.
        /// </summary>
        public static async void UploadNotifications()
        {
            await _semaphoreSlim.WaitAsync();
            try
            {
                IsUpdating = true;

                UploadFinishedEventArgs uploadFinishedEventArgs = new UploadFinishedEventArgs(UploadType.Notifications, false, null);

                IEnumerable<Notification> notifications = DataManager.GetChangedNotifications();

                if (notifications != null && notifications.Count() > 0)
                {
                    uploadFinishedEventArgs.AffectedIdentifiers = notifications.Select(i => i.Identifier).ToList();

                    UploadStarted?.Invoke(null, uploadFinishedEventArgs);

                    uploadFinishedEventArgs.Success = true;

                    foreach (Notification notification in notifications)
                    {
                        try
                        {
                            await AddNotification(notification);
                        }
                        catch (Exception ex)
                        {
                            uploadFinishedEventArgs.Success = false;
                        }

                        Unlock(notification.Identifier, UploadType.Notifications);
                    }

                    UploadFinished?.Invoke(null, uploadFinishedEventArgs);

                    IsUpdating = false;
                }
                else
                {
                    uploadFinishedEventArgs.Success = true;

                    UploadFinished?.Invoke(null, uploadFinishedEventArgs);

                    IsUpdating = false;
                }
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Like AddOffer, this only updates. Notifications without an Id complete with null and are
        /// not sent.
        /// </summary>
        static async Task<Notification> AddNotification(Notification notification)
        {
            TaskCompletionSource<Notification> tcs = new TaskCompletionSource<Notification>();

            NotificationParser notificationParser = new NotificationParser();

            if (!string.IsNullOrEmpty(notification.Id))
            {
                Utilities.WriteLine("UploadManager: Uploading changed notification with id: {0}", notification.Id);
                try
                {

                    notificationParser.UpdateNotification(notification, () =>
                    {
                        if (notificationParser.Notification != null)
                        {
                            notificationParser.Notification.IsChanged = false;
                            // The local Identifier is copied onto the returned notification so
                            // that SaveNotification receives the local key.
                            notificationParser.Notification.Identifier = notification.Identifier;
                            Utilities.WriteLine("UploadManager: Saving changed notification with id: {0}", notificationParser.Notification.Id);
                            DataManager.SaveNotification(notificationParser.Notification);
                            tcs.SetResult(notificationParser.Notification);
                        }
                        else
                        {
                            Utilities.WriteLine("UploadManager: Failed to update notification with id " + notification.Id);
                            tcs.SetException(notificationParser.Exception);
                        }

                    });
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            }
            else
            {
                // A notification without an Id is skipped, and the batch treats it as a success.
                tcs.SetResult(null);
            }

            return await tcs.Task;
        }
        #endregion

        #region Upload ExpenseRecord
        /// <summary>
        /// Returns the number of changed expense records found, counted before uploading, so
        /// failures are included. Only a non-empty batch triggers the follow-up sync after
        /// UploadFinished.
        /// </summary>
        public static async Task<int> UploadExpenseRecords()
        {
            await _semaphoreSlim.WaitAsync();
            try
            {
                IsUpdating = true;

                int noUploaded = 0;
                TaskCompletionSource<int> tcs = new TaskCompletionSource<int>();

                UploadFinishedEventArgs uploadFinishedEventArgs = new UploadFinishedEventArgs(UploadType.ExpenseRecords, false, null);

                IEnumerable<ExpenseRecord> expenseRecords = DataManager.GetChangedExpenseRecords();

                if (expenseRecords != null && expenseRecords.Count() > 0)
                {
                    uploadFinishedEventArgs.AffectedIdentifiers = expenseRecords.Select(i => i.Identifier).ToList();

                    noUploaded = uploadFinishedEventArgs.AffectedIdentifiers.Count;

                    UploadStarted?.Invoke(null, uploadFinishedEventArgs);

                    uploadFinishedEventArgs.Success = true;

                    foreach (ExpenseRecord expenseRecord in expenseRecords)
                    {
                        try
                        {
                            await AddExpenseRecord(expenseRecord);
                        }
                        catch
                        {
                            // A bare catch, which has the same effect as the other loops: any
                            // failure clears Success.
                            uploadFinishedEventArgs.Success = false;
                        }

                        Unlock(expenseRecord.Identifier, UploadType.ExpenseRecords);
                    }

                    // The result is set before the events are raised, but the caller sees it only
                    // after the sync call below returns and the semaphore is released.
                    tcs.SetResult(noUploaded);

                    UploadFinished?.Invoke(null, uploadFinishedEventArgs);

                    IsUpdating = false;

                    // Runs after UploadFinished and the IsUpdating reset, while the semaphore is
                    // still held, with SyncType.RemainingSlotsLimitBackend cast to int and true.
                    CoreFacade.Instance.Sync((int)SyncType.RemainingSlotsLimitBackend, true);

                }
                else
                {
                    tcs.SetResult(0);

                    uploadFinishedEventArgs.Success = true;

                    UploadFinished?.Invoke(null, uploadFinishedEventArgs);

                    IsUpdating = false;
                }
                return await tcs.Task;
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }


        /// <summary>
        /// A non-empty Id leads to UpdateExpenseRecord, DELETED with no Id to a local delete, and
        /// anything else to AddExpenseRecord. Both parser callbacks save the returned record with
        /// the local Identifier restored.
        /// </summary>
        static async Task<ExpenseRecord> AddExpenseRecord(ExpenseRecord expenseRecord)
        {
            TaskCompletionSource<ExpenseRecord> tcs = new TaskCompletionSource<ExpenseRecord>();

            ExpenseParser expenseParser = new ExpenseParser();

            if (!string.IsNullOrEmpty(expenseRecord.Id))
            {
                Utilities.WriteLine("UploadManager: Uploading changed expense record with id: {0}", expenseRecord.Identifier);
                try
                {
                    expenseParser.UpdateExpenseRecord(expenseRecord, () =>
                    {
                        if (expenseParser.ExpenseRecord != null)
                        {
                            expenseParser.ExpenseRecord.IsChanged = false;
                            expenseParser.ExpenseRecord.Identifier = expenseRecord.Identifier;
                            DataManager.SaveExpenseRecord(expenseParser.ExpenseRecord);
                            tcs.SetResult(expenseParser.ExpenseRecord);
                        }
                        else
                        {
                            Utilities.WriteLine("UploadManager: Failed to upload/update expense record with id " + expenseRecord.Identifier);
                            // Faults the task with the parser's exception, so the batch loop
                            // records the failure.
                            tcs.SetException(expenseParser.Exception);
                        }


                    });
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            }
            else if (expenseRecord.Status == StatusType.DELETED)
            {
                // The record is removed through SparaKvittotDatabase.DeleteItem and then returned
                // itself, with no parser call.
                SparaKvittotDatabase.DeleteItem<ExpenseRecord>(expenseRecord);
                tcs.SetResult(expenseRecord);
            }
            else
            {
                Utilities.WriteLine("UploadManager: Uploading new expense record with id: {0}", expenseRecord.Identifier);
                try
                {
                    // New-record path. Its callback clears IsChanged and restores the local
                    // Identifier before SaveExpenseRecord.
                    expenseParser.AddExpenseRecord(expenseRecord, () =>
                    {
                        if (expenseParser.ExpenseRecord != null)
                        {
                            expenseParser.ExpenseRecord.IsChanged = false;
                            expenseParser.ExpenseRecord.Identifier = expenseRecord.Identifier;
                            DataManager.SaveExpenseRecord(expenseParser.ExpenseRecord);
                            tcs.SetResult(expenseParser.ExpenseRecord);
                        }
                        else
                        {
                            Utilities.WriteLine("UploadManager: Failed to upload/add expense record with id " + expenseRecord.Identifier);
                            tcs.SetException(expenseParser.Exception);
                        }
                    });
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            }

            return await tcs.Task;
        }
        #endregion

        #region Upload CardTransactions

        /// <summary>
        /// Same batch pattern as UploadOffers, for card transactions.
        /// </summary>
        public static async void UploadCardTransactions()
        {
            await _semaphoreSlim.WaitAsync();
            try
            {
                IsUpdating = true;

                UploadFinishedEventArgs uploadFinishedEventArgs = new UploadFinishedEventArgs(UploadType.CardTransactions, false, null);

                IEnumerable<CardTransaction> cardTransactions = DataManager.GetChangedCardTransactions();

                if (cardTransactions != null && cardTransactions.Count() > 0)
                {
                    uploadFinishedEventArgs.AffectedIdentifiers = cardTransactions.Select(i => i.Identifier).ToList();

                    UploadStarted?.Invoke(null, uploadFinishedEventArgs);

                    uploadFinishedEventArgs.Success = true;

                    foreach (CardTransaction cardTransaction in cardTransactions)
                    {
                        try
                        {
                            // Card transactions without an Id complete with null in
                            // AddCardTransaction, so they neither fail the batch nor reach the
                            // server.
                            await AddCardTransaction(cardTransaction);
                        }
                        catch (Exception ex)
                        {
                            uploadFinishedEventArgs.Success = false;
                        }

                        Unlock(cardTransaction.Identifier, UploadType.CardTransactions);
                    }

                    UploadFinished?.Invoke(null, uploadFinishedEventArgs);

                    IsUpdating = false;
                }
                else
                {
                    uploadFinishedEventArgs.Success = true;

                    UploadFinished?.Invoke(null, uploadFinishedEventArgs);

                    IsUpdating = false;
                }
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// There is one server path: transactions with a non-empty Id go to UpdateCardTransaction,
        /// and the callback saves the returned copy with IsChanged cleared and the local Identifier
        /// restored.
        /// </summary>
        static async Task<CardTransaction> AddCardTransaction(CardTransaction cardTransaction)
        {
            TaskCompletionSource<CardTransaction> tcs = new TaskCompletionSource<CardTransaction>();

            CardTransactionParser cardTransactionParser = new CardTransactionParser();

            if (!string.IsNullOrEmpty(cardTransaction.Id))
            {
                Utilities.WriteLine("UploadManager: Uploading changed card transaction with id: {0}", cardTransaction.Id);
                try
                {

                    cardTransactionParser.UpdateCardTransaction(cardTransaction, () =>
                    {
                        if (cardTransactionParser.CardTransaction != null)
                        {
                            cardTransactionParser.CardTransaction.IsChanged = false;
                            cardTransactionParser.CardTransaction.Identifier = cardTransaction.Identifier;
                            Utilities.WriteLine("UploadManager: Saving changed card transaction with id: {0}", cardTransactionParser.CardTransaction.Id);
                            DataManager.SaveCardTransaction(cardTransactionParser.CardTransaction);
                            tcs.SetResult(cardTransactionParser.CardTransaction);
                        }
                        else
                        {
                            Utilities.WriteLine("UploadManager: Failed to update card transaction with id " + cardTransaction.Id);
                            tcs.SetException(cardTransactionParser.Exception);
                        }

                    });
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            }
            else
            {
                // There is no add path for card transactions, so one without an Id is skipped with
                // a null result.
                tcs.SetResult(null);
            }

            return await tcs.Task;
        }
        #endregion
    }
}
