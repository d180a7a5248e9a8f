namespace com.torrolix.mobile.core.BL
{
    public enum UpdateType
    {
        Receipts = 0,
        Person = 1,
        Organizations = 2,
        Device = 3,
        Stores = 4,
        Expenses = 5,
        ExpenseReports = 6,
        Offers = 7,
        Notifications = 8,
        Tags = 9,
        Countries = 10,
        CardTransactions = 11,
        CustomFieldScripts = 12,
        CustomFieldScriptLists = 13,
        ClientApplication = 14,
        OptionalServicesLicenses = 15
    }

}
