/*
 * Wraps calls to the local SparaKvittotDatabase store in one shared lock and reconciles incoming
 * objects with rows that are already stored. Most readers are lock-wrapped pass-throughs. Most
 * Save methods look up the stored row by server Id and copy its local Identifier onto the incoming
 * object, so SaveItem writes to that row. When the incoming status is ARCHIVED or DELETED they
 * delete the row, and they write child objects with their parent's local key. Batch Save methods
 * wrap the per-item Save in a database transaction and rethrow any failure once the transaction
 * has ended. Nested calls such as SaveReceipts → SaveReceipt → SaveTagGroups → SaveTags re-enter
 * the same lock on one thread, because a C# lock is reentrant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.DL;
using Android.Content;
using Android.Preferences;

namespace com.torrolix.mobile.core.DAL
{
    static class DataManager
    {
        /// <summary>
        /// The monitor that every locked method here takes. Each method reads this property when it
        /// enters its lock block, so replacing the object through the setter only affects calls
        /// that start afterwards; a thread already inside keeps the object it locked. The lock is
        /// reentrant, so a Save method can call another locked method on the same thread without
        /// blocking itself.
        /// </summary>
        public static object Locker
        {
            get { return locker; }
            set { locker = value; }
        }
        static object locker = new object();

        /// <summary>
        /// Prefix for usage-weight keys in application preferences. The key is this prefix followed
        /// by a country or destination Id, so an Id "42" gives the key "WS-42". SaveExpenseRecord
        /// increments these weights, and GetCountriesWeightSorted and GetDestinationsWeightSorted
        /// read them to rank their lists.
        /// </summary>
        const string WeightSortedPrefix = "WS-";
        const string CustomFieldValueTagIdSep = "-";

        #region ClearTables
        /// <summary>
        /// Delegates the full wipe to the database under the lock, so no save can run halfway
        /// through it.
        /// </summary>
        public static void ClearTables()
        {
            lock (Locker)
            {
                SparaKvittotDatabase.ClearTables();
            }
        }
        #endregion

        #region Receipt
        #region Get
        public static IEnumerable<Receipt> GetReceipts()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetReceipts();
            }
        }
        /// <summary>
        /// Paging values go to the database unchanged; their exact meaning is decided by
        /// SparaKvittotDatabase.GetReceipts.
        /// </summary>
        public static IEnumerable<Receipt> GetReceipts(int offset, int max)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetReceipts(offset, max);
            }
        }
        /// <summary>
        /// Counts every Receipt row, whatever its status, because CountTable is not filtered.
        /// </summary>
        public static int GetReceiptCount()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.CountTable<Receipt>();
            }
        }
        public static int GetUploadedReceiptsCount()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetUploadedReceiptsCount();
            }
        }
        /// <summary>
        /// Like the other Get*Count wrappers around it, this takes the lock and returns the
        /// database's own count; what counts as changed or uploaded is decided there.
        /// </summary>
        public static int GetChangedReceiptsCount()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetChangedReceiptsCount();
            }
        }
        
        public static int GetChangedExpenseRecordsCount()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetChangedExpenseRecordsCount();
            }
        }
        public static int GetChangedExpenseReportsCount()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetChangedExpenseReportsCount();
            }
        }
        public static int GetChangedStoresCount()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetChangedStoresCount();
            }
        }
        public static int GetChangedTagsCount()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetChangedTagsCount();
            }
        }
        public static int GetChangedItemsCount()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetChangedItemsCount();
            }
        }
        /// <summary>
        /// The string overload is the one SaveReceipt uses to match an incoming receipt on its Id;
        /// the int overload below takes the local Identifier.
        /// </summary>
        public static Receipt GetReceipt(string id)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetReceipt(id);
            }
        }
        public static Receipt GetReceipt(int identifier)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetReceipt(identifier);
            }
        }
        /// <summary>
        /// Returns whatever the database treats as changed receipts; the lock only covers producing
        /// the sequence.
        /// </summary>
        public static IEnumerable<Receipt> GetChangedReceipts()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetChangedReceipts();
            }
        }

        public static DateTime GetLatestReceiptDate()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetLatestReceiptDate();
            }
        }
        #endregion
        #region Save
        /// <summary>
        /// Saves each receipt through SaveReceipt inside one database transaction. A null sequence
        /// is not guarded here: the foreach throws, and that exception is rethrown after the
        /// transaction ends.
        /// </summary>
        public static void SaveReceipts(IEnumerable<Receipt> items)
        {
            lock (Locker)
            {
                Exception exception = null;
                // EndTransaction below runs only when StartTransaction returned true. It sits in
                // finally, so the transaction is ended even when a save throws.
                bool transaction = SparaKvittotDatabase.StartTransaction();
                try
                {
                    foreach (var i in items)
                    {
                        SaveReceipt(i);
                        Utilities.WriteLine("DataManager: Saved receipt {0} - {1} - {2} - {3} into database", i.Identifier, i.Description, i.Id, i.Status.ToString());
                    }
                }
                catch (Exception e)
                {
                    // The exception is held instead of rethrown at once so the finally block can
                    // end the transaction first. It is then rethrown, so the caller still sees the
                    // failure. Receipts before the failing one have already been through
                    // SaveReceipt.
                    exception = e;
                }
                finally
                {
                    if (transaction)
                        SparaKvittotDatabase.EndTransaction();
                    if (exception != null)
                        throw exception;
                }
            }
        }

        /// <summary>
        /// Saves a receipt
        /// </summary>
        /// <returns>The identifier for the item saved</returns>
        /// <param name="receipt">The receipt</param>
        public static int SaveReceipt(Receipt receipt, bool clearImages = true)
        {
            lock (Locker)
            {
                // Stays 0 on the deletion and skip paths; otherwise it becomes the value SaveItem
                // returns for the receipt row, which is also the method's result.
                var identifier = 0;
                // The stored row is consulted only when the receipt has no pending local edits or
                // has never been stored (Identifier 0). A locally changed receipt that already has
                // an Identifier skips this block, so its status is never checked for deletion and
                // it goes straight to the save below.
                if (!receipt.IsChanged || receipt.Identifier == 0)
                {
                    // Matches on the server Id; a null result means the receipt is new to this
                    // device.
                    Receipt oldreceipt = SparaKvittotDatabase.GetReceipt(receipt.Id);
                    if (oldreceipt != null)
                    {
                        // Old custom field values flagged Delete are removed from the database
                        // before the receipt's current values are saved further down.
                        if (oldreceipt.CustomFieldValues != null)
                        {
                            foreach (var c in oldreceipt.CustomFieldValues)
                            {
                                if (c.Delete)
                                    SparaKvittotDatabase.DeleteItem(c);
                            }
                        }
                        // Taking over the stored Identifier makes the later SaveItem write to the
                        // same row instead of adding a second copy of the receipt.
                        receipt.Identifier = oldreceipt.Identifier;

                        // Old content rows that carry Data are deleted. The receipt's current
                        // Content list is saved again further down, so these rows are replaced and
                        // not merged.
                        if (oldreceipt.Content != null)
                        {
                            foreach (var c in oldreceipt.Content)
                            {
                                if (c.Data != null)
                                    SparaKvittotDatabase.DeleteItem(c);
                            }
                        }
                        // ARCHIVED, DELETED and USED_AS_EXPENSE all remove the receipt locally.
                        // Its stored expense record is deleted first, then the receipt row through
                        // the adopted Identifier. The method returns 0 without touching tags,
                        // store, expense record or cached images.
                        if (receipt.Status == StatusType.ARCHIVED || receipt.Status == StatusType.DELETED || receipt.Status == StatusType.USED_AS_EXPENSE)
                        {
                            if (oldreceipt.ExpenseRecord != null)
                            {
                                SparaKvittotDatabase.DeleteExpenseRecord(oldreceipt.ExpenseRecord);
                            }

                            SparaKvittotDatabase.DeleteItem(receipt);
                            return 0;
                        }

                    }
                    else if (receipt.Status == StatusType.ARCHIVED || receipt.Status == StatusType.DELETED || receipt.Status == StatusType.USED_AS_EXPENSE)
                    {
                        // A receipt in one of those statuses that was never stored is dropped
                        // without writing anything, and 0 is returned.
                        return 0;
                    }
                }

                // Child objects are written before the receipt row: tag groups with their tags,
                // the tags queued for removal, the transfer, content and custom field values.
                // SaveTagGroups starts its own transaction and re-enters the lock this thread
                // already holds.
                SaveTagGroups(receipt.TagGroups);
                SparaKvittotDatabase.SaveItems(receipt.TagsToRemove);
                SparaKvittotDatabase.SaveItem(receipt.Transfer);
                SparaKvittotDatabase.SaveItems(receipt.Content);
                SparaKvittotDatabase.SaveItems(receipt.CustomFieldValues);
                if (receipt.CustomFieldValues != null)
                {
                    foreach (var customFieldValue in receipt.CustomFieldValues)
                    {
                        // A tag with no ExternalId gets a fresh Guid in format "N" (32 hex digits,
                        // no hyphens) before SaveItemExternal, so every tag written here has a
                        // non-empty ExternalId.
                        if (customFieldValue.Tag != null && string.IsNullOrEmpty(customFieldValue.Tag.ExternalId))
                            customFieldValue.Tag.ExternalId = Guid.NewGuid().ToString("N");
                        SparaKvittotDatabase.SaveItemExternal(customFieldValue.Tag);
                    }
                }
                // The receipt keeps its Store object only when the store has no server Id and no
                // local Foursquare match. In every other branch the store's name, logo and Id or
                // Foursquare id are copied onto the receipt's own fields and Store is set to null
                // before the receipt row is saved.
                if (receipt.Store != null)
                {
                    if (string.IsNullOrEmpty(receipt.Store.Id))
                    {
                        if (!string.IsNullOrEmpty(receipt.Store.FoursquareId))
                        {
                            // A store without a server Id is matched against stored stores by its
                            // Foursquare id.
                            Store old = GetFoursquareStore(receipt.Store.FoursquareId);
                            if (old != null)
                            {
                                // The matching local store has no server Id either, so the receipt
                                // can only carry its name, logo URL and Foursquare id.
                                if (string.IsNullOrEmpty(old.Id))
                                {
                                    receipt.Store = null;
                                    receipt.StoreName = old.Name;
                                    receipt.StoreIconUrl = old.StoreLogoUrl;
                                    receipt.StoreFoursquareId = old.FoursquareId;
                                }
                                else
                                {
                                    // The matching local store has a server Id, so the receipt is
                                    // linked through StoreIdentifier and the Store object is
                                    // detached.
                                    receipt.StoreIdentifier = old.Id;
                                    receipt.StoreIconUrl = old.StoreLogoUrl;
                                    receipt.StoreName = old.Name;
                                    receipt.Store = null;
                                }
                            }
                            else
                            {
                                // No local store has this Foursquare id, so the store is written
                                // through SaveStore, with its own tag groups, address and
                                // position, and stays attached to the receipt.
                                SaveStore(receipt.Store);
                            }
                        }
                        else
                        {
                            // A store with neither a server Id nor a Foursquare id is saved the
                            // same way and also stays attached.
                            SaveStore(receipt.Store);
                        }
                    }
                    else
                    {
                        // A store that already has a server Id is linked by that Id, and the
                        // object is detached without saving the store itself.
                        receipt.StoreIdentifier = receipt.Store.Id;
                        receipt.StoreIconUrl = receipt.Store.StoreLogoUrl;
                        receipt.StoreName = receipt.Store.Name;
                        receipt.Store = null;
                    }
                } 


                Utilities.WriteLine("****************** Saving receipt with status {0} - {1}", receipt.Description, receipt.Status.ToString());
                // The receipt row must be written before the expense record, because the record's
                // ReceiptId is taken from this identifier.
                identifier = SparaKvittotDatabase.SaveItem(receipt);

                // An expense record with no ReceiptVerification gets a new verification. It is
                // built from the receipt's amount, currency, purchase date and description, typed
                // RECEIPT and pointing at the record's Identifier. It is assigned through
                // Verification, not ReceiptVerification.
                if (receipt.ExpenseRecord != null && receipt.ExpenseRecord.ReceiptVerification == null)
                {
                    var rv = new ReceiptVerification()
                    {
                        Amount = receipt.Amount,
                        ClassType = VerificationType.RECEIPT,
                        Currency = receipt.Currency,
                        Date = receipt.PurchaseDateTime,
                        Description = receipt.Description,
                        ExpenseRecordId = receipt.ExpenseRecord.Identifier
                    };

                    receipt.ExpenseRecord.Verification = rv;
                }

                if (receipt.ExpenseRecord != null)
                {
                    // SaveExpenseRecord keeps the stored ReceiptId only when the incoming value is
                    // 0 or less, so this assignment overrides it whenever the receipt row got a
                    // positive identifier.
                    receipt.ExpenseRecord.ReceiptId = identifier;
                    SaveExpenseRecord(receipt.ExpenseRecord);
                }

                Utilities.WriteLine("Receipt with id {0} saved", identifier);

                // With clearImages (the default), the disk-cached images for the receipt thumbnail
                // and for each ATTACHMENT content thumbnail are removed from DiskImageCache. Other
                // content types keep their cached images.
                if (clearImages)
                {
                    DeleteImage(receipt.ReceiptThumbnailUrl);

                    if (receipt.Content != null)
                    {
                        foreach (var c in receipt.Content)
                        {
                            if (c.Type == Content.AttachmentType.ATTACHMENT)
                                DeleteImage(c.ThumbnailUrl);
                        }
                    }
                }

                return identifier;
            }
        }

        /// <summary>
        /// Plain locked pass-through; unlike SaveExpenseRecord's deletion path, nothing here
        /// removes verification content or cached thumbnails.
        /// </summary>
        public static void DeleteExpenseRecord(ExpenseRecord expenseRecord)
        {
            lock (Locker)
            {
                SparaKvittotDatabase.DeleteExpenseRecord(expenseRecord);
            }
        }
        #endregion
        #region Delete
        /// <summary>
        /// Empties the Receipt table and the tables of the objects saved with receipts and expense
        /// records. Tag is cleared here as well, although SaveTagGroup and SaveStore also write
        /// tags, so tags from tag groups and stores are gone after this call.
        /// </summary>
        public static void DeleteReceipts()
        {
            lock (Locker)
            {
                SparaKvittotDatabase.ClearTable<Backside>();
                SparaKvittotDatabase.ClearTable<Tag>();
                SparaKvittotDatabase.ClearTable<Attachment>();
                SparaKvittotDatabase.ClearTable<Content>();
                SparaKvittotDatabase.ClearTable<CustomFieldValue>();
                SparaKvittotDatabase.ClearTable<ExpenseRecord>();
                SparaKvittotDatabase.ClearTable<Accounting>();
                SparaKvittotDatabase.ClearTable<Representation>();
                SparaKvittotDatabase.ClearTable<Guest>();
                SparaKvittotDatabase.ClearTable<Receipt>();
            }
        }
        #endregion
        #region Misc
        /// <summary>
        /// Locked pass-through; how "older" is judged is decided by the database query.
        /// </summary>
        public static bool OlderReceiptExist(Receipt receipt)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.OlderReceiptExist(receipt);
            }
        }
        #endregion
        #endregion
        #region Person
        /// <summary>
        /// Takes no id. SavePerson keeps the Person table to a single row by clearing it when it
        /// holds several rows or a different person.
        /// </summary>
        public static Person GetPerson()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetPerson();
            }
        }
        /// <summary>
        /// Devices are cleared together with the person, device table first.
        /// </summary>
        public static void DeletePerson()
        {
            lock (Locker)
            {
                SparaKvittotDatabase.ClearTable<Device>();
                SparaKvittotDatabase.ClearTable<Person>();
            }
        }

        /// <summary>
        /// Clears devices only; the stored person stays.
        /// </summary>
        public static void DeleteDevice()
        {
            lock (Locker)
            {
                SparaKvittotDatabase.ClearTable<Device>();
            }
        }
        #region Save
        /// <summary>
        /// The flags let callers skip devices, content, organizations or image eviction.
        /// Preferences, permissions and organization counters are written whenever they are
        /// present, whatever the flags.
        /// </summary>
        public static void SavePerson(Person person, bool clearImages = true, bool saveDevices = true, bool saveContent = true, bool saveOrganizations = true)
        {

            lock (Locker)
            {
                // More than one stored person is wiped before matching, so the lookup below runs
                // against at most one row.
                if (SparaKvittotDatabase.CountTable<Person>() > 1)
                    SparaKvittotDatabase.ClearTable<Person>();
                // Matches the stored person on server Id.
                var dbPerson = SparaKvittotDatabase.GetPerson(person.Id);
                if (dbPerson != null)
                {
                    // The person, preferences and permissions all take over their stored
                    // Identifiers, so SaveItem writes to the existing rows. Preferences and
                    // permissions are only matched when both sides have them.
                    person.Identifier = dbPerson.Identifier;
                    if (dbPerson.Preferences != null && person.Preferences != null)
                        person.Preferences.Identifier = dbPerson.Preferences.Identifier;
                    if (dbPerson.Permissions != null && person.Permissions != null)
                        person.Permissions.Identifier = dbPerson.Permissions.Identifier;
                }
                else if (SparaKvittotDatabase.CountTable<Person>() > 0)
                {
                    // A different person is stored, so that row is removed and only the incoming
                    // person will remain. Devices, preferences and organizations belonging to the
                    // old person are not cleared here.
                    SparaKvittotDatabase.ClearTable<Person>();
                }

                if (saveDevices)
                {
                    Utilities.WriteLine("DataManager: Saving person's devices.");
                    // Devices are saved before the person row. SaveDevice reads the stored person
                    // through GetPerson, so each device's PersonId comes from whatever person is
                    // stored at this point, not from the row written below.
                    SaveDevices(person.Devices);
                    Utilities.WriteLine("DataManager: Person's devices saved.");
                }

                // savedPersonId is the key written into preferences, permissions and organization
                // counters below.
                int savedPersonId = SparaKvittotDatabase.SaveItem(person);
                if (person.Preferences != null)
                {
                    person.Preferences.PersonId = savedPersonId;
                    SparaKvittotDatabase.SaveItem(person.Preferences);
                }
                if (person.Permissions != null)
                {
                    person.Permissions.PersonId = savedPersonId;
                    SparaKvittotDatabase.SaveItem(person.Permissions);
                }
                if (person.OrganizationCounters != null)
                {
                    foreach (var item in person.OrganizationCounters)
                    {
                        item.PersonId = savedPersonId;
                        SparaKvittotDatabase.SaveItem(item);
                    }
                }

                if (saveOrganizations && person.Organizations != null)
                {
                    // The loop walks from the last index down, so RemoveAt never shifts an entry
                    // that has not been visited. Example: with three organizations where index 1
                    // is DELETED, i takes 2, 1 (removed), 0, and the list ends with the former
                    // entries 0 and 2.
                    int i = person.Organizations.Count;
                    while (i-- > 0)
                    {
                        // Archived and deleted organizations are only dropped from the person's
                        // list; no database row is deleted here.
                        if (person.Organizations[i].Status == StatusType.ARCHIVED || person.Organizations[i].Status == StatusType.DELETED)
                        {
                            person.Organizations.RemoveAt(i);
                            continue;
                        }

                        // An organization that is already stored replaces the incoming one in the
                        // list. The stored copy gets the person link and a LastCached of now. Only
                        // the incoming Employee is carried over, saved with OrganizationId set to
                        // the stored organization's Id; the other incoming fields are not written.
                        var oldOrg = SparaKvittotDatabase.GetOrganization(person.Organizations[i].Id);
                        if (oldOrg != null)
                        {
                            // This uses person.Identifier, while preferences, permissions and
                            // counters above use savedPersonId.
                            oldOrg.PersonId = person.Identifier;

                            if (person.Organizations[i].Employee != null)
                            {
                                var emp = person.Organizations[i].Employee;
                                emp.OrganizationId = oldOrg.Id;
                                SparaKvittotDatabase.SaveItem(emp);
                            }

                            oldOrg.LastCached = DateTime.Now;
                            person.Organizations[i] = oldOrg;
                        }
                        // Saves either the refreshed stored copy or, for an organization not yet
                        // stored, the incoming object as received.
                        SparaKvittotDatabase.SaveItem(person.Organizations[i]);
                    }
                }
                // Content is written only when saveContent is true, but the image eviction below
                // still walks person.Content when clearImages is set.
                if (saveContent)
                    SparaKvittotDatabase.SaveItems(person.Content);

                if (clearImages)
                {
                    // Removes the cached render image and each content image from DiskImageCache.
                    DeleteImage(person.ServiceIdRenderUrl);

                    if (person.Content != null)
                    {
                        foreach (var c in person.Content)
                        {
                            DeleteImage(c.Url);
                        }
                    }
                }
            }
        }
        #endregion
        #endregion
        #region Devices
        /// <summary>
        /// A null sequence returns without opening a transaction. Otherwise each device goes
        /// through SaveDevice inside one transaction, and a failure is rethrown after the
        /// transaction ends.
        /// </summary>
        public static void SaveDevices(IEnumerable<Device> devices)
        {
            lock (Locker)
            {
                if (devices == null)
                    return;

                Exception exception = null;
                bool transaction = SparaKvittotDatabase.StartTransaction();
                try
                {
                    foreach (var device in devices)
                    {
                        SaveDevice(device);
                    }
                }
                catch (Exception e)
                {
                    exception = e;
                }
                finally
                {
                    if (transaction)
                        SparaKvittotDatabase.EndTransaction();
                    if (exception != null)
                        throw exception;
                }
            }
        }
        public static void SaveDevice(Device device)
        {
            lock (Locker)
            {
                // Links the device to the person stored at call time. If no person is stored,
                // PersonId keeps the value it came in with.
                var person = GetPerson();
                if (person != null)
                {
                    device.PersonId = person.Identifier;
                }

                // Devices match on the pair DeviceId and ClientApplicationId, so the same device
                // under another client application becomes a separate row.
                var oldDevice = SparaKvittotDatabase.GetDevice(device.DeviceId, device.ClientApplicationId);
                if (oldDevice != null)
                {
                    device.Identifier = oldDevice.Identifier;
                }

                SparaKvittotDatabase.SaveItem(device);
            }
        }
        #endregion

        #region OptionalServicesLicenses
        /// <summary>
        /// Keeps a single licenses row. The stored row's Identifier is copied onto the incoming
        /// object so SaveItem writes to it. A null argument writes nothing and leaves the stored
        /// row as it is.
        /// </summary>
        public static void SaveOptionalServiceLicenses(OptionalServicesLicenses optionalServicesLicenses)
        {
            lock (Locker)
            {
                var old = GetOptionalServicesLicenses();
                if (old != null && optionalServicesLicenses != null)
                {
                    optionalServicesLicenses.Identifier = old.Identifier;
                }

                if (optionalServicesLicenses != null)
                {
                    SparaKvittotDatabase.SaveItem(optionalServicesLicenses);
                }
            }
        }

        public static OptionalServicesLicenses GetOptionalServicesLicenses()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetOptionalServicesLicenses();
            }
        }
        #endregion

        #region TagGroups
        /// <summary>
        /// A null sequence returns early. Otherwise each group goes through SaveTagGroup inside one
        /// transaction, with the same end-then-rethrow handling as the other batch methods.
        /// </summary>
        public static void SaveTagGroups(IEnumerable<TagGroup> tagGroups)
        {
            lock (Locker)
            {
                if (tagGroups == null)
                    return;

                Exception exception = null;
                bool transaction = SparaKvittotDatabase.StartTransaction();
                try
                {
                    foreach (var tagGroup in tagGroups)
                    {
                        SaveTagGroup(tagGroup);
                    }
                }
                catch (Exception e)
                {
                    exception = e;
                }
                finally
                {
                    if (transaction)
                        SparaKvittotDatabase.EndTransaction();
                    if (exception != null)
                        throw exception;
                }
            }
        }

        public static void SaveTagGroup(TagGroup tagGroup)
        {
            lock (Locker)
            {
                // A group without a server Id is skipped entirely, together with its tags.
                if (string.IsNullOrEmpty(tagGroup.Id))
                    return;
                // Same reconciliation as receipts: a locally changed group that already has an
                // Identifier is neither looked up nor deleted by status.
                if (!tagGroup.IsChanged || tagGroup.Identifier == 0)
                {
                    TagGroup old = SparaKvittotDatabase.GetTagGroup(tagGroup.Id);
                    if (old != null)
                    {
                        tagGroup.Identifier = old.Identifier;
                        if (tagGroup.Status == StatusType.DELETED || tagGroup.Status == StatusType.ARCHIVED)
                        {
                            // Deletion removes the group row through the adopted Identifier. Its
                            // tags are not passed to SaveTags on this path.
                            SparaKvittotDatabase.DeleteItem(tagGroup);
                            return;
                        }
                    }
                    else if (tagGroup.Status == StatusType.DELETED || tagGroup.Status == StatusType.ARCHIVED)
                        return;
                }

                // The group row is written with SaveItemShallow, and its tags are then saved one
                // by one through SaveTags, so each tag goes through SaveTag's matching.
                SparaKvittotDatabase.SaveItemShallow(tagGroup);

                if (tagGroup.Tags != null)
                {
                    foreach (var t in tagGroup.Tags)
                    {
                        // Each tag gets the group's local Identifier and server Id before SaveTag
                        // runs. SaveTag matches tags by Name within GroupId, so GroupId must be
                        // set first. For tags that are already stored, SaveTag then replaces
                        // TagGroupId with the stored value.
                        t.TagGroupId = tagGroup.Identifier;
                        t.GroupId = tagGroup.Id;
                    }
                    SaveTags(tagGroup.Tags);
                }
            }
        }
        #endregion
        #region Tags
        /// <summary>
        /// A null sequence returns early. Otherwise each tag goes through SaveTag in one
        /// transaction, and SaveTag's return values are discarded.
        /// </summary>
        public static void SaveTags(IEnumerable<Tag> tags)
        {
            lock (Locker)
            {
                if (tags == null)
                    return;

                Exception exception = null;
                bool transaction = SparaKvittotDatabase.StartTransaction();
                try
                {
                    foreach (var tag in tags)
                    {
                        SaveTag(tag);
                    }
                }
                catch (Exception e)
                {
                    exception = e;
                }
                finally
                {
                    if (transaction)
                        SparaKvittotDatabase.EndTransaction();
                    if (exception != null)
                        throw exception;
                }
            }
        }

        public static int SaveTag(Tag tag)
        {
            // A null tag returns 0 before the lock is taken.
            if (tag == null)
                return 0;
            lock (Locker)
            {
                if (!tag.IsChanged || tag.Identifier == 0)
                {
                    // Tags are matched by Name within GroupId, not by server Id. Two incoming tags
                    // with the same name in one group therefore resolve to the same local row.
                    Tag old = SparaKvittotDatabase.GetTagByName(tag.Name, tag.GroupId);
                    if (old != null)
                    {
                        tag.Identifier = old.Identifier;
                        if (tag.Status == StatusType.DELETED || tag.Status == StatusType.ARCHIVED)
                        {
                            // A deleted or archived tag is removed only when its server Id equals
                            // the stored row's. When the Ids differ, execution continues to the
                            // save below with the stored row's Identifier.
                            if (tag.Id == old.Id)
                            {
                                Utilities.WriteLine("Deleting tag ({0}) - ({1}) - ({2}) - ({3})", tag.Identifier, tag.Id, tag.Name, tag.GroupId);
                                SparaKvittotDatabase.DeleteItem(tag);
                                return 0;
                            }
                        }
                        // The stored row's store and group links replace the incoming ones, so an
                        // existing tag keeps the local links it already had.
                        tag.StoreId = old.StoreId;
                        tag.TagGroupId = old.TagGroupId;
                    }
                    else if (tag.Status == StatusType.DELETED || tag.Status == StatusType.ARCHIVED)
                    {
                        Utilities.WriteLine("Tag status was {0} so return without saving ({1}) - ({2}) - ({3}) - ({4})", tag.Status.ToString(), tag.Identifier, tag.Id, tag.Name, tag.GroupId);
                        // A deleted or archived tag that was never stored is not written; 0 is
                        // returned and only a log line records it.
                        return 0;
                    }
                }
                Utilities.WriteLine("Saving tag ({0}) - ({1}) - ({2}) - ({3})", tag.Identifier, tag.Id, tag.Name, tag.GroupId);
                // Returns SaveItemShallow's result for the tag row.
                return SparaKvittotDatabase.SaveItemShallow(tag);
            }
        }


        /// <summary>
        /// The search returns tag groups, not single tags; matching is done by the database.
        /// </summary>
        public static IEnumerable<TagGroup> FindTags(string freeText)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.FindTags(freeText);
            }
        }
        public static IEnumerable<Tag> GetChangedTags()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetChangedTags();
            }
        }
        public static IEnumerable<TagGroup> GetTagGroups()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetTagGroups();
            }
        }
        #endregion
        #region Organization
        #region Get
        public static IEnumerable<Organization> GetOrganizations()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetOrganizations();
            }
        }
        public static Organization GetOrganization(string id)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetOrganization(id);
            }
        }
        public static Employee GetEmployee(string organizationId)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetEmployee(organizationId);
            }
        }
        public static Organization GetOrganization(int id)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetOrganization(id);
            }
        }
        public static AccountingNumber GetAccountingNumber(string id)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetAccountingNumber(id);
            }
        }

        /// <summary>
        /// The int overload uses the generic GetItem by local key, while the string overload above
        /// has its own query.
        /// </summary>
        public static AccountingNumber GetAccountingNumber(int id)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetItem<AccountingNumber>(id);
            }
        }

        #endregion
        #region Save
        /// <summary>
        /// The first log line is written before the lock is taken. The closing line only follows a
        /// batch with no failure, because a rethrown exception leaves the method before reaching
        /// it.
        /// </summary>
        public static void SaveOrganizations(IEnumerable<Organization> items)
        {
            {
                Utilities.WriteLine("Saving organizations");
                lock (Locker)
                {
                    Exception exception = null;

                    bool transaction = SparaKvittotDatabase.StartTransaction();
                    try
                    {
                        foreach (var i in items)
                        {
                            // Each organization goes through UpdateOrganization, which takes no
                            // lock of its own and relies on the Locker held here.
                            UpdateOrganization(i);
                        }
                    }
                    catch (Exception e)
                    {
                        exception = e;
                    }
                    finally
                    {
                        if (transaction)
                            SparaKvittotDatabase.EndTransaction();
                        if (exception != null)
                            throw exception;
                    }

                }
            }

            Utilities.WriteLine("Organizations was saved");
        }
        public static void UpdateOrganization(Organization organization)
        {
            // UpdateOrganization matches on server Id. Unlike the Save methods, it has no
            // IsChanged check and no status-based deletion.
            var old = SparaKvittotDatabase.GetOrganization(organization.Id);

            if (old != null)
            {
                organization.Identifier = old.Identifier;
                // PersonId comes from the stored row, so refreshing an organization keeps the
                // person link SavePerson set.
                organization.PersonId = old.PersonId;
            }
            SparaKvittotDatabase.SaveItem(organization);
            SparaKvittotDatabase.SaveItem(organization.Address);
            SparaKvittotDatabase.SaveItem(organization.Employee);
            // Services are written before their children. Categories, projects, cost centers and
            // payment types take their ServiceId from s.Identifier as it stands after this save.
            SparaKvittotDatabase.SaveItemsShallow(organization.Services);

            foreach (var s in organization.Services)
            {
                // Categories are written once here and then again one by one below, after
                // ServiceId and their children have been handled.
                SparaKvittotDatabase.SaveItems(s.Categories);
                if (s.Categories != null)
                {
                    foreach (var ec in s.Categories)
                    {
                        // If the category is already stored, its car types, custom representation
                        // types and the five allowance type lists are deleted first. The incoming
                        // lists are then written as new rows, so stale child rows do not remain
                        // next to the new ones.
                        ExpenseCategory foundOldEC = GetExpenseCategory(ec.Id);

                        if (foundOldEC != null)
                        {
                            foreach (var ecct in foundOldEC.CarTypes)
                            {
                                SparaKvittotDatabase.DeleteItem(ecct);
                            }

                            foreach (var ectsr in foundOldEC.CustomRepresentationTypes)
                            {
                                SparaKvittotDatabase.DeleteItem(ectsr);
                            }

                            if (foundOldEC.AllowanceSettings != null)
                            {
                                foreach (var atx in foundOldEC.AllowanceSettings.AccommodationDeductionTypes)
                                {
                                    SparaKvittotDatabase.DeleteItem(atx);
                                }

                                foreach (var atx in foundOldEC.AllowanceSettings.AccommodationTypes)
                                {
                                    SparaKvittotDatabase.DeleteItem(atx);
                                }

                                foreach (var atx in foundOldEC.AllowanceSettings.BreakfastDeductionTypes)
                                {
                                    SparaKvittotDatabase.DeleteItem(atx);
                                }

                                foreach (var atx in foundOldEC.AllowanceSettings.LunchDeductionTypes)
                                {
                                    SparaKvittotDatabase.DeleteItem(atx);
                                }

                                foreach (var atx in foundOldEC.AllowanceSettings.DinnerDeductionTypes)
                                {
                                    SparaKvittotDatabase.DeleteItem(atx);
                                }
                            }
                        }
                        ec.ServiceId = s.Identifier;
                        // ecId, the value SaveItem returns for the category row, links the
                        // allowance settings below.
                        int ecId = SparaKvittotDatabase.SaveItem(ec);

                        if (ec.CarTypes != null)
                            SparaKvittotDatabase.SaveItems(ec.CarTypes);

                        // Custom representation types are written only when
                        // UseCustomRepresentationTypes is true. When the category was already
                        // stored, the old ones were deleted above whatever the flag is.
                        if (ec.UseCustomRepresentationTypes == true && ec.CustomRepresentationTypes != null)
                        {
                            Utilities.WriteLine("Saving {0} representation types", ec.CustomRepresentationTypes.Count);
                            foreach (var ectsr in ec.CustomRepresentationTypes)
                            {
                                SparaKvittotDatabase.SaveItemShallow(ectsr);
                            }
                        }

                        if (ec.AllowanceSettings != null)
                        {
                            // The allowance settings point at the category through ecId. The five
                            // type lists then point at the settings through allowSetId. Each list
                            // is written only if it is non-null.
                            ec.AllowanceSettings.ExpenseCategoryId = ecId;
                            var allowSetId = SparaKvittotDatabase.SaveItemShallow(ec.AllowanceSettings);
                            if (ec.AllowanceSettings.AccommodationTypes != null)
                            {
                                foreach (var acct in ec.AllowanceSettings.AccommodationTypes)
                                {
                                    acct.AccountingSettingsId = allowSetId;
                                    SparaKvittotDatabase.SaveItemShallow(acct);
                                }
                            }
                            if (ec.AllowanceSettings.BreakfastDeductionTypes != null)
                            {
                                foreach (var acct in ec.AllowanceSettings.BreakfastDeductionTypes)
                                {
                                    acct.AccountingSettingsId = allowSetId;
                                    SparaKvittotDatabase.SaveItemShallow(acct);
                                }
                            }
                            if (ec.AllowanceSettings.LunchDeductionTypes != null)
                            {
                                foreach (var acct in ec.AllowanceSettings.LunchDeductionTypes)
                                {
                                    acct.AccountingSettingsId = allowSetId;
                                    SparaKvittotDatabase.SaveItemShallow(acct);
                                }
                            }
                            if (ec.AllowanceSettings.DinnerDeductionTypes != null)
                            {
                                foreach (var acct in ec.AllowanceSettings.DinnerDeductionTypes)
                                {
                                    acct.AccountingSettingsId = allowSetId;
                                    SparaKvittotDatabase.SaveItemShallow(acct);
                                }
                            }
                            if (ec.AllowanceSettings.AccommodationDeductionTypes != null)
                            {
                                foreach (var acct in ec.AllowanceSettings.AccommodationDeductionTypes)
                                {
                                    acct.AccountingSettingsId = allowSetId;
                                    SparaKvittotDatabase.SaveItemShallow(acct);
                                }
                            }
                        }


                        // The cached category icon is removed from DiskImageCache.
                        DeleteImage(ec.IconUrl);
                    }
                }

                if (s.Projects != null)
                {
                    foreach (var p in s.Projects)
                    {
                        // Projects, cost centers and payment types are linked to the service
                        // through s.Identifier and written shallow.
                        p.ServiceId = s.Identifier;
                        SparaKvittotDatabase.SaveItemShallow(p);
                    }
                }
                if (s.CostCenters != null)
                {
                    foreach (var cc in s.CostCenters)
                    {
                        cc.ServiceId = s.Identifier;
                        SparaKvittotDatabase.SaveItemShallow(cc);
                    }
                }
                if (s.PaymentTypes != null)
                {
                    foreach (var pt in s.PaymentTypes)
                    {
                        pt.ServiceId = s.Identifier;
                        SparaKvittotDatabase.SaveItemShallow(pt);
                    }
                }
            }
            // Custom field definitions are saved after all services.
            SparaKvittotDatabase.SaveItems(organization.CustomFieldDefinitions);

            // The cached icon and logo images of the organization are removed.
            DeleteImage(organization.IconUrl);
            DeleteImage(organization.LogoUrl);
        }
        #endregion
        #region Delete
        /// <summary>
        /// Clears the organization-side tables in one locked call: the allowance type and settings
        /// tables, addresses, accounting numbers, services with their categories, cost centers,
        /// projects and payment types, custom field definitions, then organizations and employees.
        /// </summary>
        public static void DeleteOrganizations()
        {
            lock (Locker)
            {
                SparaKvittotDatabase.ClearTable<AccommodationDeductionType>();
                SparaKvittotDatabase.ClearTable<AccommodationType>();
                SparaKvittotDatabase.ClearTable<BreakfastDeductionType>();
                SparaKvittotDatabase.ClearTable<LunchDeductionType>();
                SparaKvittotDatabase.ClearTable<DinnerDeductionType>();
                SparaKvittotDatabase.ClearTable<AccountingSettings>();
                SparaKvittotDatabase.ClearTable<Address>();
                SparaKvittotDatabase.ClearTable<AccountingNumber>();
                SparaKvittotDatabase.ClearTable<Service>();
                SparaKvittotDatabase.ClearTable<CustomFieldDefinition>();
                SparaKvittotDatabase.ClearTable<ExpenseCategory>();
                SparaKvittotDatabase.ClearTable<CostCenter>();
                SparaKvittotDatabase.ClearTable<Project>();
                SparaKvittotDatabase.ClearTable<PaymentType>();
                SparaKvittotDatabase.ClearTable<Organization>();
                SparaKvittotDatabase.ClearTable<Employee>();
            }
        }
        #endregion
        #endregion
        #region Shared
        /// <summary>
        /// Generic locked pass-throughs, for entity types that have no dedicated method here.
        /// </summary>
        public static void ClearTable<T>() where T : IBusinessEntity, new()
        {
            lock (Locker)
            {
                SparaKvittotDatabase.ClearTable<T>();
            }
        }

        public static void DeleteItem<T>(T item) where T : IBusinessEntity
        {
            lock (Locker)
            {
                SparaKvittotDatabase.DeleteItem<T>(item);
            }
        }

        public static DateTime GetLatestOrganizationDate()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetLatestOrganizationDate();
            }
        }
        #endregion
        #region Store
        #region Get
        public static IEnumerable<Store> GetStores()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetStores();
            }
        }
        public static IEnumerable<Store> GetStores(int offset, int max)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetStores(offset, max);
            }
        }
        public static Store GetStore(int id)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetStore(id);
            }
        }
        public static Store GetStore(string id)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetStore(id);
            }
        }
        /// <summary>
        /// Matches on Foursquare id. SaveReceipt uses this to find a local store for an incoming
        /// store that has no server Id.
        /// </summary>
        public static Store GetFoursquareStore(string fsId)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetFoursquareStore(fsId);
            }
        }
        /// <summary>
        /// Returns only the Id string for that Foursquare id.
        /// </summary>
        public static string GetFoursquareStoreId(string fsId)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetFoursquareStoreId(fsId);
            }
        }
        public static int GetStoreCount()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.CountTable<Store>();
            }
        }

        public static int GetUploadedStoresCount()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetUploadedStoresCount();
            }
        }
        /// <summary>
        /// Free-text search with paging. The StoreList result is built by the database.
        /// </summary>
        public static StoreList FindStores(string freeText, int offset, int max)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.FindStores(freeText, offset, max);
            }
        }
        #endregion
        #region Save
        /// <summary>
        /// Each store goes through SaveStore inside one transaction. The "Done saving stores" line
        /// is logged in finally, so it also appears when a store fails, just before the exception
        /// is rethrown.
        /// </summary>
        public static void SaveStores(IEnumerable<Store> items)
        {
            lock (Locker)
            {
                Exception exception = null;
                Utilities.WriteLine("Saving stores");

                bool transaction = SparaKvittotDatabase.StartTransaction();
                try
                {
                    foreach (var i in items)
                    {
                        SaveStore(i);
                    }
                }
                catch (Exception e)
                {
                    exception = e;
                }
                finally
                {
                    if (transaction)
                        SparaKvittotDatabase.EndTransaction();

                    Utilities.WriteLine("Done saving stores");

                    if (exception != null)
                        throw exception;
                }
            }
        }

        public static int SaveStore(Store store)
        {
            // A null store returns 0 before the lock is taken.
            if (store == null)
                return 0;
            lock (Locker)
            {
                // Same reconciliation as receipts. A store that is deleted or archived locally is
                // removed by the adopted Identifier, and one that was never stored is skipped;
                // both return 0.
                if (!store.IsChanged || store.Identifier == 0)
                {
                    Store old = SparaKvittotDatabase.GetStore(store.Id);
                    if (old != null)
                    {
                        store.Identifier = old.Identifier;
                        if (store.Status == StatusType.ARCHIVED || store.Status == StatusType.DELETED)
                        {
                            SparaKvittotDatabase.DeleteItem(store);
                            return 0;
                        }
                    }
                    else if (store.Status == StatusType.ARCHIVED || store.Status == StatusType.DELETED)
                        return 0;
                }
                

                Utilities.WriteLine("Saving store {0} - {1}", store.Name, store.Id);
                // Tag groups and the tags queued for removal are written before the store row.
                SaveTagGroups(store.TagGroups);
                SparaKvittotDatabase.SaveItems(store.TagsToRemove);

                int identifier = SparaKvittotDatabase.SaveItem(store);

                if (store.Address != null && store.Address.Country != null)
                {
                    // The country is saved first through SaveCountry, which re-enters the lock.
                    // Its returned local id goes into Address.CountryId before the address row is
                    // written.
                    store.Address.CountryId = SaveCountry(store.Address.Country);
                }
                SparaKvittotDatabase.SaveItem(store.Address);
                SparaKvittotDatabase.SaveItem(store.Position);

                // The cached logo is removed, and the store row's identifier is returned.
                DeleteImage(store.StoreLogoUrl);
                return identifier;
            }
        }
        #endregion
        #region Delete
        /// <summary>
        /// Clears only the Store table. Addresses, positions and tags saved with stores are left in
        /// place.
        /// </summary>
        public static void DeleteStores()
        {
            lock (Locker)
            {
                SparaKvittotDatabase.ClearTable<Store>();
            }
        }
        #endregion
        public static IEnumerable<Store> GetChangedStores()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetChangedStores();
            }
        }
        /// <summary>
        /// The limit goes to the database unchanged.
        /// </summary>
        public static IEnumerable<Store> GetLastUsedStores(int limit)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetLastUsedStores(limit);
            }
        }
        public static DateTime GetLatestStoreDate()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetLatestStoreDate();
            }
        }
        #endregion
        #region Country
        /// <summary>
        /// Returns all countries in database order. GetCountriesWeightSorted gives the ranked
        /// order.
        /// </summary>
        public static IEnumerable<Country> GetCountries()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetItems<Country>();
            }
        }

        public static IEnumerable<Destination> GetDestinations(string organizationId)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetDestinations(organizationId);
            }
        }

        /// <summary>
        /// Sorts by usage weight from application preferences, highest first; equal weights are
        /// ordered by Name with string.CompareTo. Example: weights Oslo 3, Bergen 0, Aarhus 3 give
        /// Aarhus, Oslo, Bergen. The key uses the destination Id with the same prefix that
        /// SaveExpenseRecord increments with specification CountryId values.
        /// </summary>
        public static IList<Destination> GetDestinationsWeightSorted(string organizationId)
        {
            lock (Locker)
            {
                var destinations = SparaKvittotDatabase.GetDestinations(organizationId).ToList();

                destinations.Sort(delegate (Destination x, Destination y)
               {
                   // Preferences are fetched twice for every comparison while the lock is held, so
                   // sorting n items reads them about 2·n·log n times.
                   var weightX = ApplicationPreferencesFactory.Preferences(Utilities.GetAndroidContext()).GetInt(WeightSortedPrefix + x.Id);
                   var weightY = ApplicationPreferencesFactory.Preferences(Utilities.GetAndroidContext()).GetInt(WeightSortedPrefix + y.Id);

                   if (weightX > weightY)
                       return -1;
                   if (weightY > weightX)
                       return 1;
                   return x.Name.CompareTo(y.Name);
               });

                return destinations;
            }
        }

        /// <summary>
        /// Same ordering rule as destinations. The country weights are the ones SaveExpenseRecord
        /// raises for each specification of a new travel record, so frequently used countries rise
        /// to the top.
        /// </summary>
        public static IList<Country> GetCountriesWeightSorted()
        {
            lock (Locker)
            {
                var countries = SparaKvittotDatabase.GetItems<Country>().ToList();

                countries.Sort(delegate (Country x, Country y)
                {
                    var weightX = ApplicationPreferencesFactory.Preferences(Utilities.GetAndroidContext()).GetInt(WeightSortedPrefix + x.Id);
                    var weightY = ApplicationPreferencesFactory.Preferences(Utilities.GetAndroidContext()).GetInt(WeightSortedPrefix + y.Id);

                    if (weightX > weightY)
                        return -1;
                    if (weightY > weightX)
                        return 1;
                    return x.Name.CompareTo(y.Name);
                });

                return countries;
            }
        }

        public static Country GetCountry(string id)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetCountry(id);
            }
        }

        /// <summary>
        /// A null sequence returns early. Otherwise each country goes through SaveCountry in one
        /// transaction, with the end-then-rethrow handling.
        /// </summary>
        public static void SaveCountries(System.Collections.Generic.IEnumerable<Country> items)
        {
            lock (Locker)
            {
                if (items == null)
                    return;

                Exception exception = null;
                bool transaction = SparaKvittotDatabase.StartTransaction();
                try
                {
                    foreach (var item in items)
                    {
                        SaveCountry(item);
                    }
                }
                catch (Exception e)
                {
                    exception = e;
                }
                finally
                {
                    if (transaction)
                        SparaKvittotDatabase.EndTransaction();
                    if (exception != null)
                        throw exception;
                }
            }
        }

        public static void SaveDestinations(System.Collections.Generic.IEnumerable<Destination> items, string organizationId)
        {
            lock (Locker)
            {
                if (items == null)
                    return;

                Exception exception = null;
                bool transaction = SparaKvittotDatabase.StartTransaction();
                try
                {
                    foreach (var item in items)
                    {
                        // Each destination is stamped with organizationId before saving, so
                        // SaveDestination's lookup is scoped to that organization.
                        item.OrganizationId = organizationId;
                        SaveDestination(item);
                    }
                }
                catch (Exception e)
                {
                    exception = e;
                }
                finally
                {
                    if (transaction)
                        SparaKvittotDatabase.EndTransaction();
                    if (exception != null)
                        throw exception;
                }
            }
        }

        public static int SaveCountry(Country country)
        {
            lock (Locker)
            {
                // Only a country without a local Identifier is matched by server Id. There is no
                // status handling, so no country is ever deleted here. The returned id is what
                // SaveStore writes into Address.CountryId.
                if (country.Identifier == 0)
                {
                    Country old = SparaKvittotDatabase.GetCountry(country.Id);
                    if (old != null)
                        country.Identifier = old.Identifier;
                }
                return SparaKvittotDatabase.SaveItem(country);
            }
        }

        public static int SaveDestination(Destination destination)
        {
            lock (Locker)
            {
                if (destination.Identifier == 0)
                {
                    // Destinations match on Id together with OrganizationId, so the same Id under
                    // two organizations gives two rows.
                    Destination old = SparaKvittotDatabase.GetDestination(destination.Id, destination.OrganizationId);
                    if (old != null)
                        destination.Identifier = old.Identifier;
                }
                return SparaKvittotDatabase.SaveItem(destination);
            }
        }
        #endregion
        #region Image
        /// <summary>
        /// The image helpers go straight to DiskImageCache and do not take Locker.
        /// </summary>
        public static Image GetImage(string url)
        {
            return DiskImageCache.GetImage(url);
        }
        public static void SaveImage(Image image)
        {
            DiskImageCache.SaveImage(image);
        }
        public static void DeleteImage(string url)
        {
            DiskImageCache.DeleteImage(url);
        }
        /// <summary>
        /// Clears the Image table in the database under the lock. It does not call DiskImageCache.
        /// </summary>
        public static void DeleteImages()
        {
            lock (Locker)
            {
                SparaKvittotDatabase.ClearTable<Image>();
            }
        }
        #endregion
        #region Login
        public static LoginInfo GetLoginInfo()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetLoginInfo();
            }
        }
        /// <summary>
        /// Saves the login info and then its client application. There is no lookup of a stored row
        /// first, so the item's own Identifier decides which row is written.
        /// </summary>
        public static void SaveLoginInfo(LoginInfo item)
        {
            lock (Locker)
            {
                SparaKvittotDatabase.SaveItem(item);
                SparaKvittotDatabase.SaveItem(item.ClientApplication);
            }
        }
        #endregion
        #region ExpenseRecord
        #region Get
        public static IEnumerable<ExpenseRecord> GetExpenseRecords()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetItems<ExpenseRecord>();
            }
        }
        public static IEnumerable<ExpenseRecord> GetExpenseRecordsByExpenseReport(string expenseReportId)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetExpenseRecordsByExpenseReport(expenseReportId);
            }
        }
        public static ExpenseRecord GetExpenseRecord(string id)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetExpenseRecord(id);
            }
        }

        public static ExpenseRecord GetExpenseRecord(int id)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetExpenseRecord(id);
            }
        }

        /// <summary>
        /// Locked pass-through; how a report counts as locked is decided by the database.
        /// </summary>
        public static bool ExpenseReportLocked(string expenseReportId)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.ExpenseReportLocked(expenseReportId);
            }
        }
        #endregion
        #endregion
        #region ExpenseReport
        public static IEnumerable<ExpenseReport> GetExpenseReports()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetItems<ExpenseReport>();
            }
        }
        /// <summary>
        /// UpdateOrganization uses this to find a stored category whose child rows must be cleared
        /// before the new ones are saved.
        /// </summary>
        public static ExpenseCategory GetExpenseCategory(string id)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetExpenseCategory(id);
            }
        }
        #endregion
        #region Verification
        /// <summary>
        /// By default only unused records are returned; getUsedRecords adds used ones. Both flags
        /// go to the database unchanged.
        /// </summary>
        public static IEnumerable<ExpenseRecord> GetExpenseRecordsByVerificationTypeAndOrganization(VerificationType type, string organizationId, bool getUnusedRecords = true, bool getUsedRecords = false)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetExpenseRecordsByVerificationTypeAndOrganization(type, organizationId, getUnusedRecords, getUsedRecords);
            }
        }
        public static IEnumerable<ExpenseRecord> GetUnusedExpenseRecordsByOrganization(string organizationId)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetUnusedExpenseRecordsByOrganization(organizationId);
            }
        }
        public static IEnumerable<ExpenseRecord> GetUnusedDisconnectedExpenseRecordsByOrganization(string organizationId)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetUnusedDisconnectedExpenseRecordsByOrganization(organizationId);
            }
        }
        public static int GetUnusedExpenseRecordCountByOrganization(string organizationId)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetUnusedExpenseRecordCountByOrganization(organizationId);
            }
        }
        public static IEnumerable<ExpenseReport> GetExpenseReportsByOrganization(string organizationId)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetExpenseReportsByOrganization(organizationId);
            }
        }
        public static IEnumerable<ExpenseReport> GetExpenseReportsByStatus(StatusType[] statuses)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetExpenseReportsByStatus(statuses);
            }
        }
        public static IEnumerable<ExpenseReport> GetExpenseReportsByOrganizationAndStatus(string organizationId, StatusType[] statuses)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetExpenseReportsByOrgnizationAndStatus(organizationId, statuses);
            }
        }
        public static int GetExpenseReportCountByOrganization(string organizationId)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetExpenseReportCountByOrganization(organizationId);
            }
        }
        public static int GetExpenseReportCountByOrganization(string organizationId, StatusType[] statuses)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetExpenseReportCountByOrganization(organizationId, statuses);
            }
        }
        public static int GetExpenseRecordCountByExpenseReport(string expenseReportId)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetExpenseRecordCountByExpenseReport(expenseReportId);
            }
        }
        public static int GetExpenseRecordMarkedCompletedCountByExpenseReport(string expenseReportId)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetExpenseRecordMarkedCompletedCountByExpenseReport(expenseReportId);
            }
        }
        public static ExpenseReport GetExpenseReport(int identifier)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetExpenseReport(identifier);
            }
        }
        public static ExpenseReport GetExpenseReport(string id)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetExpenseReport(id);
            }
        }

        public static DateTime GetLatestExpenseRecordDate()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetLatestExpenseRecordDate();
            }
        }

        public static DateTime GetLatestExpenseReportDate()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetLatestExpenseReportDate();
            }
        }

        public static IEnumerable<ExpenseReport> GetChangedExpenseReports()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetChangedExpenseReports();
            }
        }

        public static IEnumerable<ExpenseRecord> GetChangedExpenseRecords()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetChangedExpenseRecords();
            }
        }

        public static ReceiptVerification GetReceiptVerification(int id)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetReceiptVerification(id);
            }
        }

        public static ReceiptVerification GetReceiptVerification(string id)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetReceiptVerification(id);
            }
        }

        /// <summary>
        /// All four arguments go to the database check unchanged.
        /// </summary>
        public static bool ReceiptVerificationExist(int dayOfYear, int year, double amount, int currentId)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.ReceiptVerificationExist(dayOfYear, year, amount, currentId);
            }
        }

        public static int SaveExpenseRecord(ExpenseRecord expenseRecord)
        {
            // A null record or one of VerificationType NONE returns 0 before the lock is taken, so
            // nothing of it is stored.
            if (expenseRecord == null || expenseRecord.VerificationType == VerificationType.NONE)
                return 0;
            lock (Locker)
            {
                // oldExpenseRecord stays null unless the reconciliation below runs and finds a
                // row. Both the travel cleanup and the country-weight increment further down
                // depend on it.
                ExpenseRecord oldExpenseRecord = null;
                int savedExpenseRecordId = 0;

                // Same reconciliation rule as receipts: skipped for a locally changed record that
                // already has an Identifier.
                if (!expenseRecord.IsChanged || expenseRecord.Identifier == 0)
                {
                    oldExpenseRecord = SparaKvittotDatabase.GetExpenseRecord(expenseRecord.Id);
                    if (oldExpenseRecord != null)
                    {
                        expenseRecord.Identifier = oldExpenseRecord.Identifier;

                        // The report link is kept only when the record still belongs to the same
                        // report Id and the stored local link is non-zero.
                        if (expenseRecord.ExpenseReportId == oldExpenseRecord.ExpenseReportId && oldExpenseRecord.ExpenseReportIdentifier != 0)
                            expenseRecord.ExpenseReportIdentifier = oldExpenseRecord.ExpenseReportIdentifier;
                        // A ReceiptId of 0 or less is replaced by the stored one. SaveReceipt sets
                        // a positive value before it calls this, and that value wins.
                        if (expenseRecord.ReceiptId <= 0)
                            expenseRecord.ReceiptId = oldExpenseRecord.ReceiptId;

                        // The verification takes over the stored Identifier, except when the
                        // stored one is SUBSISTENCE_ALLOWANCE. That travel verification is deleted
                        // and rewritten below, so its id is not reused.
                        if (oldExpenseRecord.Verification != null && oldExpenseRecord.Verification.ClassType != VerificationType.SUBSISTENCE_ALLOWANCE)
                            expenseRecord.Verification.Identifier = oldExpenseRecord.Verification.Identifier;

                        if (expenseRecord.Status == StatusType.ARCHIVED || expenseRecord.Status == StatusType.DELETED)
                        {
                            // Before the record is deleted, receipt verification content that
                            // carries Data is removed, together with its cached thumbnail.
                            if (expenseRecord.ReceiptVerification != null && expenseRecord.ReceiptVerification.Content != null)
                            {
                                foreach (var c in expenseRecord.ReceiptVerification.Content)
                                {
                                    if (c.Data != null)
                                    {
                                        DeleteImage(c.ThumbnailUrl);
                                        SparaKvittotDatabase.DeleteItem(c);
                                    }
                                }
                            }

                            //There are no cascading fk so we have to delete bot parent and childs
                            SparaKvittotDatabase.DeleteItem(expenseRecord);

                            // The record row has been deleted; 0 is returned without saving any
                            // verification children.
                            return 0;
                        }
                    }
                    else if (expenseRecord.Status == StatusType.ARCHIVED || expenseRecord.Status == StatusType.DELETED)
                        return 0;
                }



                #region Clear old child objects on changed Travel data
                if (expenseRecord.VerificationType == VerificationType.SUBSISTENCE_ALLOWANCE)
                {
                    // Only for a locally changed travel record are the specifications that are not
                    // flagged Delete renumbered from 1 in list order. Example: [keep, delete,
                    // keep] gets Index 1 and 2 on the kept ones, and the deleted one keeps its old
                    // Index.
                    if (expenseRecord.IsChanged)
                    {
                        int index = 1;
                        foreach (var sp in expenseRecord.TravelExpenseVerification.Specifications)
                        {
                            if (!sp.Delete)
                                sp.Index = index++;
                        }
                    }

                    if (oldExpenseRecord != null)
                    {
                        // The stored travel verification's deductions, specifications,
                        // accommodations and the verification itself are deleted, because the
                        // current ones are written again below as new rows.
                        if (oldExpenseRecord.TravelExpenseVerification != null)
                        {
                            if (oldExpenseRecord.TravelExpenseVerification.Deductions != null)
                                foreach (var td in oldExpenseRecord.TravelExpenseVerification.Deductions)
                                {
                                    SparaKvittotDatabase.DeleteItem(td);
                                }
                            if (oldExpenseRecord.TravelExpenseVerification != null && oldExpenseRecord.TravelExpenseVerification.Specifications != null)
                                foreach (var td in oldExpenseRecord.TravelExpenseVerification.Specifications)
                                {
                                    SparaKvittotDatabase.DeleteItem(td);
                                }
                            if (oldExpenseRecord.TravelExpenseVerification != null && oldExpenseRecord.TravelExpenseVerification.Accomodations != null)
                                foreach (var td in oldExpenseRecord.TravelExpenseVerification.Accomodations)
                                {
                                    SparaKvittotDatabase.DeleteItem(td);
                                }
                            SparaKvittotDatabase.DeleteItem(oldExpenseRecord.TravelExpenseVerification);
                        }
                    }
                }
                #endregion

                Utilities.WriteLine("Saving expense record {0}", expenseRecord.Id);
                // The record row is written before its children, and its id is the method's
                // result.
                savedExpenseRecordId = SparaKvittotDatabase.SaveItem(expenseRecord);

                #region Save child objects
                // One verification branch runs, chosen by VerificationType, and saves that
                // verification with its custom field values. A value's tag is written only when
                // the field's definition, looked up through CoreFacade by FieldDefinitionId and
                // the record's OrganizationId, is a LIST or LIST_SEARCHABLE control. SaveReceipt
                // and SaveExpenseReport write tags without that check.
                if (expenseRecord.VerificationType == VerificationType.CAR_SPECIFICATION)
                {
                    SparaKvittotDatabase.SaveItem(expenseRecord.CarSpecificationVerification);
                    SparaKvittotDatabase.SaveItems(expenseRecord.CarSpecificationVerification.CustomFieldValues);
                    if (expenseRecord.CarSpecificationVerification.CustomFieldValues != null)
                    {
                        foreach (var customFieldValue in expenseRecord.CarSpecificationVerification.CustomFieldValues)
                        {
                            var definition = CoreFacade.Instance.GetCustomField(customFieldValue.FieldDefinitionId, expenseRecord.OrganizationId);
                            if (customFieldValue.Tag != null && definition != null && (definition.ControlType == CustomFieldControlType.LIST ||
                                                                                       definition.ControlType == CustomFieldControlType.LIST_SEARCHABLE))
                            {
                                if (string.IsNullOrEmpty(customFieldValue.Tag.ExternalId))
                                    customFieldValue.Tag.ExternalId = Guid.NewGuid().ToString("N");
                                SparaKvittotDatabase.SaveItemExternal(customFieldValue.Tag);
                            }
                        }
                    }
                }
                else if (expenseRecord.VerificationType == VerificationType.RECEIPT)
                {
                    SparaKvittotDatabase.SaveItem(expenseRecord.ReceiptVerification);
                    if (expenseRecord.ReceiptVerification.CardTransaction != null)
                    {
                        // The card transaction goes through SaveCardTransaction, so it is matched
                        // by Id and keeps an existing receipt verification link.
                        SaveCardTransaction(expenseRecord.ReceiptVerification.CardTransaction);
                    }
                    SparaKvittotDatabase.SaveItems(expenseRecord.ReceiptVerification.CustomFieldValues);
                    if (expenseRecord.ReceiptVerification.CustomFieldValues != null)
                    {
                        foreach (var customFieldValue in expenseRecord.ReceiptVerification.CustomFieldValues)
                        {
                            var definition = CoreFacade.Instance.GetCustomField(customFieldValue.FieldDefinitionId, expenseRecord.OrganizationId);
                            if (customFieldValue.Tag != null && definition != null && (definition.ControlType == CustomFieldControlType.LIST ||
                                                                                       definition.ControlType == CustomFieldControlType.LIST_SEARCHABLE))
                            {
                                if (string.IsNullOrEmpty(customFieldValue.Tag.ExternalId))
                                    customFieldValue.Tag.ExternalId = Guid.NewGuid().ToString("N");
                                SparaKvittotDatabase.SaveItemExternal(customFieldValue.Tag);
                            }
                        }
                    }
                }
                else if (expenseRecord.VerificationType == VerificationType.BENEFIT)
                {
                    SparaKvittotDatabase.SaveItem(expenseRecord.CongestionSpecificationVerification);
                    SparaKvittotDatabase.SaveItems(expenseRecord.CongestionSpecificationVerification.CustomFieldValues);

                    if (expenseRecord.CongestionSpecificationVerification.CustomFieldValues != null)
                    {
                        foreach (var customFieldValue in expenseRecord.CongestionSpecificationVerification.CustomFieldValues)
                        {
                            var definition = CoreFacade.Instance.GetCustomField(customFieldValue.FieldDefinitionId, expenseRecord.OrganizationId);
                            if (customFieldValue.Tag != null && definition != null && (definition.ControlType == CustomFieldControlType.LIST ||
                                                                                       definition.ControlType == CustomFieldControlType.LIST_SEARCHABLE))
                            {
                                if (string.IsNullOrEmpty(customFieldValue.Tag.ExternalId))
                                    customFieldValue.Tag.ExternalId = Guid.NewGuid().ToString("N");
                                SparaKvittotDatabase.SaveItemExternal(customFieldValue.Tag);
                            }
                        }
                    }
                }
                else if (expenseRecord.VerificationType == VerificationType.FOOD_BENEFIT)
                {
                    SparaKvittotDatabase.SaveItem(expenseRecord.FoodBenefitsSpecificationVerification);
                    SparaKvittotDatabase.SaveItems(expenseRecord.FoodBenefitsSpecificationVerification.CustomFieldValues);

                    if (expenseRecord.FoodBenefitsSpecificationVerification.CustomFieldValues != null)
                    {
                        foreach (var customFieldValue in expenseRecord.FoodBenefitsSpecificationVerification.CustomFieldValues)
                        {
                            var definition = CoreFacade.Instance.GetCustomField(customFieldValue.FieldDefinitionId, expenseRecord.OrganizationId);
                            if (customFieldValue.Tag != null && definition != null && (definition.ControlType == CustomFieldControlType.LIST ||
                                                                                       definition.ControlType == CustomFieldControlType.LIST_SEARCHABLE))
                            {
                                if (string.IsNullOrEmpty(customFieldValue.Tag.ExternalId))
                                    customFieldValue.Tag.ExternalId = Guid.NewGuid().ToString("N");
                                SparaKvittotDatabase.SaveItemExternal(customFieldValue.Tag);
                            }
                        }
                    }
                }
                else if (expenseRecord.VerificationType == VerificationType.FUEL_BENEFITS)
                {
                    SparaKvittotDatabase.SaveItem(expenseRecord.FuelBenefitsSpecificationVerification);

                    // The fuel period gets a Guid ExternalId in format "N" when it has none,
                    // before SaveItemExternal.
                    if (expenseRecord.FuelBenefitsSpecificationVerification.Period != null)
                    {
                        if (string.IsNullOrEmpty(expenseRecord.FuelBenefitsSpecificationVerification.Period.ExternalId))
                            expenseRecord.FuelBenefitsSpecificationVerification.Period.ExternalId = Guid.NewGuid().ToString("N");
                        SparaKvittotDatabase.SaveItemExternal(expenseRecord.FuelBenefitsSpecificationVerification.Period);
                    }

                    if (expenseRecord.FuelBenefitsSpecificationVerification.CarSpecificationRecords != null)
                    {
                        SparaKvittotDatabase.SaveItems(expenseRecord.FuelBenefitsSpecificationVerification.CarSpecificationRecords);
                    }

                    SparaKvittotDatabase.SaveItems(expenseRecord.FuelBenefitsSpecificationVerification.CustomFieldValues);
                    if (expenseRecord.FuelBenefitsSpecificationVerification.CustomFieldValues != null)
                    {
                        foreach (var customFieldValue in expenseRecord.FuelBenefitsSpecificationVerification.CustomFieldValues)
                        {
                            var definition = CoreFacade.Instance.GetCustomField(customFieldValue.FieldDefinitionId, expenseRecord.OrganizationId);
                            if (customFieldValue.Tag != null && definition != null && (definition.ControlType == CustomFieldControlType.LIST ||
                                                                                       definition.ControlType == CustomFieldControlType.LIST_SEARCHABLE))
                            {
                                if (string.IsNullOrEmpty(customFieldValue.Tag.ExternalId))
                                    customFieldValue.Tag.ExternalId = Guid.NewGuid().ToString("N");
                                SparaKvittotDatabase.SaveItemExternal(customFieldValue.Tag);
                            }
                        }
                    }
                }
                else if (expenseRecord.VerificationType == VerificationType.SUBSISTENCE_ALLOWANCE)
                {
                    // For a record saved with no stored row found, each specification adds 1 to
                    // its country's usage weight. Example: a new trip with two specifications in
                    // the same country raises that country's weight from 5 to 7, and
                    // GetCountriesWeightSorted then ranks it higher.
                    if (oldExpenseRecord == null)
                    {
                        foreach (var sp in expenseRecord.TravelExpenseVerification.Specifications)
                        {
                            var weight = ApplicationPreferencesFactory.Preferences(Utilities.GetAndroidContext()).GetInt(WeightSortedPrefix + sp.CountryId);
                            ApplicationPreferencesFactory.Preferences(Utilities.GetAndroidContext()).PutInt(WeightSortedPrefix + sp.CountryId, weight + 1).Apply();
                        }
                    }
                    // The travel verification is written, then its custom field values, then
                    // specifications, deductions and accommodations as separate rows.
                    SparaKvittotDatabase.SaveItem(expenseRecord.TravelExpenseVerification);
                    SparaKvittotDatabase.SaveItems(expenseRecord.TravelExpenseVerification.CustomFieldValues);
                    if (expenseRecord.TravelExpenseVerification.CustomFieldValues != null)
                    {
                        foreach (var customFieldValue in expenseRecord.TravelExpenseVerification.CustomFieldValues)
                        {
                            var definition = CoreFacade.Instance.GetCustomField(customFieldValue.FieldDefinitionId, expenseRecord.OrganizationId);
                            if (customFieldValue.Tag != null && definition != null && (definition.ControlType == CustomFieldControlType.LIST ||
                                                                                       definition.ControlType == CustomFieldControlType.LIST_SEARCHABLE))
                            {
                                if (string.IsNullOrEmpty(customFieldValue.Tag.ExternalId))
                                    customFieldValue.Tag.ExternalId = Guid.NewGuid().ToString("N");
                                SparaKvittotDatabase.SaveItemExternal(customFieldValue.Tag);
                            }
                        }
                    }

                    if (expenseRecord.TravelExpenseVerification.Specifications != null)
                    {
                        foreach (var tsp in expenseRecord.TravelExpenseVerification.Specifications)
                        {
                            SparaKvittotDatabase.SaveItem(tsp);
                        }
                    }
                    if (expenseRecord.TravelExpenseVerification.Deductions != null)
                    {
                        foreach (var tsd in expenseRecord.TravelExpenseVerification.Deductions)
                        {
                            SparaKvittotDatabase.SaveItem(tsd);
                        }
                    }
                    if (expenseRecord.TravelExpenseVerification.Accomodations != null)
                    {
                        foreach (var tsacc in expenseRecord.TravelExpenseVerification.Accomodations)
                        {
                            SparaKvittotDatabase.SaveItem(tsacc);
                        }
                    }
                }
                #endregion

                // The representation and its guests are written for every verification type.
                SparaKvittotDatabase.SaveItem(expenseRecord.Representation);
                if (expenseRecord.Representation != null && expenseRecord.Representation.Guests != null)
                {
                    foreach (var guest in expenseRecord.Representation.Guests)
                    {
                        SparaKvittotDatabase.SaveItem(guest);
                    }
                }

                // Record-level custom field values follow the same LIST/LIST_SEARCHABLE rule for
                // their tags as the verification values above.
                SparaKvittotDatabase.SaveItems(expenseRecord.CustomFieldValues);
                if (expenseRecord.CustomFieldValues != null)
                {
                    foreach (var customFieldValue in expenseRecord.CustomFieldValues)
                    {
                        var definition = CoreFacade.Instance.GetCustomField(customFieldValue.FieldDefinitionId, expenseRecord.OrganizationId);
                        if (customFieldValue.Tag != null && definition != null && (definition.ControlType == CustomFieldControlType.LIST ||
                                                                                   definition.ControlType == CustomFieldControlType.LIST_SEARCHABLE))
                        {
                            if (string.IsNullOrEmpty(customFieldValue.Tag.ExternalId))
                                customFieldValue.Tag.ExternalId = Guid.NewGuid().ToString("N");
                            SparaKvittotDatabase.SaveItemExternal(customFieldValue.Tag);
                        }
                    }
                }

                // Receipt verification content and each OCR result with its suggestions are
                // written whenever ReceiptVerification and its Content are set, whatever the
                // VerificationType.
                if (expenseRecord.ReceiptVerification != null && expenseRecord.ReceiptVerification.Content != null)
                {
                    SparaKvittotDatabase.SaveItems(expenseRecord.ReceiptVerification.Content);
                    foreach (var con in expenseRecord.ReceiptVerification.Content)
                    {
                        if (con.OcrResult != null)
                        {
                            SparaKvittotDatabase.SaveItem(con.OcrResult);
                            SparaKvittotDatabase.SaveItem(con.OcrResult.Suggestions);
                        }
                    }
                }

                return savedExpenseRecordId;
            }
        }

        /// <summary>
        /// Each record goes through SaveExpenseRecord inside one transaction. The per-record ids
        /// are discarded, and a failure is rethrown after the transaction ends.
        /// </summary>
        public static void SaveExpenseRecords(IEnumerable<ExpenseRecord> expenseRecords)
        {
            lock (Locker)
            {
                Exception exception = null;
                bool transaction = SparaKvittotDatabase.StartTransaction();
                try
                {
                    foreach (var item in expenseRecords)
                    {
                        SaveExpenseRecord(item);
                    }
                }
                catch (Exception e)
                {
                    exception = e;
                }
                finally
                {
                    if (transaction)
                        SparaKvittotDatabase.EndTransaction();
                    if (exception != null)
                        throw exception;
                }
            }
        }

        public static int SaveExpenseReport(ExpenseReport expenseReport)
        {
            lock (Locker)
            {
                // Reports are always matched by server Id, regardless of IsChanged. There is no
                // status-based deletion, so an archived or deleted report is still saved.
                var old = SparaKvittotDatabase.GetExpenseReport(expenseReport.Id);
                if (old != null)
                {
                    expenseReport.Identifier = old.Identifier;
                }

                var expenseReportId = SparaKvittotDatabase.SaveItem(expenseReport);
                SparaKvittotDatabase.SaveItems(expenseReport.CustomFieldValues);
                if (expenseReport.CustomFieldValues != null)
                {
                    foreach (var customFieldValue in expenseReport.CustomFieldValues)
                    {
                        // Unlike SaveExpenseRecord, every non-null tag is written here, with no
                        // check of the field's control type.
                        if (customFieldValue.Tag != null)
                        {
                            if (string.IsNullOrEmpty(customFieldValue.Tag.ExternalId))
                                customFieldValue.Tag.ExternalId = Guid.NewGuid().ToString("N");
                            SparaKvittotDatabase.SaveItemExternal(customFieldValue.Tag);
                        }
                    }
                }
                if (expenseReport.Message != null)
                {
                    var message = expenseReport.Message;
                    // Uses expenseReport.Identifier, which holds the stored row's value when one
                    // was found above; the message is otherwise written under the report's own
                    // Identifier.
                    message.ExpenseReportId = expenseReport.Identifier;

                    SparaKvittotDatabase.SaveItem(message);
                }

                return expenseReportId;
            }
        }


        /// <summary>
        /// Each report goes through SaveExpenseReport inside one transaction, with the
        /// end-then-rethrow handling.
        /// </summary>
        public static void SaveExpenseReports(IEnumerable<ExpenseReport> expenseReports)
        {
            lock (Locker)
            {
                Exception exception = null;
                bool transaction = SparaKvittotDatabase.StartTransaction();
                try
                {
                    foreach (var item in expenseReports)
                    {
                        SaveExpenseReport(item);
                    }
                }
                catch (Exception e)
                {
                    exception = e;
                }
                finally
                {
                    if (transaction)
                        SparaKvittotDatabase.EndTransaction();
                    if (exception != null)
                        throw exception;
                }
            }
        }


        #endregion
        #region Offer
        #region Get
        public static IEnumerable<Offer> GetOffers()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetOffers();
            }
        }
        public static IEnumerable<Offer> GetOffers(int offset, int max)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetOffers(offset, max);
            }
        }
        public static int GetOfferCount()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.CountTable<Offer>();
            }
        }

        public static Offer GetOffer(string id)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetOffer(id);
            }
        }
        public static Offer GetOffer(int id)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetOffer(id);
            }
        }
        public static IEnumerable<Offer> GetChangedOffers()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetChangedOffers();
            }
        }
        #endregion
        #region Save
        /// <summary>
        /// Each offer goes through SaveOffer inside one transaction. A failure is rethrown after
        /// the transaction ends.
        /// </summary>
        public static void SaveOffers(IEnumerable<Offer> offers)
        {
            lock (Locker)
            {
                Exception exception = null;
                bool transaction = SparaKvittotDatabase.StartTransaction();
                try
                {
                    foreach (var offer in offers)
                    {
                        SaveOffer(offer);
                    }
                }
                catch (Exception e)
                {
                    exception = e;
                }
                finally
                {
                    if (transaction)
                        SparaKvittotDatabase.EndTransaction();
                    if (exception != null)
                        throw exception;
                }
            }
        }

        /// <summary>
        /// Saves a offer
        /// </summary>
        /// <param name="offer">The offer</param>
        public static void SaveOffer(Offer offer)
        {
            lock (Locker)
            {
                // Same reconciliation as receipts. A stored offer that is now archived or deleted
                // is removed, and a new one in those statuses is skipped. There are no child
                // objects to write.
                if (!offer.IsChanged || offer.Identifier == 0)
                {
                    Offer old = SparaKvittotDatabase.GetOffer(offer.Id);
                    if (old != null)
                    {
                        offer.Identifier = old.Identifier;
                        if (offer.Status == StatusType.ARCHIVED || offer.Status == StatusType.DELETED)
                        {
                            SparaKvittotDatabase.DeleteItem(offer);
                            return;
                        }
                    }
                    else if (offer.Status == StatusType.ARCHIVED || offer.Status == StatusType.DELETED)
                        return;
                }


                SparaKvittotDatabase.SaveItem(offer);
            }
        }
        #endregion
        #endregion

        #region Notification
        #region Get
        public static IEnumerable<Notification> GetNotifications()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetNotifications();
            }
        }
        public static IEnumerable<Notification> GetNotifications(int offset, int max)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetNotifications(offset, max);
            }
        }
        public static int GetNotificationCount()
        {
            lock (Locker)
            {
                // Counts every Notification row, whatever its status.
                return SparaKvittotDatabase.CountTable<Notification>();
            }
        }

        public static IEnumerable<Notification> GetChangedNotifications()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetChangedNotifications();
            }
        }

        public static Notification GetNotification(string id)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetNotification(id);
            }
        }

        public static Notification GetNotification(int id)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetNotification(id);
            }
        }
        #endregion

        #region Save
        /// <summary>
        /// Each notification goes through SaveNotification inside one transaction, with the
        /// end-then-rethrow handling.
        /// </summary>
        public static void SaveNotifications(IEnumerable<Notification> notifications)
        {
            lock (Locker)
            {
                Exception exception = null;
                bool transaction = SparaKvittotDatabase.StartTransaction();
                try
                {
                    foreach (var notification in notifications)
                    {
                        SaveNotification(notification);
                    }
                }
                catch (Exception e)
                {
                    exception = e;
                }
                finally
                {
                    if (transaction)
                        SparaKvittotDatabase.EndTransaction();
                    if (exception != null)
                        throw exception;
                }
            }
        }

        /// <summary>
        /// Saves a notification
        /// </summary>
        /// <param name="notification">The notification</param>
        public static void SaveNotification(Notification notification)
        {
            lock (Locker)
            {
                // Same reconciliation as offers: adopt the stored Identifier, delete on ARCHIVED
                // or DELETED, skip new rows in those statuses.
                if (!notification.IsChanged || notification.Identifier == 0)
                {
                    Notification old = SparaKvittotDatabase.GetNotification(notification.Id);
                    if (old != null)
                    {
                        notification.Identifier = old.Identifier;
                        if (notification.Status == StatusType.ARCHIVED || notification.Status == StatusType.DELETED)
                        {
                            SparaKvittotDatabase.DeleteItem(notification);
                            return;
                        }
                    }
                    else if (notification.Status == StatusType.ARCHIVED || notification.Status == StatusType.DELETED)
                        return;
                }


                SparaKvittotDatabase.SaveItem(notification);
            }
        }
        #endregion
        #endregion

        public static List<Content> GetContentWithData()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetContentWithData();
            }
        }

        /// <summary>
        /// A null organizationId is passed to the database as is; the filter it applies is decided
        /// there.
        /// </summary>
        public static IEnumerable<CardTransaction> GetCardTransactions(string organizationId = null)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetCardTransactions(organizationId);
            }
        }

        public static CardTransaction GetCardTransaction(string id)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetCardTransaction(id);
            }
        }
        /// <summary>
        /// A null sequence returns early. Otherwise each transaction goes through
        /// SaveCardTransaction in one transaction, with the end-then-rethrow handling.
        /// </summary>
        public static void SaveCardTransactions(IEnumerable<CardTransaction> cardTransactions)
        {
            lock (Locker)
            {
                if (cardTransactions == null)
                    return;
               
                Exception exception = null;
                bool transaction = SparaKvittotDatabase.StartTransaction();
                try
                {
                    foreach (var cardTransaction in cardTransactions)
                    {
                        SaveCardTransaction(cardTransaction);
                    }
                }
                catch (Exception e)
                {
                    exception = e;
                }
                finally
                {
                    if (transaction)
                        SparaKvittotDatabase.EndTransaction();
                    if (exception != null)
                        throw exception;
                }
            }
        }

        public static void SaveCardTransaction(CardTransaction cardTransaction)
        {
            lock (Locker)
            {
                CardTransaction oldCardTransaction = null;

                // Same reconciliation rule as the other Save methods: a locally changed
                // transaction that already has an Identifier skips the lookup.
                if (!cardTransaction.IsChanged || cardTransaction.Identifier == 0)
                {
                    oldCardTransaction = SparaKvittotDatabase.GetCardTransaction(cardTransaction.Id);
                    if (oldCardTransaction != null)
                    {
                        cardTransaction.Identifier = oldCardTransaction.Identifier;

                        // An incoming transaction with no receipt verification link keeps the
                        // stored one. Example: stored 17 and incoming 0 give 17; incoming 5 stays
                        // 5.
                        if (oldCardTransaction.ReceiptVerificationId > 0 && cardTransaction.ReceiptVerificationId == 0)
                            cardTransaction.ReceiptVerificationId = oldCardTransaction.ReceiptVerificationId;

                        if (cardTransaction.Status == StatusType.DELETED || cardTransaction.Status == StatusType.ARCHIVED)
                        {
                            SparaKvittotDatabase.DeleteItem(cardTransaction);
                            return;
                        }
                    }
                    else if (cardTransaction.Status == StatusType.DELETED || cardTransaction.Status == StatusType.ARCHIVED)
                        return;
                }

                SparaKvittotDatabase.SaveItem(cardTransaction);
                // After the save, one fixed transaction Id is read back. If it exists, its
                // ReceiptVerificationId is logged next to the old and new values. This only writes
                // a log line and changes no stored data.
                var ta = GetCardTransaction("336a786f45db4946a59de0ce2567ed61");
                if (ta != null)
                {
                    Utilities.WriteLine("ReceiptVerificationId: {0} - {1} - {2}", ta.ReceiptVerificationId, oldCardTransaction?.ReceiptVerificationId, cardTransaction.ReceiptVerificationId);
                }
            }
        }

        public static IEnumerable<CardTransaction> GetChangedCardTransactions()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetChangedCardTransactions();
            }
        }

        /// <summary>
        /// Looks a card transaction up by voucher id instead of its own Id.
        /// </summary>
        public static CardTransaction GetCardTransactionByVoucherId(string voucherId)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetCardTransactionByVoucherId(voucherId);
            }
        }


        public static CustomFieldScript GetCustomFieldScript()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetCustomFieldScript();
            }
        }

        public static CustomFieldScriptListResource GetCustomFieldScriptListResource(string id)
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetCustomFieldScriptListResource(id);
            }
        }

        public static CustomFieldScriptHistory GetCustomFieldScriptHistory()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetCustomFieldScriptHistory();
            }
        }

        public static CustomFieldScriptPresets GetCustomFieldScriptPresets()
        {
            lock (Locker)
            {
                return SparaKvittotDatabase.GetCustomFieldScriptPresets();
            }
        }

        /// <summary>
        /// A null sequence returns early. Each script goes through SaveCustomFieldScript, so with
        /// several non-empty scripts only the last one remains stored.
        /// </summary>
        public static void SaveCustomFieldScripts(IEnumerable<CustomFieldScript> customFieldScripts)
        {
            lock (Locker)
            {
                if (customFieldScripts == null)
                    return;

                Exception exception = null;
                bool transaction = SparaKvittotDatabase.StartTransaction();
                try
                {
                    foreach (var customFieldScript in customFieldScripts)
                    {
                        SaveCustomFieldScript(customFieldScript);
                    }
                }
                catch (Exception e)
                {
                    exception = e;
                }
                finally
                {
                    if (transaction)
                        SparaKvittotDatabase.EndTransaction();
                    if (exception != null)
                        throw exception;
                }
            }
        }

        public static void SaveCustomFieldScript(CustomFieldScript customFieldScript)
        {
            lock (Locker)
            {
                // A script with a non-empty ScriptPackage replaces the whole table, so at most one
                // script row exists afterwards. An empty package leaves the stored script
                // untouched.
                if (!string.IsNullOrEmpty(customFieldScript.ScriptPackage))
                {
                    SparaKvittotDatabase.ClearTable<CustomFieldScript>();
                    SparaKvittotDatabase.SaveItem(customFieldScript);
                }
            }
        }

        /// <summary>
        /// A null sequence returns early. Otherwise each list goes through
        /// SaveCustomFieldScriptList inside one transaction.
        /// </summary>
        public static void SaveCustomFieldScriptLists(IEnumerable<CustomFieldScriptListResource> customFieldScriptListResources)
        {
            lock (Locker)
            {
                if (customFieldScriptListResources == null)
                    return;

                Exception exception = null;
                bool transaction = SparaKvittotDatabase.StartTransaction();
                try
                {
                    foreach (var customFieldScriptListResource in customFieldScriptListResources)
                    {
                        SaveCustomFieldScriptList(customFieldScriptListResource);
                    }
                }
                catch (Exception e)
                {
                    exception = e;
                }
                finally
                {
                    if (transaction)
                        SparaKvittotDatabase.EndTransaction();
                    if (exception != null)
                        throw exception;
                }
            }
        }

        public static void SaveCustomFieldScriptList(CustomFieldScriptListResource customFieldScriptList)
        {
            lock (Locker)
            {
                if (customFieldScriptList != null)
                {
                    // A list without a local Identifier is matched through CoreFacade by ListKey.
                    // If a match exists, the list takes its Identifier and all its stored values
                    // are deleted, so the incoming values replace them rather than adding to them.
                    if (customFieldScriptList.Identifier == 0)
                    {
                        var existingCustomFieldScriptList = CoreFacade.Instance.GetCustomFieldScriptList(customFieldScriptList.ListKey);

                        if (existingCustomFieldScriptList != null)
                        {
                            customFieldScriptList.Identifier = existingCustomFieldScriptList.Identifier;
                            foreach (var item in existingCustomFieldScriptList.Values)
                            {
                                SparaKvittotDatabase.DeleteItem(item);
                            }
                        }
                    }

                    // The list row is written shallow, then each value is linked to the list's
                    // Identifier and saved as its own row.
                    SparaKvittotDatabase.SaveItemShallow(customFieldScriptList);
                    foreach (var customFieldScriptListResourceValue in customFieldScriptList.Values)
                    {
                        customFieldScriptListResourceValue.CustomFieldScriptListResourceId = customFieldScriptList.Identifier;
                        SparaKvittotDatabase.SaveItem(customFieldScriptListResourceValue);
                    }
                }
            }
        }

        public static void SaveCustomFieldScriptHistory(CustomFieldScriptHistory customFieldScriptHistory)
        {
            lock (Locker)
            {
                // Non-empty history data replaces the whole table, leaving a single row. Empty
                // data keeps the stored history.
                if (!string.IsNullOrEmpty(customFieldScriptHistory.HistoryData))
                {
                    SparaKvittotDatabase.ClearTable<CustomFieldScriptHistory>();
                    SparaKvittotDatabase.SaveItem(customFieldScriptHistory);
                }
            }
        }

        public static void SaveCustomFieldScriptPresets(CustomFieldScriptPresets customFieldScriptPresets)
        {
            lock (Locker)
            {
                // Non-empty presets data replaces the whole table, leaving a single row. Empty
                // data keeps the stored presets.
                if (!string.IsNullOrEmpty(customFieldScriptPresets.PresetsData))
                {
                    SparaKvittotDatabase.ClearTable<CustomFieldScriptPresets>();
                    SparaKvittotDatabase.SaveItem(customFieldScriptPresets);
                }
            }
        }
    }
}
