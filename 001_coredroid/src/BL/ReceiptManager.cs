using System;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using com.torrolix.mobile.core.DAL;
using com.torrolix.mobile.core.SAL;

namespace com.torrolix.mobile.core.BL
{
    /// <summary>
    /// Manages handling of receipts, both localy and remotely.
    /// </summary>
    internal static class ReceiptManager
    {
        /// <summary>
        /// Gets the list of local receipts.
        /// </summary>
        /// <returns>The list of local receipts.</returns>
        public static IList<Receipt> GetReceipts()
        {
            // ToList enumerates the query once and returns a separate list to the caller.
            return DataManager.GetReceipts().ToList<Receipt>();
        }

        /// <summary>
        /// Gets a limited list of local receipts.
        /// </summary>
        /// <param name="offset">The offset from where to return receipts.</param>
        /// <param name="max">Max number of receipts to return.</param>
        /// <returns>The list of local receipts.</returns>
        public static IList<Receipt> GetReceipts(int offset, int max)
        {
            return DataManager.GetReceipts(offset, max).ToList<Receipt>();
        }

        /// <summary>
        /// Gets the local receipt count.
        /// </summary>
        /// <returns>The local receipt count.</returns>
        public static int GetReceiptCount()
        {
            return DataManager.GetReceiptCount();
        }

        /// <summary>
        /// Gets a specific local receipt.
        /// </summary>
        /// <returns>The local receipt.</returns>
        /// <param name="id">Xamarin internal id.</param>
        public static Receipt GetReceipt(string id)
        {
            return DataManager.GetReceipt(id);
        }

        /// <summary>
        /// Gets a specific local receipt.
        /// </summary>
        /// <param name="identifier">Identifier.</param>
        public static Receipt GetReceipt(int identifier)
        {
            return DataManager.GetReceipt(identifier);
        }

        /// <summary>
        /// Adds a new receipt to the database.
        /// </summary>
        /// <returns>The row id of the newly inserted recept.</returns>
        /// <param name="receipt">New Receipt object.</param>
        public static int AddReceipt(Receipt receipt, bool shouldLock = true)
        {
			// The "N" format yields 32 hex digits with no hyphens. An Id the caller already set is
			// kept.
			if (String.IsNullOrEmpty(receipt.Id)) {
				receipt.Id = Guid.NewGuid().ToString("N");
			}
			if (receipt.ExpenseRecord != null && String.IsNullOrEmpty(receipt.ExpenseRecord.Id))
			{
				receipt.ExpenseRecord.Id = Guid.NewGuid().ToString("N");
			}
			if(receipt.ExpenseRecord != null && receipt.ExpenseRecord.ReceiptVerification != null)
			{
				// The verification takes the receipt's Id, so it must run after the Id above has
				// been ensured; with the order swapped it could get an empty Id.
				receipt.ExpenseRecord.ReceiptVerification.Id = receipt.Id;
			}

			// Marks the receipt and its store as changed so they are picked up for upload; a new
			// receipt always starts in NORMAL status, whatever the caller set.
			receipt.IsChanged = true;

			receipt.Status = StatusType.NORMAL;
            if(receipt.Store != null) {
                receipt.Store.IsChanged = true;
            }

			Utilities.WriteLine("Saving new receipt with id: {0}", receipt.Id);

			// Locking needs the row id that SaveReceipt returns, so the lock can only come after
			// the save. Pass shouldLock false to leave the new row unlocked.
			var receiptId = DataManager.SaveReceipt(receipt);
            if (shouldLock)
            {
                UploadManagerFactory.GetManager().Lock(receiptId, UploadType.Receipts);
            }

			// Adding new receipt implies an increase in receipt count.
			Person person = PersonManager.GetPerson();
			// Without a person record the count is not tracked; the receipt is still saved.
			if (person != null)
			{
				person.ReceiptCount = person.ReceiptCount + 1;
                PersonManager.UpdatePerson(person, false, false, true, true);
			}
            
            return receiptId;
        }

        /// <summary>
        /// Update fields for the specified receipt in the database.
        /// </summary>
        /// <param name="receipt">Receipt object.</param>
		public static void UpdateReceipt(Receipt receipt)
        {
			// The receipt is locked before any fields change or the save happens.
			UploadManagerFactory.GetManager().Lock(receipt.Identifier, UploadType.Receipts);

			if (receipt.ExpenseRecord != null && String.IsNullOrEmpty(receipt.ExpenseRecord.Id))
			{
				receipt.ExpenseRecord.Id = Guid.NewGuid().ToString("N");
			}

			// Set changed-flag
			receipt.IsChanged = true;
            // A receipt with no status is treated as NORMAL. A DELETED one carries that status to
            // its expense record so both are removed together.
            if (receipt.Status == StatusType.NONE)
            {
                receipt.Status = StatusType.NORMAL;
            }
            else if (receipt.Status == StatusType.DELETED && receipt.ExpenseRecord != null)
            {
                receipt.ExpenseRecord.Status = receipt.Status;
                receipt.ExpenseRecord.IsChanged = true;
            }
            if (receipt.Store != null)
            {
                receipt.Store.IsChanged = true;
            }

			// Save to database
            UpdateCardTransaction(receipt);
            DataManager.SaveReceipt(receipt);

            // The count drops by one on each call whose status is DELETED.
            if (receipt.Status == StatusType.DELETED) {
                // Deleting receipt implies a decrease in receipt count.
                Person person = PersonManager.GetPerson();
                if (person != null) {
                    person.ReceiptCount = person.ReceiptCount - 1;
                    PersonManager.UpdatePerson(person, false, false, true, true);
                }
            }
        }


        /// <summary>
        /// Update fields for the specified receipts in the database.
        /// </summary>
        /// <param name="receipts">List of Receipt objects.</param>
        public static void UpdateReceipts(IList<Receipt> receipts)
        {
            // Counts receipts marked DELETED in this batch so the person's count is adjusted with
            // one update.
            int removedCount = 0;
            foreach (var receipt in receipts)
            {
                UploadManagerFactory.GetManager().Lock(receipt.Identifier, UploadType.Receipts);

                // Set changed-flag
                receipt.IsChanged = true;
                if (receipt.Status == StatusType.NONE)
                {
                    receipt.Status = StatusType.NORMAL;
                }
                else if (receipt.Status == StatusType.DELETED && receipt.ExpenseRecord != null)
                {
                    receipt.ExpenseRecord.Status = receipt.Status;
                    receipt.ExpenseRecord.IsChanged = true;
                }
                if (receipt.Store != null)
                {
                    receipt.Store.IsChanged = true;
                }
                if (receipt.Status == StatusType.DELETED) {
                    removedCount++;	
                }

                UpdateCardTransaction(receipt);
            }

			// All receipts are written in one call after every receipt has been locked and
			// flagged.
			DataManager.SaveReceipts(receipts);

            // Deleting receipts implies a decrease in receipt count.
            Person person = PersonManager.GetPerson();
            if (person != null) {
                // With no deletions, removedCount is 0 and the count is written back unchanged.
                person.ReceiptCount = person.ReceiptCount - removedCount;
                PersonManager.UpdatePerson(person, false, false, true, true);
            }
        }

        /// <summary>
        /// Updates the remote receipt.
        /// </summary>
        /// <returns>The remote receipt.</returns>
        /// <param name="receipt">Receipt.</param>
        public static async Task<Receipt> UpdateRemoteReceipt(Receipt receipt)
        {
            UpdateCardTransaction(receipt);

            if (receipt.Store != null)
            {
                // A store with no Id is created on the server first, and its new Id is copied into
                // StoreIdentifier so the receipt upload refers to that store. A store with an Id
                // is updated instead.
                if (String.IsNullOrEmpty(receipt.Store.Id))
                {
                    var parser = new StoreParser();
                    await parser.AddStore(receipt.Store);
                    receipt.StoreIdentifier = parser.Store.Id;
                }
                else
                {
                    await StoreManagerFactory.GetManager().UpdateRemoteStore(receipt.Store);
                }
            }
            var parser2 = new ReceiptParser();
            return await parser2.UpdateReceipt(receipt);
        }

        /// <summary>
        /// If receipt is deleted, delete attached transaction.
        /// </summary>
        /// <param name="receipt">Receipt.</param>
        private static void UpdateCardTransaction(Receipt receipt)
        {
            // Only deleted receipts affect card transactions; other statuses leave them untouched.
            if (receipt.Status == StatusType.DELETED)
            {
                // Return card transaction to normal status.
                var cardTransaction = CoreFacade.Instance.GetCardTransactionByVoucherId(receipt.Id);
                if (cardTransaction != null)
                {
                    // Clearing VoucherId detaches the transaction from the deleted receipt. The
                    // change is saved before the sync is started.
                    cardTransaction.VoucherId = null;
                    CardTransactionManagerFactory.GetManager().UpdateCardTransaction(cardTransaction);
                    CoreFacade.Instance.Sync(16384, true);
                }
            }
        }

        /// <summary>
        /// Gets the receipts from the server.
        /// </summary>
        /// <returns>The receipts from the server.</returns>
        /// <param name="searchString">Search string.</param>
        /// <param name="max">Max number of receipts to get.</param>
        /// <param name="offset">Result offset.</param>
        public static async Task<ReceiptList> GetReceipts(string searchString, int max = 0, int offset = 0)
        {
            return await new ReceiptParser().GetReceipts(searchString, max, offset);
        }

        /// <summary>
        /// Gets a specific receipt from the server.
        /// </summary>
        /// <returns>The remote receipt.</returns>
        /// <param name="id">Id.</param>
        public static async Task<Receipt> GetRemoteReceipt(string id)
        {
            return await new ReceiptParser().GetReceipt(id);
        }

        /// <summary>
        /// Add a new receipt to the organization.
        /// </summary>
        /// <returns>The receipt.</returns>
        /// <param name="receiptCode">Receipt code.</param>
        /// <param name="amount">Amount.</param>
        public static async Task<Receipt> AddReceipt(string receiptCode, double amount = 0)
        {
            return await new ReceiptParser().AddReceipt(receiptCode, amount);
        }

		public static void DeleteExpenseRecord(ExpenseRecord expenseRecord)
		{
			DataManager.DeleteExpenseRecord(expenseRecord);
		}

        public static async Task<OCRResponse> GetOCRResponse(string content, string receiptId = null, string language = null, string responseId = null, string categoryId = null, string organizationId = null)
        {
            return await new ReceiptParser().GetOCRResponse(content, receiptId, language, responseId, categoryId, organizationId);
        }

        public static async Task<OCRResponse> GetOCRResponse(byte[] content, string receiptId = null, string language = null, string responseId = null, string categoryId = null, string organizationId = null)
        {
            return await new ReceiptParser().GetOCRResponse(content, receiptId, language, responseId, categoryId, organizationId);
        }

        public static async Task<ExpenseCategoryList> GetSuggestedCategories(string ocrResultId, string organizationId)
        {
            return await new ReceiptParser().GetSuggestedCategories(ocrResultId, organizationId);
        }
    }


    public class UpdateFinishedEventArgs : EventArgs
    {
        public bool Success { get; set; }
        public UpdateType UpdateType { get; set; }
        public int NewCount { get; set; }
        public IList<int> AffectedIdentifiers { get; set; }
        public bool IsDirty { get; set; }

        /// <summary>
        /// IsDirty is not set here and stays false until assigned. AffectedIdentifiers is null
        /// unless given.
        /// </summary>
        public UpdateFinishedEventArgs(UpdateType updateType, bool success, int newCount = 0, IList<int> affectedIdentifiers = null)
        {
            UpdateType = updateType;
            Success = success;
            NewCount = newCount;
            AffectedIdentifiers = affectedIdentifiers;
        }
    }
}
