/*
 * Declares receipt operations: synchronous local listing, paging, counting, adding and updating,
 * plus asynchronous remote search, fetch, update and add by receipt code. It also covers OCR
 * requests and the category suggestions that follow from them.
 */
using System.Threading.Tasks;
using System.Collections.Generic;

namespace com.torrolix.mobile.core.BL
{
    public interface IReceiptManager
    {
        IList<Receipt> GetReceipts();
        IList<Receipt> GetReceipts(int offset, int max);
        int GetReceiptCount();
        Receipt GetReceipt(string id);
        Receipt GetReceipt(int identifier);
        /// <summary>
        /// shouldLock defaults to true, as on IStoreManager.AddStore.
        /// </summary>
        int AddReceipt(Receipt receipt, bool shouldLock = true);
        void UpdateReceipt(Receipt receipt);
        void UpdateReceipts(IList<Receipt> receipts);
        Task<Receipt> UpdateRemoteReceipt(Receipt receipt);
        Task<ReceiptList> GetReceipts(string searchString, int max = 0, int offset = 0);
        Task<Receipt> GetRemoteReceipt(string id);
        /// <summary>
        /// Async overload that adds by receipt code with an optional amount, defaulting to 0, and
        /// returns the receipt.
        /// </summary>
        Task<Receipt> AddReceipt(string receiptCode, double amount = 0);
        void DeleteExpenseRecord(ExpenseRecord expenseRecord);
        /// <summary>
        /// Content can be passed as a string or, in the next overload, as raw bytes; every other
        /// argument is optional and defaults to null.
        /// </summary>
        Task<OCRResponse> GetOCRResponse(string content, string receiptId=null, string language=null, string responseId=null, string categoryId=null, string organizationId=null);
        Task<OCRResponse> GetOCRResponse(byte[] content, string receiptId = null, string language = null, string responseId = null, string categoryId = null, string organizationId = null);
        /// <summary>
        /// Takes the id of an OCR result and an organization id.
        /// </summary>
        Task<ExpenseCategoryList> GetSuggestedCategories(string ocrResultId, string organizationId);
    }
}
