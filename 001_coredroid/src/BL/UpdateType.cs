/*
 * Names each kind of data that can be synchronised, with a number for each.
 */
namespace com.torrolix.mobile.core.BL
{
    public enum UpdateType
    {
        /// <summary>
        /// Each value is a distinct power of two, so kinds can be OR-ed into one mask; for example
        /// Person (1) | Stores (2) gives 3, which has no name here.
        /// </summary>
        Receipts = 4,
        Person = 1,
        Organizations = 512,
        Device = 1024,
        Stores = 2,
        Expenses = 8,
        ExpenseReports = 16,
        Offers = 32,
        Notifications = 64,
        Tags = 128,
        Countries = 256,
        CardTransactions = 16384,
        CustomFieldScripts = 32768,
        CustomFieldScriptLists = 262144,
        ClientApplication = 65536,
        OptionalServicesLicenses = 131072,
        ExpenseReportAndExpenses = 2048,
        ExpenseReportAndExpenses_UP = 4096,
        ExpenseReportAndExpenses_DOWN = 8192
    }

}
