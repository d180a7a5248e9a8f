/*
 * Implements IUppdateManager as a thin layer over the static UpdateManager. Each query reads one
 * UpdateManager property when called, each Update method starts the matching UpdateManager
 * routine, and each Set/Remove handler pair adds or removes a handler on a static UpdateManager
 * event. The class keeps no fields, so all state, both the busy flags and the handler lists, lives
 * in UpdateManager and is shared by every instance, including the one UpdateManagerFactory hands
 * out. A caller that needs to react to a refresh subscribes with the Set method for that area,
 * calls the Update method, and later calls the Remove method with the same delegate.
 */
using System;

namespace com.torrolix.mobile.core.BL
{
    /// <summary>
    /// Each data area follows the same pattern of an Update method plus four handler methods for
    /// its Started and Finished events; adding an area to IUppdateManager means adding all of them
    /// here and in UpdateManagerImplMock.
    /// </summary>
    class UpdateManagerImpl : IUppdateManager
    {
        public UpdateManagerImpl()
        {
        }

        /// <summary>
        /// Passes straight to UpdateManager.ClearAll; this class has nothing of its own to clear.
        /// </summary>
        public void ClearAll()
        {
            UpdateManager.ClearAll();
        }

        /// <summary>
        /// Reads the flag fresh on each call rather than caching it, so polling callers see
        /// whatever UpdateManager holds at that moment.
        /// </summary>
        public bool IsUpdating()
        {
            return UpdateManager.IsUpdating;
        }

        /// <summary>
        /// Each per-area query reads its own UpdateManager flag; IsUpdating above is a separate
        /// flag, and how the flags relate is decided in UpdateManager, not here.
        /// </summary>
        public bool IsUpdatingReceipts()
        {
            return UpdateManager.IsUpdatingReceipts;
        }

        public bool IsUpdatingPerson()
        {
            return UpdateManager.IsUpdatingPerson;
        }

        public bool IsUpdatingOrganizations()
        {
            return UpdateManager.IsUpdatingOrganizations;
        }

        public bool IsUpdatingStores()
        {
            return UpdateManager.IsUpdatingStores;
        }

        public bool IsUpdatingExpenses()
        {
            return UpdateManager.IsUpdatingExpenses;
        }

        public bool IsUpdatingExpenseReports()
        {
            return UpdateManager.IsUpdatingExpenseReports;
        }

        public bool IsUpdatingOffers()
        {
            return UpdateManager.IsUpdatingOffers;
        }

        public bool IsUpdatingNotifications()
        {
            return UpdateManager.IsUpdatingNotifications;
        }

        public bool IsUpdatingTags()
        {
            return UpdateManager.IsUpdatingTags;
        }

        public bool IsUpdatingCardTransactions()
        {
            return UpdateManager.IsUpdatingCardTransactions;
        }

        /// <summary>
        /// Answers from UpdateManager.IsUpdatingCustomFieldScrips; the query name and the flag name
        /// differ, so look for that property when tracing this result.
        /// </summary>
        public bool IsUpdatingCustomFieldTransactions()
        {
            return UpdateManager.IsUpdatingCustomFieldScrips;
        }

        /// <summary>
        /// Reads UpdateManager.HasDataAlready on each call; nothing in this class sets it.
        /// </summary>
        public bool HasDataAlready()
        {
            return UpdateManager.HasDataAlready;
        }

        /// <summary>
        /// Returns nothing, so completion can only be observed through the receipts Finished event;
        /// subscribe before calling, since a handler added after an event is raised does not see
        /// it.
        /// </summary>
        public void UpdateReceipts()
        {
            UpdateManager.UpdateReceipts();
        }

        /// <summary>
        /// Like every Update method here, UpdatePerson takes no callback; register a Finished
        /// handler first to learn when it ends.
        /// </summary>
        public void UpdatePerson()
        {
            UpdateManager.UpdatePerson();
        }

        /// <summary>
        /// Hands the device to UpdateManager.UpdateDevice as given, without a null check here.
        /// </summary>
        public void UpdateDevice(Device device)
        {
            UpdateManager.UpdateDevice(device);
        }

        /// <summary>
        /// The += targets a static event, so the handler stays subscribed across instances of this
        /// class until RemoveUpdateStartedHandler is called with an equal delegate.
        /// </summary>
        public void SetUpdateStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateStarted += handler;
        }

        /// <summary>
        /// Pass the same delegate instance, or an equal one with the same method and target, that
        /// was given to the Set method; a new lambda with the same body does not match and leaves
        /// the first one subscribed.
        /// </summary>
        public void RemoveUpdateStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateStarted -= handler;
        }

        /// <summary>
        /// Finished handlers follow the same rule as Started ones: they live on a static event and
        /// stay until removed, so a page that subscribes should remove its handler when it goes
        /// away to keep it from being called later.
        /// </summary>
        public void SetUpdateFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateFinished += handler;
        }

        public void RemoveUpdateFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateFinished -= handler;
        }

        /// <summary>
        /// Subscribing here adds to UpdateReceiptsStarted only; it does not subscribe to the
        /// general UpdateStarted event, which has its own Set method above.
        /// </summary>
        public void SetUpdateReceiptsStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateReceiptsStarted += handler;
        }

        public void RemoveUpdateReceiptsStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateReceiptsStarted -= handler;
        }

        public void SetUpdateReceiptsFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateReceiptsFinished += handler;
        }

        public void RemoveUpdateReceiptsFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateReceiptsFinished -= handler;
        }

        public void SetUpdatePersonStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdatePersonStarted += handler;
        }

        public void RemoveUpdatePersonStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdatePersonStarted -= handler;
        }

        public void SetUpdatePersonFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdatePersonFinished += handler;
        }

        public void RemoveUpdatePersonFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdatePersonFinished -= handler;
        }

        /// <summary>
        /// Device has Started and Finished events but no IsUpdating query in this class, so its
        /// progress is only visible through these handlers.
        /// </summary>
        public void SetUpdateDeviceStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateDeviceStarted += handler;
        }

        public void RemoveUpdateDeviceStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateDeviceStarted -= handler;
        }

        public void SetUpdateDeviceFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateDeviceFinished += handler;
        }

        public void RemoveUpdateDeviceFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateDeviceFinished -= handler;
        }

        /// <summary>
        /// Organizations follow the receipts pattern: one start call, a busy query, and Started and
        /// Finished events with add and remove methods.
        /// </summary>
        public void UpdateOrganizations()
        {
            UpdateManager.UpdateOrganizations();
        }

        public void SetUpdateOrganizationsStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateOrganizationsStarted += handler;
        }

        public void RemoveUpdateOrganizationsStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateOrganizationsStarted -= handler;
        }

        public void SetUpdateOrganizationsFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateOrganizationsFinished += handler;
        }

        public void RemoveUpdateOrganizationsFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateOrganizationsFinished -= handler;
        }

        public void UpdateStores()
        {
            UpdateManager.UpdateStores();
        }

        public void SetUpdateStoresStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateStoresStarted += handler;
        }

        public void RemoveUpdateStoresStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateStoresStarted -= handler;
        }

        public void SetUpdateStoresFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateStoresFinished += handler;
        }

        public void RemoveUpdateStoresFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateStoresFinished -= handler;
        }

        /// <summary>
        /// Countries, like Device, have no IsUpdating query here; UpdateCountries and these events
        /// are the only way to start and follow that work.
        /// </summary>
        public void UpdateCountries()
        {
            UpdateManager.UpdateCountries();
        }

        public void SetUpdateCountriesStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateCountriesStarted += handler;
        }

        public void RemoveUpdateCountriesStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateCountriesStarted -= handler;
        }

        public void SetUpdateCountriesFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateCountriesFinished += handler;
        }

        public void RemoveUpdateCountriesFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateCountriesFinished -= handler;
        }

        public void UpdateExpenses()
        {
            UpdateManager.UpdateExpenses();
        }

        public void SetUpdateExpensesStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateExpensesStarted += handler;
        }

        public void RemoveUpdateExpensesStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateExpensesStarted -= handler;
        }

        public void SetUpdateExpensesFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateExpensesFinished += handler;
        }

        public void RemoveUpdateExpensesFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateExpensesFinished -= handler;
        }

        public void UpdateExpenseReports()
        {
            UpdateManager.UpdateExpenseReports();
        }

        public void SetUpdateExpenseReportsStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateExpenseReportsStarted += handler;
        }

        public void RemoveUpdateExpenseReportsStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateExpenseReportsStarted -= handler;
        }

        public void SetUpdateExpenseReportsFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateExpenseReportsFinished += handler;
        }

        public void RemoveUpdateExpenseReportsFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateExpenseReportsFinished -= handler;
        }

        public void UpdateOffers()
        {
            UpdateManager.UpdateOffers();
        }

        public void SetUpdateOffersStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateOffersStarted += handler;
        }

        public void RemoveUpdateOffersStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateOffersStarted -= handler;
        }

        public void SetUpdateOffersFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateOffersFinished += handler;
        }

        public void RemoveUpdateOffersFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateOffersFinished -= handler;
        }

        public void UpdateNotifications()
        {
            UpdateManager.UpdateNotifications();
        }

        public void SetUpdateNotificationsStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateNotificationsStarted += handler;
        }

        public void RemoveUpdateNotificationsStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateNotificationsStarted -= handler;
        }

        public void SetUpdateNotificationsFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateNotificationsFinished += handler;
        }

        public void RemoveUpdateNotificationsFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateNotificationsFinished -= handler;
        }

        public void UpdateTags()
        {
            UpdateManager.UpdateTags();
        }

        public void SetUpdateTagsStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateTagsStarted += handler;
        }

        public void RemoveUpdateTagsStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateTagsStarted -= handler;
        }

        public void SetUpdateTagsFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateTagsFinished += handler;
        }

        public void RemoveUpdateTagsFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateTagsFinished -= handler;
        }

        /// <summary>
        /// Card transactions: a start call, the busy query IsUpdatingCardTransactions, and a
        /// Started/Finished event pair.
        /// </summary>
        public void UpdateCardTransactions()
        {
            UpdateManager.UpdateCardTransactions();
        }

        public void SetUpdateCardTransactionsStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateCardTransactionsStarted += handler;
        }

        public void RemoveUpdateCardTransactionsStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateCardTransactionsStarted -= handler;
        }

        public void SetUpdateCardTransactionsFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateCardTransactionsFinished += handler;
        }

        public void RemoveUpdateCardTransactionsFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateCardTransactionsFinished -= handler;
        }

        /// <summary>
        /// The busy query for this area is IsUpdatingCustomFieldTransactions above, which reads
        /// IsUpdatingCustomFieldScrips.
        /// </summary>
        public void UpdateCustomFieldScripts()
        {
            UpdateManager.UpdateCustomFieldScripts();
        }

        public void SetUpdateCustomFieldScriptsStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateCustomFieldScriptsStarted += handler;
        }

        public void RemoveUpdateCustomFieldScriptsStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateCustomFieldScriptsStarted -= handler;
        }

        public void SetUpdateCustomFieldScriptsFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateCustomFieldScriptsFinished += handler;
        }

        public void RemoveUpdateCustomFieldScriptsFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateCustomFieldScriptsFinished -= handler;
        }

        /// <summary>
        /// Client application updates, like countries and device, have no IsUpdating query in this
        /// class.
        /// </summary>
        public void UpdateClientApplication()
        {
            UpdateManager.UpdateClientApplication();
        }

        public void SetUpdateClientApplicationStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateClientApplicationStarted += handler;
        }

        public void RemoveUpdateClientApplicationStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateClientApplicationStarted -= handler;
        }

        public void SetUpdateClientApplicationFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateClientApplicationFinished += handler;
        }

        public void RemoveUpdateClientApplicationFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateClientApplicationFinished -= handler;
        }

        /// <summary>
        /// The five optional services licenses members are explicit interface implementations, so
        /// they can be called only through an IUppdateManager reference, not on a variable typed
        /// UpdateManagerImpl.
        /// </summary>
        void IUppdateManager.UpdateOptionalServicesLicenses()
        {
            // Calls UpdateManager.UpdateOptinalServicesLicenses; search for that spelling when
            // tracing, since the events below are named UpdateOptionalServicesLicenses.
            UpdateManager.UpdateOptinalServicesLicenses();
        }

        void IUppdateManager.SetUpdateOptionalServicesLicensesStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateOptionalServicesLicensesStarted += handler;
        }

        void IUppdateManager.RemoveUpdateOptionalServicesLicensesStartedHandler(EventHandler handler)
        {
            UpdateManager.UpdateOptionalServicesLicensesStarted -= handler;
        }

        void IUppdateManager.SetUpdateOptionalServicesLicensesFinishedHandler(EventHandler handler)
        {
            UpdateManager.UpdateOptionalServicesLicensesFinished += handler;
        }

        void IUppdateManager.RemoveUpdateOptionalServicesLicensesFinishedHandler(EventHandler handler)
        {
            // Removes from the same static event that the Set method above adds to; a handler that
            // was never added is simply not found.
            UpdateManager.UpdateOptionalServicesLicensesFinished -= handler;
        }
    }
}
