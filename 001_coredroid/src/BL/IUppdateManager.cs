using System;
using com.torrolix.mobile.core.SAL;

namespace com.torrolix.mobile.core.BL
{
	/// <summary>
	/// Each data type has an Update method plus Set/Remove pairs for its started and finished
	/// handlers. The overall started/finished handlers further down are registered separately from
	/// these per-type ones.
	/// </summary>
	public interface IUppdateManager
	{
		/// <summary>
		/// Overall update state. Each query below reports a single data type, and several update
		/// types have no query of their own, so their handlers are the only progress signal.
		/// </summary>
		bool IsUpdating();

		bool IsUpdatingReceipts();

		bool IsUpdatingPerson();

		bool IsUpdatingOrganizations();

		bool IsUpdatingStores();

		bool IsUpdatingExpenses();

		bool IsUpdatingExpenseReports();

		bool IsUpdatingOffers();

		bool IsUpdatingNotifications();

		bool IsUpdatingTags();

		bool IsUpdatingCardTransactions();

		bool IsUpdatingCustomFieldTransactions();

		bool HasDataAlready();

		/// <summary>
		/// Sets the update started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateStartedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateStartedHandler(EventHandler handler);
		/// <summary>
		/// Sets the update finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateFinishedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateFinishedHandler(EventHandler handler);

		/// <summary>
		/// Clears all types
		/// </summary>
		void ClearAll();



		/// <summary>
		/// Returns nothing, so the receipts finished handler is the way to learn this update ended.
		/// IsUpdatingReceipts gives the state while it runs.
		/// </summary>
		void UpdateReceipts();

		/// <summary>
		/// Sets the update receipts started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateReceiptsStartedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update receipts started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateReceiptsStartedHandler(EventHandler handler);

		/// <summary>
		/// Sets the update receipts finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateReceiptsFinishedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update receipts finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateReceiptsFinishedHandler(EventHandler handler);



		/// <summary>
		/// The only update that takes an argument. There is no IsUpdating query for devices, so the
		/// device started and finished handlers are the sole way to follow it.
		/// </summary>
		void UpdateDevice(Device device);
		/// <summary>
		/// Sets the update device started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateDeviceStartedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update device started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateDeviceStartedHandler(EventHandler handler);

		/// <summary>
		/// Sets the update device finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateDeviceFinishedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update device finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateDeviceFinishedHandler(EventHandler handler);



		/// <summary>
		/// Pairs with IsUpdatingPerson for polling. The person handlers below are registered apart
		/// from the overall handlers, so adding one does not add the other.
		/// </summary>
		void UpdatePerson();
		/// <summary>
		/// Sets the update person started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdatePersonStartedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update person started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdatePersonStartedHandler(EventHandler handler);

		/// <summary>
		/// Sets the update person finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdatePersonFinishedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update person finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdatePersonFinishedHandler(EventHandler handler);



		/// <summary>
		/// Pairs with IsUpdatingOrganizations. A handler given to Set should be the same instance
		/// later passed to Remove, since the two calls are matched by handler.
		/// </summary>
		void UpdateOrganizations();

		/// <summary>
		/// Sets the update Organizations started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateOrganizationsStartedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update Organizations started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateOrganizationsStartedHandler(EventHandler handler);

		/// <summary>
		/// Sets the update Organizations finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateOrganizationsFinishedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update Organizations finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateOrganizationsFinishedHandler(EventHandler handler);



		/// <summary>
		/// Pairs with IsUpdatingTags for polling between the tags started and finished handlers.
		/// </summary>
		void UpdateTags();
		/// <summary>
		/// Sets the update tags started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateTagsStartedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update tags started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateTagsStartedHandler(EventHandler handler);

		/// <summary>
		/// Sets the update tags finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateTagsFinishedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update tags finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateTagsFinishedHandler(EventHandler handler);



		/// <summary>
		/// There is no IsUpdating query for optional services licenses. Only the licence handlers
		/// below report when this update starts and ends.
		/// </summary>
		void UpdateOptionalServicesLicenses();

		/// <summary>
		/// Sets the update licences started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateOptionalServicesLicensesStartedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update licences started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateOptionalServicesLicensesStartedHandler(EventHandler handler);

		/// <summary>
		/// Sets the update licences finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateOptionalServicesLicensesFinishedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update licences finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateOptionalServicesLicensesFinishedHandler(EventHandler handler);

		/// <summary>
		/// Pairs with IsUpdatingStores for polling between the stores started and finished
		/// handlers.
		/// </summary>
		void UpdateStores();

		/// <summary>
		/// Sets the update stores started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateStoresStartedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update stores started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateStoresStartedHandler(EventHandler handler);

		/// <summary>
		/// Sets the update stores finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateStoresFinishedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update stores finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateStoresFinishedHandler(EventHandler handler);



		/// <summary>
		/// Pairs with IsUpdatingExpenses for polling between the expenses started and finished
		/// handlers.
		/// </summary>
		void UpdateExpenses();

		/// <summary>
		/// Sets the update expenses started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateExpensesStartedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update expenses started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateExpensesStartedHandler(EventHandler handler);

		/// <summary>
		/// Sets the update expenses finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateExpensesFinishedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update expenses finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateExpensesFinishedHandler(EventHandler handler);


		/// <summary>
		/// Pairs with IsUpdatingExpenseReports. Expense reports have their own handlers, separate
		/// from those for expenses, so listening to one does not cover the other.
		/// </summary>
		void UpdateExpenseReports();

		/// <summary>
		/// Sets the update expense reports started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateExpenseReportsStartedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update expense reports started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateExpenseReportsStartedHandler(EventHandler handler);

		/// <summary>
		/// Sets the update expense reports finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateExpenseReportsFinishedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update expense reports finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateExpenseReportsFinishedHandler(EventHandler handler);



		/// <summary>
		/// Pairs with IsUpdatingOffers for polling between the offers started and finished
		/// handlers.
		/// </summary>
		void UpdateOffers();
		/// <summary>
		/// Sets the update offers started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateOffersStartedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update offers started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateOffersStartedHandler(EventHandler handler);

		/// <summary>
		/// Sets the update offers finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateOffersFinishedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update offers finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateOffersFinishedHandler(EventHandler handler);



		/// <summary>
		/// Pairs with IsUpdatingNotifications for polling between the notification started and
		/// finished handlers.
		/// </summary>
		void UpdateNotifications();

		/// <summary>
		/// Sets the update notification started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateNotificationsStartedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update notification started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateNotificationsStartedHandler(EventHandler handler);

		/// <summary>
		/// Sets the update notification finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateNotificationsFinishedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update notification finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateNotificationsFinishedHandler(EventHandler handler);


		/// <summary>
		/// There is no IsUpdating query for countries. Only the countries handlers below report
		/// when this update starts and ends.
		/// </summary>
		void UpdateCountries();
		/// <summary>
		/// Sets the update countries started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateCountriesStartedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update countries started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateCountriesStartedHandler(EventHandler handler);

		/// <summary>
		/// Sets the update countries finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateCountriesFinishedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update countries finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateCountriesFinishedHandler(EventHandler handler);

		/// <summary>
		/// Pairs with IsUpdatingCardTransactions for polling between the card transactions started
		/// and finished handlers.
		/// </summary>
		void UpdateCardTransactions();
		/// <summary>
		/// Sets the update card transactions started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateCardTransactionsStartedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update card transactions started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateCardTransactionsStartedHandler(EventHandler handler);

		/// <summary>
		/// Sets the update card transactions finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateCardTransactionsFinishedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update card transactions finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateCardTransactionsFinishedHandler(EventHandler handler);

		/// <summary>
		/// There is no IsUpdatingCustomFieldScripts query. Only the custom field scripts handlers
		/// below report when this update starts and ends.
		/// </summary>
		void UpdateCustomFieldScripts();

		/// <summary>
		/// Sets the update custom field scripts started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateCustomFieldScriptsStartedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update custom field scripts started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateCustomFieldScriptsStartedHandler(EventHandler handler);

		/// <summary>
		/// Sets the update custom field scripts finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateCustomFieldScriptsFinishedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update custom field scripts finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateCustomFieldScriptsFinishedHandler(EventHandler handler);

		/// <summary>
		/// There is no IsUpdating query for the client application. Only its started and finished
		/// handlers report progress.
		/// </summary>
		void UpdateClientApplication();

		/// <summary>
		/// Sets the update client application started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateClientApplicationStartedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update client application started handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateClientApplicationStartedHandler(EventHandler handler);

		/// <summary>
		/// Sets the update client application finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void SetUpdateClientApplicationFinishedHandler(EventHandler handler);
		/// <summary>
		/// Removes the update client application finished handler.
		/// </summary>
		/// <param name="handler">Handler.</param>
		void RemoveUpdateClientApplicationFinishedHandler(EventHandler handler);
	}
}
