/*
 * Implements IReceiptManager over an in-memory list of five receipts built in the constructor,
 * with no storage or network calls. GetReceipts returns that list, and the two GetReceipt
 * overloads index into it. Every other member throws NotImplementedException, inside the returned
 * task for the async ones. The string and int lookups use different numbering, so the same receipt
 * is reached by id "1" or by index 0. ReceiptManagerFactory builds ReceiptManagerImpl, not this
 * class.
 */
using com.torrolix.mobile.core.SAL;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace com.torrolix.mobile.core.BL
{
    class ReceiptManagerImplMock : IReceiptManager
    {
        /// <summary>
        /// Protected so subclasses can read or extend the list; the order of the Add calls below
        /// fixes each receipt's index.
        /// </summary>
        protected IList<Receipt> _receipts = new List<Receipt>();

        public ReceiptManagerImplMock()
        {
            // One list instance is assigned to every receipt, so adding or removing a tag through
            // any receipt's Tags changes it for all five.
            List<Tag> tags = new List<Tag>();
            tags.Add(new Tag() { Id = "111", Name = "Lunch" });
            tags.Add(new Tag() { Id = "222", Name = "Transport" });
            tags.Add(new Tag() { Id = "333", Name = "Taxi" });

            Receipt r = new Receipt();
            r.Amount = 325.00;
            r.AmountFormatted = "SEK 325";
            r.Currency = "SEK";
            r.Description = "Mockup dunjacka, modell varm";
            r.Id = "1";
            r.Location = "Mockupvägen 11";
            // Taken when the object is built, so all five receipts carry nearly the same time, and
            // each new instance gets new times.
            r.PurchaseDateTime = DateTime.Now;
            // ToString with no format uses the current culture, so this text varies with the
            // device's regional settings.
            r.PurchaseDateHuman = r.PurchaseDateTime.ToString();
            r.ReceiptRenderUrl = "http://test.receiptsite.example/member/mobileReceipt/render?id=ff80818141d9c9630141e462dd740041";
            r.StoreIconUrl = "";
            r.StoreIdentifier = "1";
            r.StoreName = "Mockup store name";
            r.Comment = "Lorem ipsum dolor sit amet, consectetur adipisicing elit, sed do eiusmod tempor incididunt ut labore et dolore magna aliqua. Ut enim ad minim veniam, quis nostrud exercitation ullamco laboris nisi ut aliquip ex ea commodo consequat. Duis aute irure dolor in reprehenderit in voluptate velit esse cillum dolore eu fugiat nulla pariatur. Excepteur sint occaecat cupidatat non proident, sunt in culpa qui officia deserunt mollit anim id est laborum.";
            r.Tags = tags;
            _receipts.Add(r);

            r = new Receipt();
            r.Amount = 5125.00;
            r.AmountFormatted = "SEK 5125";
            r.Currency = "SEK";
            r.Description = "Mockup färgtv med fjärrkontroll";
            r.Id = "2";
            r.Location = "Mockupvägen 12";
            r.PurchaseDateTime = DateTime.Now;
            r.PurchaseDateHuman = r.PurchaseDateTime.ToString();
            r.ReceiptRenderUrl = "";
            r.StoreIconUrl = "";
            r.StoreIdentifier = "2";
            r.StoreName = "Mockup store name2";
            r.Comment = "Lorem ipsum dolor sit amet, consectetur adipisicing elit, sed do eiusmod tempor incididunt ut labore et dolore magna aliqua. Ut enim ad minim veniam, quis nostrud exercitation ullamco laboris nisi ut aliquip ex ea commodo consequat. Duis aute irure dolor in reprehenderit in voluptate velit esse cillum dolore eu fugiat nulla pariatur. Excepteur sint occaecat cupidatat non proident, sunt in culpa qui officia deserunt mollit anim id est laborum.";
            r.Tags = tags;
            _receipts.Add(r);

            // This receipt and the two after it leave Comment unset, so it keeps the Receipt
            // default.
            r = new Receipt();
            r.Amount = 80.00;
            r.AmountFormatted = "SEK 80";
            r.Currency = "SEK";
            r.Description = "Mockup 10 liter mellanmjölk";
            r.Id = "3";
            r.Location = "Mockupvägen 13";
            r.PurchaseDateTime = DateTime.Now;
            r.PurchaseDateHuman = r.PurchaseDateTime.ToString();
            r.ReceiptRenderUrl = "";
            r.StoreIconUrl = "";
            r.StoreIdentifier = "3";
            r.StoreName = "Mockup store name3";
            r.Tags = tags;
            _receipts.Add(r);

            // Shares StoreIdentifier "2" and the store name with the second receipt, giving two
            // receipts for one store.
            r = new Receipt();
            r.Amount = 250.00;
            r.AmountFormatted = "SEK 250";
            r.Currency = "SEK";
            r.Description = "Mockup transistor radio";
            r.Id = "4";
            r.Location = "Mockupvägen 12";
            r.PurchaseDateTime = DateTime.Now;
            r.PurchaseDateHuman = r.PurchaseDateTime.ToString();
            r.ReceiptRenderUrl = "";
            r.StoreIconUrl = "";
            r.StoreIdentifier = "2";
            r.StoreName = "Mockup store name2";
            r.Tags = tags;
            _receipts.Add(r);

            r = new Receipt();
            r.Amount = 45.00;
            r.AmountFormatted = "SEK 45";
            r.Currency = "SEK";
            r.Description = "Mockup tändstift";
            r.Id = "5";
            r.Location = "Mockupvägen 14";
            r.PurchaseDateTime = DateTime.Now;
            r.PurchaseDateHuman = r.PurchaseDateTime.ToString();
            r.ReceiptRenderUrl = "";
            r.StoreIconUrl = "";
            r.StoreIdentifier = "4";
            r.StoreName = "Mockup store name4";
            r.Tags = tags;
            _receipts.Add(r);
        }

        public IList<Receipt> GetReceipts()
        {
            // Returns the field itself rather than a copy, so a caller that adds or removes items
            // changes what GetReceipt indexes into.
            return this._receipts;
        }

        public IList<Receipt> GetReceipts(int offset, int max)
        {
            // Paging and counting throw, so only the full-list GetReceipts gives data.
            throw new NotImplementedException();
        }

        public int GetReceiptCount()
        {
            throw new NotImplementedException();
        }

        public Receipt GetReceipt(string id)
        {
            // Treats the id as a 1-based position: "3" becomes index 2, the third receipt, whose
            // Id is "3". Text that is not a number throws FormatException. A null id converts to 0
            // and gives index -1, and any value outside 1 to 5 throws ArgumentOutOfRangeException.
            return this._receipts[Convert.ToInt32(id)-1];
        }

        public Receipt GetReceipt(int identifier)
        {
            // Zero-based, unlike the string overload: 0 gives the receipt with Id "1" and 4 gives
            // the one with Id "5"; other values throw ArgumentOutOfRangeException.
            return this._receipts[identifier];
        }

        public int AddReceipt(Receipt receipt, bool shouldLock = true)
        {
            throw new NotImplementedException();
        }

        public void UpdateReceipt(Receipt receipt)
        {
            throw new NotImplementedException();
        }

        public void UpdateReceipts(IList<Receipt> receipts)
        {
            throw new NotImplementedException();
        }

        public async Task<Receipt> UpdateRemoteReceipt(Receipt receipt)
        {
            // Being async, this throws only into the returned task; the exception appears when the
            // caller awaits it.
            throw new NotImplementedException();
        }

        public async Task<ReceiptList> GetReceipts(string searchString, int max = 0, int offset = 0)
        {
            throw new NotImplementedException();
        }

        public async Task<Receipt> GetRemoteReceipt(string id)
        {
            throw new NotImplementedException();
        }

        public async Task<Receipt> AddReceipt(string receiptCode, double amount = 0)
        {
            throw new NotImplementedException();
        }

        public void DeleteExpenseRecord(ExpenseRecord expenseRecord)
        {
            // Throws at the call, as do the other non-async members here.
            throw new NotImplementedException();
        }

        public async Task<OCRResponse> GetOCRResponse(string content, string receiptId = null, string language = null, string responseId = null, string categoryId = null, string organizationId = null)
        {
            throw new NotImplementedException();
        }

        public async Task<OCRResponse> GetOCRResponse(byte[] content, string receiptId = null, string language = null, string responseId = null, string categoryId = null, string organizationId = null)
        {
            throw new NotImplementedException();
        }

        public async Task<ExpenseCategoryList> GetSuggestedCategories(string ocrResultId, string organizationId)
        {
            throw new NotImplementedException();
        }
    }
}
