namespace com.torrolix.mobile.core.BL
{
    public enum UploadType
    {
        Receipts = 0,
        Person = 1,
        Organizations = 2,
        Device = 3,
        Stores = 4,
        ExpenseReports = 5,
        Offers = 6,
        Notifications = 7,
        Tags = 8,
        ExpenseRecords = 9,
        CardTransactions = 10,
        CustomFieldScripts = 11
    }
}
