namespace com.torrolix.mobile.core
{
	/// <summary>
	/// Sync jobs named by what they do; the values are the Updater's context flags that CoreFacade.Sync and the sync queue take.
	/// </summary>
	public static class SyncType
	{
		/// <summary>
		/// Several names share the same Updater flag, so they cannot be told apart at runtime, and
		/// two of them cannot serve as labels in one switch.
		/// </summary>
		public const int UploadExpenseReportAndDependencies = Updater.EXPENSEREPORTS;
		public const int UploadExpenseRecords = Updater.EXPENSES;
		public const int UploadExpenseRecordsMetaAndFiles = Updater.EXPENSES;
		public const int DownloadExpenseRecords = Updater.EXPENSES;
		public const int UploadCardTransactions = Updater.CARDTRANSACTIONS;
		public const int DownloadCardTransactions = Updater.CARDTRANSACTIONS;
		public const int RemainingSlotsLimitBackend = Updater.EXPENSES;
	}

	public static class SyncOption
	{
		public const int UploadExpenseReport = Updater.EXPENSEREPORTS;
		public const int DeleteExpenseReport = Updater.EXPENSEREPORTS;
	}
}
