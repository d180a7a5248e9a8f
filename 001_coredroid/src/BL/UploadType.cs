/*
 * Names the uploadable kinds of data.
 */
namespace com.torrolix.mobile.core.BL
{
    public enum UploadType
    {
        Receipts = 4,
        Person = 1,
        Organizations = 512,
        Device = 1024,
        Stores = 2,
        ExpenseReports = 16,
        Offers = 32,
        Notifications = 64,
        Tags = 128,
        /// <summary>
        /// Shares 8 with UpdateType.Expenses, and other shared names keep UpdateType's numbers.
        /// </summary>
        ExpenseRecords = 8,
        CardTransactions = 16384,
        CustomFieldScripts = 32768
    }
}
