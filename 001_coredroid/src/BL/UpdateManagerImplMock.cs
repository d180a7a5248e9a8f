/*
 * Implements IUppdateManager with no effect at all. Every busy query returns false, HasDataAlready
 * returns true, and every update, clear and handler method returns at once without touching
 * UpdateManager or any state. Code written against IUppdateManager can run on it. However, any
 * handler passed to a Set method is dropped, so code that continues only from a Finished event
 * never continues.
 */
using System;

namespace com.torrolix.mobile.core.BL
{
    /// <summary>
    /// Holds no fields, so instances are interchangeable and nothing is kept between calls.
    /// </summary>
    class UpdateManagerImplMock : IUppdateManager
    {
        public UpdateManagerImplMock()
        {
        }

        /// <summary>
        /// Does nothing, so whatever the caller expects to be cleared stays as it was.
        /// </summary>
        public void ClearAll()
        {
        }

        /// <summary>
        /// This public IsUpdating is used only when the call is made on a variable typed
        /// UpdateManagerImplMock; calls through IUppdateManager go to the explicit
        /// IUppdateManager.IsUpdating further down. Both return false.
        /// </summary>
        public bool IsUpdating()
        {
            return false;
        }

        public bool IsUpdatingReceipts()
        {
            return false;
        }

        public bool IsUpdatingPerson()
        {
            return false;
        }

        public bool IsUpdatingOrganizations()
        {
            return false;
        }

        public bool IsUpdatingStores()
        {
            return false;
        }

        public bool IsUpdatingExpenses()
        {
            return false;
        }

        public bool IsUpdatingExpenseReports()
        {
            return false;
        }

        public bool IsUpdatingOffers()
        {
            return false;
        }

        public bool IsUpdatingNotifications()
        {
            return false;
        }

        public bool IsUpdatingTags()
        {
            return false;
        }

        public bool IsUpdatingCardTransactions()
        {
            return false;
        }

        /// <summary>
        /// Returns false like every busy query here, so callers never see custom field work in
        /// progress.
        /// </summary>
        public bool IsUpdatingCustomFieldTransactions()
        {
            return false;
        }

        /// <summary>
        /// The only query returning true: callers that branch on whether data exists take the
        /// has-data path, while all busy checks still say no work is running.
        /// </summary>
        public bool HasDataAlready()
        {
            return true;
        }
        /// <summary>
        /// Empty, so no receipts update starts and no Started or Finished event is raised for it.
        /// </summary>
        public void UpdateReceipts()
        {
        }

        /// <summary>
        /// The device argument is ignored, null included.
        /// </summary>
        public void UpdateDevice(Device device)
        {
        }

        public void UpdatePerson()
        {
        }

        /// <summary>
        /// Explicit implementation of IsUpdating: because it exists, an interface call binds here
        /// instead of to the public method above; changing only one of the two leaves the other
        /// answer in place.
        /// </summary>
        bool IUppdateManager.IsUpdating()
        {
            return false;
        }

        /// <summary>
        /// Discards the handler; since no event is stored, it is never called and the paired Remove
        /// method has nothing to undo.
        /// </summary>
        public void SetUpdateStartedHandler(EventHandler handler)
        {
        }

        /// <summary>
        /// Accepts any handler, including one never passed to Set, and does nothing.
        /// </summary>
        public void RemoveUpdateStartedHandler(EventHandler handler)
        {
        }

        public void SetUpdateFinishedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdateFinishedHandler(EventHandler handler)
        {
        }

        public void SetUpdateReceiptsStartedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdateReceiptsStartedHandler(EventHandler handler)
        {
        }

        public void SetUpdateReceiptsFinishedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdateReceiptsFinishedHandler(EventHandler handler)
        {
        }

        public void SetUpdateDeviceStartedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdateDeviceStartedHandler(EventHandler handler)
        {
        }

        public void SetUpdateDeviceFinishedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdateDeviceFinishedHandler(EventHandler handler)
        {
        }

        public void SetUpdatePersonStartedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdatePersonStartedHandler(EventHandler handler)
        {
        }

        public void SetUpdatePersonFinishedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdatePersonFinishedHandler(EventHandler handler)
        {
        }

        /// <summary>
        /// Like the other Update methods here, returns at once without raising any event, so a
        /// caller that continues only from the UpdateOrganizationsFinished handler never continues.
        /// </summary>
        public void UpdateOrganizations()
        {
        }

        public void SetUpdateOrganizationsStartedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdateOrganizationsStartedHandler(EventHandler handler)
        {
        }

        public void SetUpdateOrganizationsFinishedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdateOrganizationsFinishedHandler(EventHandler handler)
        {
        }

        /// <summary>
        /// Countries have no busy query among this class's methods; there is only this start method
        /// and its handler methods, all empty.
        /// </summary>
        public void UpdateCountries()
        {
        }

        public void SetUpdateCountriesStartedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdateCountriesStartedHandler(EventHandler handler)
        {
        }

        public void SetUpdateCountriesFinishedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdateCountriesFinishedHandler(EventHandler handler)
        {
        }

        public void UpdateStores()
        {
        }

        public void SetUpdateStoresStartedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdateStoresStartedHandler(EventHandler handler)
        {
        }

        public void SetUpdateStoresFinishedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdateStoresFinishedHandler(EventHandler handler)
        {
        }

        public void UpdateExpenses()
        {
        }

        public void SetUpdateExpensesStartedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdateExpensesStartedHandler(EventHandler handler)
        {
        }

        public void SetUpdateExpensesFinishedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdateExpensesFinishedHandler(EventHandler handler)
        {
        }

        public void UpdateExpenseReports()
        {
        }

        public void SetUpdateExpenseReportsStartedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdateExpenseReportsStartedHandler(EventHandler handler)
        {
        }

        public void SetUpdateExpenseReportsFinishedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdateExpenseReportsFinishedHandler(EventHandler handler)
        {
        }

        public void UpdateOffers()
        {
        }

        public void SetUpdateOffersStartedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdateOffersStartedHandler(EventHandler handler)
        {
        }

        public void SetUpdateOffersFinishedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdateOffersFinishedHandler(EventHandler handler)
        {
        }

        public void UpdateNotifications()
        {
        }

        public void SetUpdateNotificationsStartedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdateNotificationsStartedHandler(EventHandler handler)
        {
        }

        public void SetUpdateNotificationsFinishedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdateNotificationsFinishedHandler(EventHandler handler)
        {
        }

        public void UpdateTags()
        {
        }

        public void SetUpdateTagsStartedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdateTagsStartedHandler(EventHandler handler)
        {
        }

        public void SetUpdateTagsFinishedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdateTagsFinishedHandler(EventHandler handler)
        {
        }

        public void UpdateCardTransactions()
        {
        }

        public void SetUpdateCardTransactionsStartedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdateCardTransactionsStartedHandler(EventHandler handler)
        {
        }

        public void SetUpdateCardTransactionsFinishedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdateCardTransactionsFinishedHandler(EventHandler handler)
        {
        }

        /// <summary>
        /// Empty like the rest; IsUpdatingCustomFieldTransactions above is the busy query paired
        /// with this area in UpdateManagerImpl.
        /// </summary>
        public void UpdateCustomFieldScripts()
        {
        }

        public void SetUpdateCustomFieldScriptsStartedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdateCustomFieldScriptsStartedHandler(EventHandler handler)
        {
        }

        public void SetUpdateCustomFieldScriptsFinishedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdateCustomFieldScriptsFinishedHandler(EventHandler handler)
        {
        }

        /// <summary>
        /// Client application updates do nothing here either, and their handler methods discard
        /// what they are given.
        /// </summary>
        public void UpdateClientApplication()
        {
        }

        public void SetUpdateClientApplicationStartedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdateClientApplicationStartedHandler(EventHandler handler)
        {
        }

        public void SetUpdateClientApplicationFinishedHandler(EventHandler handler)
        {
        }

        public void RemoveUpdateClientApplicationFinishedHandler(EventHandler handler)
        {
        }

        /// <summary>
        /// These are explicit interface implementations, as in UpdateManagerImpl, so these five
        /// members are reachable only through an IUppdateManager reference; all are empty.
        /// </summary>
        void IUppdateManager.UpdateOptionalServicesLicenses()
        {
        }

        void IUppdateManager.SetUpdateOptionalServicesLicensesStartedHandler(EventHandler handler)
        {
        }

        void IUppdateManager.RemoveUpdateOptionalServicesLicensesStartedHandler(EventHandler handler)
        {
        }

        void IUppdateManager.SetUpdateOptionalServicesLicensesFinishedHandler(EventHandler handler)
        {
        }

        /// <summary>
        /// Like every handler method here, ignores its argument, so calling it without an earlier
        /// Set call has no effect.
        /// </summary>
        void IUppdateManager.RemoveUpdateOptionalServicesLicensesFinishedHandler(EventHandler handler)
        {
        }
    }
}
