/*
 * Implements IReceiptManager by passing every call, with its arguments unchanged, to the static
 * members of ReceiptManager and returning their result. An instance holds no state, so any two
 * instances behave the same. The synchronous members return directly. The async ones await the
 * ReceiptManager task, so a failure thrown by the callee, even before it hands back a task,
 * surfaces when the caller awaits.
 */
using System;
using System.Collections.Generic;

namespace com.torrolix.mobile.core.BL
{
    class ReceiptManagerImpl : IReceiptManager
    {
        public ReceiptManagerImpl()
        {
        }

        /// <summary>
        /// A call with no arguments binds here rather than to the async search overload, because C#
        /// prefers the candidate that needs no default arguments filled in.
        /// </summary>
        public IList<Receipt> GetReceipts()
        {
            return ReceiptManager.GetReceipts();
        }

        /// <summary>
        /// Takes offset before max, while the search overload below takes max before offset, so
        /// check the order when switching between them.
        /// </summary>
        public IList<Receipt> GetReceipts(int offset, int max)
        {
            return ReceiptManager.GetReceipts(offset, max);
        }

        public int GetReceiptCount()
        {
            return ReceiptManager.GetReceiptCount();
        }

        public Receipt GetReceipt(string id)
        {
            return ReceiptManager.GetReceipt(id);
        }

        public Receipt GetReceipt(int identifier)
        {
            return ReceiptManager.GetReceipt(identifier);
        }

        public int AddReceipt(Receipt receipt, bool shouldLock = true)
        {
            return ReceiptManager.AddReceipt(receipt, shouldLock);
        }

        public void UpdateReceipt(Receipt receipt)
        {
            ReceiptManager.UpdateReceipt(receipt);
        }

        public void UpdateReceipts(IList<Receipt> receipts)
        {
            ReceiptManager.UpdateReceipts(receipts);
        }

        public async System.Threading.Tasks.Task<Receipt> UpdateRemoteReceipt(Receipt receipt)
        {
            return await ReceiptManager.UpdateRemoteReceipt(receipt);
        }

        /// <summary>
        /// Defaults for max and offset come from the static type at the call site, so callers
        /// holding an IReceiptManager get the interface's defaults, not these.
        /// </summary>
        public async System.Threading.Tasks.Task<ReceiptList> GetReceipts(string searchString, int max = 0, int offset = 0)
        {
            return await ReceiptManager.GetReceipts(searchString, max, offset);
        }

        public async System.Threading.Tasks.Task<Receipt> GetRemoteReceipt(string id)
        {
            return await ReceiptManager.GetRemoteReceipt(id);
        }

        public async System.Threading.Tasks.Task<Receipt> AddReceipt(string receiptCode, double amount = 0)
        {
            return await ReceiptManager.AddReceipt(receiptCode, amount);
        }

        public void DeleteExpenseRecord(ExpenseRecord expenseRecord)
        {
            ReceiptManager.DeleteExpenseRecord(expenseRecord);
        }

        public async System.Threading.Tasks.Task<OCRResponse> GetOCRResponse(string content, string receiptId = null, string language = null, string responseId = null, string categoryId = null, string organizationId = null)
        {
            return await ReceiptManager.GetOCRResponse(content, receiptId, language, responseId, categoryId, organizationId);
        }

        /// <summary>
        /// A literal null as the first argument is ambiguous between this and the string overload,
        /// since string and byte[] do not convert to each other; cast it to pick one.
        /// </summary>
        public async System.Threading.Tasks.Task<OCRResponse> GetOCRResponse(byte[] content, string receiptId = null, string language = null, string responseId = null, string categoryId = null, string organizationId = null)
        {
            return await ReceiptManager.GetOCRResponse(content, receiptId, language, responseId, categoryId, organizationId);
        }

        public async System.Threading.Tasks.Task<ExpenseCategoryList> GetSuggestedCategories(string ocrResultId, string organizationId)
        {
            return await ReceiptManager.GetSuggestedCategories(ocrResultId, organizationId);
        }
    }
}
