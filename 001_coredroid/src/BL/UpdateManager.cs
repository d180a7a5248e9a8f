/*
 * Downloads each kind of account data from remote services and mirrors it into the local SQLite
 * store through one static method per kind. Most update methods follow the same steps: set their
 * busy flag, raise their own Started event and the shared UpdateStarted, start a SAL parser
 * request for changes since a point kept on Utilities.LoginInfo, and do the rest in the parser's
 * completion callback. That callback saves through an overloaded SaveToDatabase, moves the sync
 * point forward, raises the Finished events and clears the flag. Receipts, stores, offers and
 * notifications can instead fetch an older page by offset. Exceptions thrown before a request
 * starts are reported as a failed Finished event.
 */
using System;
using System.Collections.Generic;
using SQLite.Net;
using System.Linq;

namespace com.torrolix.mobile.core.BL {
	/// <summary>
	/// Everything is static, so the flags, events and sync points are shared by the whole process.
	/// The busy flags are plain bools outside any lock, and none of the update methods checks its
	/// own flag before starting.
	/// </summary>
	internal static class UpdateManager {
		#region Private and protected members
		/// <summary>
		/// Within this class only ClearAll takes this lock, so it serializes table clearing but
		/// does not guard the update methods.
		/// </summary>
		private static object locker = new object();

		/// <summary>
		/// Each per-kind flag is set to true before its request starts. It goes back to false as
		/// the last step of that request's completion callback or catch block. Finished handlers
		/// therefore still see it as true while they run.
		/// </summary>
		private static bool isUpdatingReceipts = false;
		private static bool isUpdatingPerson = false;
		private static bool isUpdatingOrganizations = false;
		private static bool isUpdatingDevice = false;
		private static bool isUpdatingStores = false;
		private static bool isUpdatingExpenses = false;
		private static bool isUpdatingExpenseReports = false;
		private static bool isUpdatingOffers = false;
		private static bool isUpdatingNotifications = false;
		private static bool isUpdatingTags = false;
		private static bool isUpdatingCountries = false;
		private static bool isUpdatingCardTransactions = false;
		private static bool isUpdatingCustomFieldScrips = false;
		private static bool isUpdatingCustomFieldScripLists = false;
		/// <summary>
		/// No update method in this class sets or reads this general flag; only the IsUpdating
		/// setter changes it.
		/// </summary>
		private static bool isUpdating = false;
		private static bool isUpdatingClientApplication = false;
		private static bool isUpdateingOptionalServicesLicenses = false;
		#endregion

		#region Public events
		/// <summary>
		/// Every event starts with an empty handler, so raising it needs no null check. Each raise
		/// passes a null sender and the method's UpdateFinishedEventArgs, even for Started events.
		/// </summary>
		public static event EventHandler UpdateStarted = (a, b) => { };
		public static event EventHandler UpdateFinished = (a, b) => { };

		/// <summary>
		/// The per-kind pairs below always fire together with UpdateStarted and UpdateFinished. A
		/// listener on the shared pair sees every kind and can tell them apart by the UpdateType
		/// carried in the args.
		/// </summary>
		public static event EventHandler UpdateReceiptsStarted = (a, b) => { };
		public static event EventHandler UpdateReceiptsFinished = (a, b) => { };

		public static event EventHandler UpdatePersonStarted = (a, b) => { };
		public static event EventHandler UpdatePersonFinished = (a, b) => { };

		public static event EventHandler UpdateOrganizationsStarted = (a, b) => { };
		public static event EventHandler UpdateOrganizationsFinished = (a, b) => { };

		public static event EventHandler UpdateDeviceStarted = (a, b) => { };
		public static event EventHandler UpdateDeviceFinished = (a, b) => { };

		public static event EventHandler UpdateStoresStarted = (a, b) => { };
		public static event EventHandler UpdateStoresFinished = (a, b) => { };

		public static event EventHandler UpdateExpensesStarted = (a, b) => { };
		public static event EventHandler UpdateExpensesFinished = (a, b) => { };
		
		public static event EventHandler UpdateExpenseReportsStarted = (a, b) => { };
		public static event EventHandler UpdateExpenseReportsFinished = (a, b) => { };

		public static event EventHandler UpdateOffersStarted = (a, b) => { };
		public static event EventHandler UpdateOffersFinished = (a, b) => { };

		public static event EventHandler UpdateNotificationsStarted = (a, b) => { };
		public static event EventHandler UpdateNotificationsFinished = (a, b) => { };

		public static event EventHandler UpdateTagsStarted = (a, b) => { };
		public static event EventHandler UpdateTagsFinished = (a, b) => { };

		public static event EventHandler UpdateCountriesStarted = (a, b) => { };
		public static event EventHandler UpdateCountriesFinished = (a, b) => { };

		public static event EventHandler UpdateCardTransactionsStarted = (a, b) => { };
		public static event EventHandler UpdateCardTransactionsFinished = (a, b) => { };

		public static event EventHandler UpdateCustomFieldScriptsStarted = (a, b) => { };
		public static event EventHandler UpdateCustomFieldScriptsFinished = (a, b) => { };

		public static event EventHandler UpdateCustomFieldScriptListsStarted = (a, b) => { };
		public static event EventHandler UpdateCustomFieldScriptListsFinished = (a, b) => { };

		public static event EventHandler UpdateClientApplicationStarted = (a, b) => { };
		public static event EventHandler UpdateClientApplicationFinished = (a, b) => { };

		public static event EventHandler UpdateOptionalServicesLicensesStarted = (a, b) => { };
		public static event EventHandler UpdateOptionalServicesLicensesFinished = (a, b) => { };
		#endregion

		#region Public properties
		/// <summary>
		/// The setters are public, so outside code can force a flag back to false while a request
		/// it started is still pending.
		/// </summary>
		public static bool IsUpdating {
			get { return isUpdating; }
			set { isUpdating = value; }
		}
		public static bool IsUpdatingReceipts {
			get { return isUpdatingReceipts; }
			set { isUpdatingReceipts = value; }
		}
		public static bool IsUpdatingPerson {
			get { return isUpdatingPerson; }
			set { isUpdatingPerson = value; }
		}
		public static bool IsUpdatingOrganizations {
			get { return isUpdatingOrganizations; }
			set { isUpdatingOrganizations = value; }
		}
		public static bool IsUpdatingDevice {
			get { return isUpdatingDevice; }
			set { isUpdatingDevice = value; }
		}
		public static bool IsUpdatingStores {
			get { return isUpdatingStores; }
			set { isUpdatingStores = value; }
		}
		public static bool IsUpdatingExpenses {
			get { return isUpdatingExpenses; }
			set { isUpdatingExpenses = value; }
		}
		public static bool IsUpdatingExpenseReports {
			get { return isUpdatingExpenseReports; }
			set { isUpdatingExpenseReports = value; }
		}
		public static bool IsUpdatingOffers {
			get { return isUpdatingOffers; }
			set { isUpdatingOffers = value; }
		}
		public static bool IsUpdatingNotifications {
			get { return isUpdatingNotifications; }
			set { isUpdatingNotifications = value; }
		}
		public static bool IsUpdatingTags {
			get { return isUpdatingTags; }
			set { isUpdatingTags = value; }
		}
		public static bool IsUpdatingCountries {
			get { return isUpdatingCountries; }
			set { isUpdatingCountries = value; }
		}
		public static bool IsUpdatingCardTransactions {
			get { return isUpdatingCardTransactions; }
			set { isUpdatingCardTransactions = value; }
		}
		public static bool IsUpdatingCustomFieldScrips {
			get { return isUpdatingCustomFieldScrips; }
			set { isUpdatingCustomFieldScrips = value; }
		}
		public static bool IsUpdatingCustomFieldScripLists {
			get { return isUpdatingCustomFieldScripLists; }
			set { isUpdatingCustomFieldScripLists = value; }
		}
		public static bool IsUpdatingClientApplication {
			get { return isUpdatingClientApplication; }
			set { isUpdatingClientApplication = value; }
		}
		public static bool IsUpdateingOptionalServicesLicenses {
			get { return isUpdateingOptionalServicesLicenses; }
			set { isUpdateingOptionalServicesLicenses = value; }
		}


		/// <summary>
		/// Only counts rows in the Receipt table, so it is true once at least one receipt is
		/// stored, whatever the other tables hold.
		/// </summary>
		public static bool HasDataAlready {
			get {
				return DL.SparaKvittotDatabase.CountTable<Receipt>() > 0;
			}
		}
		#endregion

		#region Public methods
		/// <summary>
		/// Clears the tables through the data layer but leaves the busy flags and the in-memory
		/// Utilities.LoginInfo sync points as they are.
		/// </summary>
		public static void ClearAll() {
			Utilities.WriteLine("UpdateManager: Clearing all");
			
			lock (locker) {
				DAL.DataManager.ClearTables();
			}
		}

		/// <summary>
		/// Chooses between two fetches. A page fetch loads older receipts by offset when the server
		/// reports more receipts than are stored locally and the offset has reached the local
		/// count. Otherwise a delta fetch loads changes since LastUpdatedReceipts. Both requests
		/// share one completion callback, which filters the list, saves it and reports the result.
		/// </summary>
		public static void UpdateReceipts() {
			// The person and local count are read once here. The callback uses these snapshots,
			// not values read again when the response arrives.
			Person person = DAL.DataManager.GetPerson();
			int dbReceiptCount = DAL.DataManager.GetReceiptCount();
			Utilities.WriteLine("UpdateManager: Updating receipt data");

			isUpdatingReceipts = true;
			// Stays true for a delta fetch, or for a page fetch into an empty store at offset 0.
			// Otherwise a page of older receipts would move LastUpdatedReceipts to the server
			// time, and changes made since the last delta sync would never be downloaded.
			bool shouldUpdateLastUpdate = true;
			// The lambda reads this when it runs, and it is set to true before the page request is
			// started. The callback therefore sees true for page fetches and false for delta
			// fetches.
			bool offsetFetch = false;
			// The same args instance goes to the Started events and later to the Finished events.
			// The callback fills its fields before Finished fires.
			UpdateFinishedEventArgs ea = new UpdateFinishedEventArgs(UpdateType.Receipts, false, 0, null);
			UpdateReceiptsStarted(null, ea);
			UpdateStarted(null, ea);
			try {
				SAL.ReceiptParser receiptParser = new SAL.ReceiptParser();
				Action getReceiptsCompletedAction = () => {
					ReceiptList receiptList = receiptParser.Receipts;
					// Copies the server's total and new counts onto the snapshot person and saves
					// it with all four save options off. This happens even when the download holds
					// no receipts.
					if (receiptList != null && person != null) {
						person.ReceiptCount = receiptList.TotalCount;
						person.NewReceiptCount = receiptList.NewCount;
						//Save updated person
						DAL.DataManager.SavePerson(person, false, false, false, false);
					}
					if (receiptList != null && receiptList.Receipts != null) {
						// The loop walks backwards because RemoveAt shifts later items down. With
						// 3 items, removing index 2 and then index 1 leaves index 0 still valid.
						for (int i = receiptList.Receipts.Count-1; i >= 0; i--) {
							Receipt existingReceipt = DAL.DataManager.GetReceipt(receiptList.Receipts[i].Id);
							// Both branches apply only to a delta fetch, so a page fetch saves
							// every receipt it gets. The receipt must have no older stored
							// receipt, and CoreFacade's person count must still exceed what the
							// receipt manager holds. When those hold, a receipt not yet stored is
							// dropped from the list, so the local set does not get gaps.
							if(existingReceipt == null && !offsetFetch && !DAL.DataManager.OlderReceiptExist(receiptList.Receipts[i]) && CoreFacade.Instance.Person.ReceiptCount > ReceiptManagerFactory.GetManager().GetReceiptCount()) {
								// Don't add receipts that aren't stored yet
								Utilities.WriteLine("Skipped adding receipt with id {0} - {1} (receipt doesn't exist and offsetFetch is false)", receiptList.Receipts[i].Comment, receiptList.Receipts[i].Id);
								receiptList.Receipts.RemoveAt(i);
								continue;
							} else if(existingReceipt != null && !offsetFetch && !DAL.DataManager.OlderReceiptExist(receiptList.Receipts[i]) && CoreFacade.Instance.Person.ReceiptCount > ReceiptManagerFactory.GetManager().GetReceiptCount()) {
								// Delete existing receipts
								if (receiptList.Receipts[i].ExpenseRecord != null) {
									DAL.DataManager.DeleteExpenseRecord(existingReceipt.ExpenseRecord);
								}
								DAL.DataManager.DeleteItem(existingReceipt);
								CoreFacade.Instance.RemoveReceipt(existingReceipt.Id);
								receiptList.Receipts.RemoveAt(i);
								// This marks that local rows were removed, even if nothing is
								// saved afterwards and Success stays unset.
								ea.IsDirty = true;
							}
						}
					}

					// The test runs after filtering, so a download whose every receipt was removed
					// above also counts as empty. Success is then never set to true.
					if (receiptList == null || receiptList.Receipts == null || receiptList.Receipts.Count == 0) {
						Utilities.WriteLine("UpdateManager: No receipt data downloaded, skipping");
					} else {
						Utilities.WriteLine("UpdateManager: Found " + receiptList.Receipts.Count + " new receipts");

						// NewCount counts only the receipts left after filtering. For example, 10
						// downloaded with 4 removed gives a count of 6, with their Identifiers in
						// AffectedIdentifiers.
						if (SaveToDatabase(receiptList.Receipts)) {
							Utilities.WriteLine("UpdateManager: Saved " + receiptList.Receipts.Count + " receipt");
							ea.Success = true;
							ea.NewCount = receiptList.Receipts.Count;
							ea.AffectedIdentifiers = receiptList.Receipts.Select(i => i.Identifier).ToList();

							if(shouldUpdateLastUpdate) {
								Utilities.LoginInfo.LastUpdatedReceipts = receiptList.ServerTime;
							}
							// LoginInfo is saved after any successful save, even when a page fetch
							// left the timestamp unchanged.
							DAL.DataManager.SaveLoginInfo(Utilities.LoginInfo);
						}
					}

					// The Finished events fire on every callback path, before the flag is cleared.
					UpdateReceiptsFinished(null, ea);
					UpdateFinished(null, ea);

					isUpdatingReceipts = false;
				};

				// Example: 40 stored, ReceiptOffset 40 and a server count of 100. This starts a
				// page fetch of ReceiptFetchMoreCount receipts from offset 40, sorted by date
				// descending. If the offset were 30, the delta branch would run instead.
				if (person != null && Utilities.ReceiptOffset >= dbReceiptCount && person.ReceiptCount > dbReceiptCount) {
					// A local count or offset above zero means this page is not the first full
					// load, so the sync point must stay where it is.
					if(dbReceiptCount > 0 || Utilities.ReceiptOffset > 0) {
						shouldUpdateLastUpdate = false;
					}
					Utilities.WriteLine("offset: " + Utilities.ReceiptOffset + " receiptCount: " + dbReceiptCount + " person.receiptCount: " + person.ReceiptCount);
					Utilities.WriteLine("UpdateManager: Updating receipt data");
					// The offset is clamped to the stored count so that no receipts are skipped.
					// An offset of 60 with 40 stored becomes 40, and the new value is written back
					// to Utilities.
					if(Utilities.ReceiptOffset > dbReceiptCount) {
						Utilities.ReceiptOffset = dbReceiptCount;
					}
					Utilities.WriteLine("UpdateManager: GetReceipts max: " + Utilities.ReceiptFetchMoreCount + " offset: " + Utilities.ReceiptOffset);
					offsetFetch = true;
					receiptParser.GetReceipts(Utilities.ReceiptFetchMoreCount, Utilities.ReceiptOffset, SAL.ReceiptParser.SortParameter.DATE, SAL.ReceiptParser.SortOrder.DESCENDING, "", DateTime.MinValue, getReceiptsCompletedAction);
				} else {
					DateTime lastUpdated = Utilities.LoginInfo.LastUpdatedReceipts;
					Utilities.WriteLine("UpdateManager: Downloading receipt changes since " + lastUpdated);
					receiptParser.GetReceipts(lastUpdated, getReceiptsCompletedAction);
				}
			} catch(Exception) {
				ea.Success = false;
				UpdateReceiptsFinished(null, ea);
				UpdateFinished(null, ea);

				isUpdatingReceipts = false;
			}
		}

		/// <summary>
		/// This is async void, so the caller cannot await it and gets control back at the first
		/// await. It fetches counters first, then requests person changes since the stored person's
		/// LastUpdated. The callback saves either the new person or the stored one with the fresh
		/// counters.
		/// </summary>
		public static async void UpdatePerson() {
			Utilities.WriteLine("UpdateManager: Updating person data");

			isUpdatingPerson = true;
			UpdateFinishedEventArgs ea = new UpdateFinishedEventArgs(UpdateType.Person, false, 0, null);
			UpdatePersonStarted(null, ea);
			UpdateStarted(null, ea);

			SAL.PersonParser personParser = new SAL.PersonParser();

			Counters counters = null;
			
			try {
				Utilities.WriteLine("UpdateManager: Updating counters");
				// A failed counters request is only logged. counters stays null, and the person
				// update goes on without it.
				counters = await personParser.GetCounters();
			} catch(Exception e) {
				Utilities.WriteLine("UpdateManager: Failed to update counters exception {0}", e.Message);
			}

			try {
				
				Person person = DAL.DataManager.GetPerson();
				// With no stored person, MinValue is used as the since-point, which asks for the
				// full person.
				DateTime lastUpdated = DateTime.MinValue;
				if (person != null) {
					lastUpdated = person.LastUpdated;
				}

				Utilities.WriteLine("UpdateManager: Downloading person changes since " + lastUpdated);

				personParser.GetPerson(lastUpdated, () => {
					Person newPerson = personParser.Person;
					// The server sent no new person. If counters arrived and a person is stored,
					// the counters are copied onto the stored person, which is saved with all save
					// options off. Without both of them, nothing is saved and Success is never set
					// to true.
					if (newPerson == null || newPerson.Id == null) {
						Utilities.WriteLine("UpdateManager: No new person data downloaded");
						if(counters != null && person != null) {
							Utilities.WriteLine("UpdateManager: Saving counters");
							
							transferCounters(ref person, counters);

							if(SaveToDatabase(person, false, false, false, false)) {
								ea.Success = true;
								Utilities.WriteLine("Person was updated to database successfully");
							} else {
								Utilities.WriteLine("Person was NOT! updated to database successfully");
							}
						}
					} else {
						// Counters are copied onto the new person before saving, so the counters
						// that were just fetched replace the totals in the downloaded data.
						if(counters != null && newPerson != null) {
							transferCounters(ref newPerson, counters);
						}

						// The new person is saved with image clearing, content and organizations
						// on and devices off. NewCount is 1 because a single person record is
						// involved.
						if (SaveToDatabase(newPerson, true, false, true, true)) {
							ea.NewCount = 1;
							ea.Success = true;
							Utilities.WriteLine("Person was updated to database successfully");
						} else {
							Utilities.WriteLine("Person was NOT! updated to database successfully");
						}
					}

					UpdatePersonFinished(null, ea);
					UpdateFinished(null, ea);

					isUpdatingPerson = false;
				});
			} catch (Exception e) {
				Utilities.WriteLine("UpdatePerson exception {0}", e.Message);

				ea.Success = false;
				UpdatePersonFinished(null, ea);
				UpdateFinished(null, ea);

				isUpdatingPerson = false;
			}
		}

		/// <summary>
		/// Saves changed organizations and moves LastUpdatedOrganizations forward. It then requests
		/// destinations for each changed organization. The callback is an async lambda, so the
		/// Finished events are raised only after every destination request has finished.
		/// </summary>
		public static void UpdateOrganizations() {
			Utilities.WriteLine("UpdateManager: Updating organization data");

			isUpdatingOrganizations = true;
			UpdateFinishedEventArgs ea = new UpdateFinishedEventArgs(UpdateType.Organizations, false, 0, null);
			UpdateOrganizationsStarted(null, ea);
			UpdateStarted(null, ea);

			try {
				DateTime lastUpdated = Utilities.LoginInfo.LastUpdatedOrganizations;
				Utilities.WriteLine("UpdateManager: Downloading organization changes since " + lastUpdated);
				
				SAL.PersonParser personParser = new SAL.PersonParser();
				personParser.GetOrganizations(lastUpdated, async () => {
					OrganizationList organizationList = personParser.Organizations;
					if (organizationList == null || organizationList.Organizations == null || organizationList.Organizations.Count == 0) {
						// A parser exception only changes the log text. Either way, no
						// organizations were received and no destinations are requested.
						if(personParser.Exception == null)
							Utilities.WriteLine("UpdateManager: No organization data downloaded, skipping");
						else
							Utilities.WriteLine("UpdateManager: No organization data downloaded, exception: {0}", personParser.Exception.Message);
					} else {
						Utilities.WriteLine("UpdateManager: Found " + organizationList.Organizations.Count + " new organizations");
						if (SaveToDatabase(organizationList.Organizations)) {
							ea.NewCount = organizationList.Organizations.Count;
							ea.Success = true;
							ea.AffectedIdentifiers = organizationList.Organizations.Select(i => i.Identifier).ToList();

							Utilities.LoginInfo.LastUpdatedOrganizations = organizationList.ServerTime;
							DAL.DataManager.SaveLoginInfo(Utilities.LoginInfo);
						}

						// The since-point is read once so every organization in this list is asked
						// for changes since the same moment. It is advanced only after the loop
						// completes. An exception part way through leaves it unchanged, and the
						// next run asks again for all organizations.
						DateTime dateTime = Utilities.LoginInfo.LastUpdatedDestinations;

						try {
							foreach (Organization organization in organizationList.Organizations) {
								DestinationList destinationList = await personParser.GetDestinations(dateTime, organization.Id);
								if (destinationList == null || destinationList.Destinations == null || destinationList.Destinations.Count == 0) {
									Utilities.WriteLine("UpdateManager: No destination data downloaded for " + organization.Id + ", skipping");
								} else {
									Utilities.WriteLine("UpdateManager: Found " + destinationList.Destinations.Count + " new destinations for " + organization.Id);
									// The destination overload returns nothing and logs its own
									// errors. A failed destination save does not stop the loop or
									// change ea.Success.
									SaveToDatabase(destinationList.Destinations, organization.Id);
								}
							}

							Utilities.LoginInfo.LastUpdatedDestinations = organizationList.ServerTime;
							DAL.DataManager.SaveLoginInfo(Utilities.LoginInfo);
						} catch (Exception e) {
							Utilities.WriteLine("UpdateManager: Failed to update destinations exception {0}", e.Message);
						}
					}
					UpdateOrganizationsFinished(null, ea);
					UpdateFinished(null, ea);

					isUpdatingOrganizations = false;
				});
			} catch (Exception) {
				ea.Success = false;
				UpdateOrganizationsFinished(null, ea);
				UpdateFinished(null, ea);

				isUpdatingOrganizations = false;
			}
		}

		/// <summary>
		/// Unlike the other updates, this saves the given device locally first and then uploads it.
		/// Success reflects only the server response. device must not be null, because AcceptsPush
		/// is read before the try block.
		/// </summary>
		public static void UpdateDevice(Device device) {
			Utilities.WriteLine("UpdateManager: Updating device data");
			if(device.AcceptsPush) {
				Utilities.WriteLine("Push is enabled");
			}

			isUpdatingDevice = true;
			UpdateFinishedEventArgs ea = new UpdateFinishedEventArgs(UpdateType.Device, false, 0, null);
			UpdateDeviceStarted(null, ea);
			UpdateStarted(null, ea);

			try {
				// If the local save fails, the Finished events report failure and the method
				// returns without contacting the server.
				if (SaveToDatabase(device)) {
					Utilities.WriteLine("UpdateManager: Device saved.");
				} else {
					ea.Success = false;
					UpdateDeviceFinished(null, ea);
					UpdateFinished(null, ea);

					isUpdatingDevice = false;
					Utilities.WriteLine("UpdateManager: Failed to save device. ");
					return;
				}

				SAL.PersonParser personParser = new SAL.PersonParser();
				personParser.UpdateDevice(device, () => {
					Response res = personParser.Response;

					// A missing response and a failed response are both treated as failures. The
					// logged text is the response's Description, or a fixed message when there is
					// no response.
					if (res != null && res.Success) {
						ea.Success = true;
					} else {
						Utilities.WriteLine("UpdateManager: Failed to update device: {0} ", res == null ? "Unknown message" : res.Description);
					}

					UpdateDeviceFinished(null, ea);
					UpdateFinished(null, ea);

					isUpdatingDevice = false;
				});
			} catch (Exception) {
				ea.Success = false;
				UpdateDeviceFinished(null, ea);
				UpdateFinished(null, ea);

				isUpdatingDevice = false;
			}
		}

		/// <summary>
		/// Follows the plain delta pattern: download countries changed since LastUpdatedCountries,
		/// save them, and only after a successful save move the sync point to the server time the
		/// list carries.
		/// </summary>
		public static void UpdateCountries() {
			Utilities.WriteLine("UpdateManager: Updating countries");

			isUpdatingCountries = true;
			UpdateFinishedEventArgs ea = new UpdateFinishedEventArgs(UpdateType.Countries, false, 0, null);
			UpdateCountriesStarted(null, ea);
			UpdateStarted(null, ea);

			try {
				DateTime lastUpdated = Utilities.LoginInfo.LastUpdatedCountries;
				Utilities.WriteLine("UpdateManager: Downloading country changes since " + lastUpdated);

				SAL.StoreParser storeParser = new SAL.StoreParser();
				storeParser.GetCountries(lastUpdated, () => {
					CountryList countryList = storeParser.Countries;
					if (countryList == null || countryList.Countries == null || countryList.Countries.Count == 0) {
						Utilities.WriteLine("UpdateManager: No country data downloaded, skipping");
					} else {
						Utilities.WriteLine("UpdateManager: Found " + countryList.Countries.Count + " new countries");
						// If the save fails, LastUpdatedCountries keeps its old value, so the next
						// call asks for the same changes again.
						if (SaveToDatabase(countryList.Countries)) {
							ea.NewCount = countryList.Countries.Count;
							ea.Success = true;
							ea.AffectedIdentifiers = countryList.Countries.Select(i => i.Identifier).ToList();

							Utilities.LoginInfo.LastUpdatedCountries = countryList.ServerTime;
							DAL.DataManager.SaveLoginInfo(Utilities.LoginInfo);
						}
					}
					UpdateCountriesFinished(null, ea);
					UpdateFinished(null, ea);

					isUpdatingCountries = false;
				});
			} catch (Exception) {
				ea.Success = false;
				UpdateCountriesFinished(null, ea);
				UpdateFinished(null, ea);

				isUpdatingCountries = false;
			}
		}

		/// <summary>
		/// Works like UpdateReceipts but without any filtering step. A page fetch runs when the
		/// server's StoreCount exceeds the stored count and StoreOffset has reached it. Otherwise
		/// stores changed since LastUpdatedStores are fetched. The callback also stores the
		/// server's total on the person.
		/// </summary>
		public static void UpdateStores() {
			Person person = DAL.DataManager.GetPerson();
			int dbStoreCount = DAL.DataManager.GetStoreCount();
			Utilities.WriteLine("UpdateManager: Updating store data");

			isUpdatingStores = true;
			bool shouldUpdateLastUpdate = true;
			UpdateFinishedEventArgs ea = new UpdateFinishedEventArgs(UpdateType.Stores, false, 0, null);
			UpdateStoresStarted(null, ea);
			UpdateStarted(null, ea);

			try {
				SAL.StoreParser storeParser = new SAL.StoreParser();
				Action getStoresCompletedAction = () => {
					StoreList storeList = storeParser.Stores;
					if (storeList != null) {
						// Only the total is copied here, since no new-store count is tracked. The
						// person is saved whenever a list object arrives, even with no stores in
						// it.
						if(person != null) {
							person.StoreCount = storeList.TotalCount;
							DAL.DataManager.SavePerson(person, false, false, false, false);

						}
					}
					if (storeList == null || storeList.Stores == null || storeList.Stores.Count == 0) {
						Utilities.WriteLine("UpdateManager: No store data downloaded, skipping");
					} else {
						Utilities.WriteLine("UpdateManager: Found " + storeList.Stores.Count + " new stores");
						if (SaveToDatabase(storeList.Stores)) {
							Utilities.WriteLine("UpdateManager: Saved " + storeList.Stores.Count + " stores");
							ea.Success = true;
							ea.NewCount = storeList.Stores.Count;
							ea.AffectedIdentifiers = storeList.Stores.Select(i => i.Identifier).ToList();

							if(shouldUpdateLastUpdate) {
								Utilities.LoginInfo.LastUpdatedStores = storeList.ServerTime;
							}
							DAL.DataManager.SaveLoginInfo(Utilities.LoginInfo);
						}
					}
					UpdateStoresFinished(null, ea);
					UpdateFinished(null, ea);

					isUpdatingStores = false;
				};

				// Example: 30 stored, StoreOffset 30 and a server count of 80. The page request
				// passes the stored count, 30, as its size and 30 as its offset.
				if(person != null && Utilities.StoreOffset >= dbStoreCount && person.StoreCount > dbStoreCount) {
					// A page fetch into a non-empty store, or at a nonzero offset, must not move
					// LastUpdatedStores.
					if(dbStoreCount > 0 || Utilities.StoreOffset > 0) {
						shouldUpdateLastUpdate = false;
					}
					Utilities.WriteLine("offset: " + Utilities.StoreOffset + " storeCount: " + dbStoreCount + " person.storeCount: " + person.StoreCount);
					Utilities.WriteLine("UpdateManager: Updating store data");
					// An offset above the stored count is clamped down to it and written back to
					// Utilities.StoreOffset.
					if(Utilities.StoreOffset > dbStoreCount) {
						Utilities.StoreOffset = dbStoreCount;
					}
					Utilities.WriteLine("UpdateManager: GetStores max: " + dbStoreCount + " offset: " + Utilities.StoreOffset);
					storeParser.GetStores(dbStoreCount, Utilities.StoreOffset,  getStoresCompletedAction);
				} else {
					Utilities.WriteLine("UpdateManager: Downloading store changes since " + Utilities.LoginInfo.LastUpdatedStores);
					storeParser.GetStores(Utilities.LoginInfo.LastUpdatedStores, getStoresCompletedAction);
				}
			} catch (Exception) {
				ea.Success = false;
				UpdateStoresFinished(null, ea);
				UpdateFinished(null, ea);

				isUpdatingStores = false;
			}
		}

		/// <summary>
		/// Plain delta pattern for expense records since LastUpdatedExpenses. The sync point moves
		/// forward only when the save succeeds.
		/// </summary>
		public static void UpdateExpenses() {
			Utilities.WriteLine("UpdateManager: Updating expense data");

			isUpdatingExpenses = true;
			UpdateFinishedEventArgs ea = new UpdateFinishedEventArgs(UpdateType.Expenses, false, 0, null);
			UpdateExpensesStarted(null, ea);
			UpdateStarted(null, ea);

			try {
				DateTime lastUpdated = Utilities.LoginInfo.LastUpdatedExpenses;
				Utilities.WriteLine("UpdateManager: Downloading expense changes since " + lastUpdated);

				SAL.ExpenseParser expenseParser = new SAL.ExpenseParser();
				expenseParser.GetExpenses(lastUpdated, () => {
					ExpenseRecordList expenseRecordList = expenseParser.ExpenseRecords;
					if (expenseRecordList == null || expenseRecordList.ExpenseRecords == null || expenseRecordList.ExpenseRecords.Count == 0) {
						Utilities.WriteLine("UpdateManager: No expense data downloaded, skipping");
					} else {
						Utilities.WriteLine("UpdateManager: Found " + expenseRecordList.ExpenseRecords.Count + " new expense records");
						if (SaveToDatabase(expenseRecordList.ExpenseRecords)) {
							ea.Success = true;
							ea.NewCount = expenseRecordList.ExpenseRecords.Count;
							ea.AffectedIdentifiers = expenseRecordList.ExpenseRecords.Select(i => i.Identifier).ToList();

							Utilities.LoginInfo.LastUpdatedExpenses = expenseRecordList.ServerTime;
							DAL.DataManager.SaveLoginInfo(Utilities.LoginInfo);
						}
					}
					UpdateExpensesFinished(null, ea);
					UpdateFinished(null, ea);

					isUpdatingExpenses = false;
				}, 500);
			} catch (Exception) {
				ea.Success = false;
				UpdateExpensesFinished(null, ea);
				UpdateFinished(null, ea);

				isUpdatingExpenses = false;
			}
		}

		/// <summary>
		/// Plain delta pattern for expense reports since LastUpdatedExpenseReports. Each Finished
		/// path clears isUpdatingExpenseReports.
		/// </summary>
		public static void UpdateExpenseReports() {
			Utilities.WriteLine("UpdateManager: Updating expense report data");

			isUpdatingExpenseReports = true;
			UpdateFinishedEventArgs ea = new UpdateFinishedEventArgs(UpdateType.ExpenseReports, false, 0, null);
			UpdateExpenseReportsStarted(null, ea);
			UpdateStarted(null, ea);

			try {
				DateTime lastUpdated = Utilities.LoginInfo.LastUpdatedExpenseReports;
				Utilities.WriteLine("UpdateManager: Downloading expense report changes since " + lastUpdated);

				SAL.ExpenseParser expenseParser = new SAL.ExpenseParser();
				expenseParser.GetExpenseReports(lastUpdated, () => {
					ExpenseReportList expenseReportList = expenseParser.ExpenseReports;
					if (expenseReportList == null || expenseReportList.ExpenseReports == null || expenseReportList.ExpenseReports.Count == 0) {
						Utilities.WriteLine("UpdateManager: No expense report data downloaded, skipping");
					} else {
						Utilities.WriteLine("UpdateManager: Found " + expenseReportList.ExpenseReports.Count + " new expense reports");
						if (SaveToDatabase(expenseReportList.ExpenseReports)) {
							ea.Success = true;
							ea.NewCount = expenseReportList.ExpenseReports.Count;
							ea.AffectedIdentifiers = expenseReportList.ExpenseReports.Select(i => i.Identifier).ToList();

							Utilities.LoginInfo.LastUpdatedExpenseReports = expenseReportList.ServerTime;
							DAL.DataManager.SaveLoginInfo(Utilities.LoginInfo);
						}
					}
					UpdateExpenseReportsFinished(null, ea);
					UpdateFinished(null, ea);

					isUpdatingExpenseReports = false;
				});
			} catch (Exception) {
				ea.Success = false;
				UpdateExpenseReportsFinished(null, ea);
				UpdateFinished(null, ea);

				isUpdatingExpenseReports = false;
			}
		}

		/// <summary>
		/// Same two-mode scheme as receipts, with no filtering. A page fetch of OfferFetchMoreCount
		/// offers sorted by creation date descending runs when the server count exceeds the stored
		/// count and OfferOffset has reached it. Otherwise changes since LastUpdatedOffers are
		/// fetched.
		/// </summary>
		public static void UpdateOffers() {
			Person person = DAL.DataManager.GetPerson();
			int dbOfferCount = DAL.DataManager.GetOfferCount();
			Utilities.WriteLine("UpdateManager: Updating offer data");

			isUpdatingOffers = true;
			bool shouldUpdateLastUpdate = true;
			UpdateFinishedEventArgs ea = new UpdateFinishedEventArgs(UpdateType.Offers, false, 0, null);
			UpdateOffersStarted(null, ea);
			UpdateStarted(null, ea);

			try {
				SAL.OfferParser offerParser = new SAL.OfferParser();

				Action getOffersCompletedAction = () => {
					OfferList offerList = offerParser.Offers;
					// The server's total and new offer counts are saved on the snapshot person
					// even when no offers arrived.
					if (offerList != null && person != null) {
						person.OfferCount = offerList.TotalCount;
						person.NewOfferCount = offerList.NewCount;
						DAL.DataManager.SavePerson(person, false, false, false, false);
					}
					if (offerList == null || offerList.Offers == null || offerList.Offers.Count == 0) {
						Utilities.WriteLine("UpdateManager: No offer data downloaded, skipping");
					} else {
						Utilities.WriteLine("UpdateManager: Found " + offerList.Offers.Count + " new offers");
						if (SaveToDatabase(offerList.Offers)) {
							Utilities.WriteLine("UpdateManager: Saved " + offerList.Offers.Count + " offers");
							ea.Success = true;
							ea.NewCount = offerList.Offers.Count;
							ea.AffectedIdentifiers = offerList.Offers.Select(i => i.Identifier).ToList();

							// Only the first full load or a delta fetch moves LastUpdatedOffers. A
							// later page leaves it alone, so changes made between delta syncs are
							// still covered next time.
							if(shouldUpdateLastUpdate) {
								Utilities.LoginInfo.LastUpdatedOffers = offerList.ServerTime;
							}
							DAL.DataManager.SaveLoginInfo(Utilities.LoginInfo);
						}
					}
					UpdateOffersFinished(null, ea);
					UpdateFinished(null, ea);

					isUpdatingOffers = false;
				};

				// Example: 20 stored, OfferOffset 25 and a server count of 50. This takes the page
				// branch, the offset is clamped to 20, and shouldUpdateLastUpdate becomes false.
				if (person != null && Utilities.OfferOffset >= dbOfferCount && person.OfferCount > dbOfferCount) {
					if(dbOfferCount > 0 || Utilities.OfferOffset > 0) {
						shouldUpdateLastUpdate = false;
					}
					Utilities.WriteLine("offset: " + Utilities.OfferOffset + " offerCount: " + dbOfferCount + " person.offerCount: " + person.OfferCount);
					Utilities.WriteLine("UpdateManager: Updating offer data");
					if(Utilities.OfferOffset > dbOfferCount) {
						Utilities.OfferOffset = dbOfferCount;
					}
					Utilities.WriteLine("UpdateManager: GetOffers max: " + Utilities.OfferFetchMoreCount + " offset: " + Utilities.OfferOffset);
					offerParser.GetOffers(Utilities.OfferFetchMoreCount, Utilities.OfferOffset, SAL.OfferParser.SortParameter.CREATED, SAL.OfferParser.SortOrder.DESCENDING, DateTime.MinValue, getOffersCompletedAction);
				} else {
					DateTime lastUpdated = Utilities.LoginInfo.LastUpdatedOffers;
					Utilities.WriteLine("UpdateManager: Downloading offer changes since " + lastUpdated);
					offerParser.GetOffers(lastUpdated, getOffersCompletedAction);
				}
			} catch (Exception) {
				ea.Success = false;
				UpdateOffersFinished(null, ea);
				UpdateFinished(null, ea);

				isUpdatingOffers = false;
			}
		}

		/// <summary>
		/// Same paging and delta scheme as offers, applied to notifications. The server's total and
		/// new counts are copied onto the person snapshot read at the start.
		/// </summary>
		public static void UpdateNotifications() {
			Person person = DAL.DataManager.GetPerson();
			bool shouldUpdateLastUpdate = true;
			int dbNotificationCount = DAL.DataManager.GetNotificationCount();
			Utilities.WriteLine("UpdateManager: Updating notification data");

			isUpdatingNotifications = true;
			UpdateFinishedEventArgs ea = new UpdateFinishedEventArgs(UpdateType.Notifications, false, 0, null);
			UpdateNotificationsStarted(null, ea);
			UpdateStarted(null, ea);

			try {
				SAL.NotificationParser notificationParser = new SAL.NotificationParser();
				Action getNotificationsCompletedAction = () => {
					NotificationList notificationList = notificationParser.Notifications;
					if (notificationList != null && person != null) {
						person.NotificationCount = notificationList.TotalCount;
						person.NewNotificationCount = notificationList.NewCount;
						DAL.DataManager.SavePerson(person, false, false, false, false);
					}
					if (notificationList == null || notificationList.Notifications == null || notificationList.Notifications.Count == 0) {
						Utilities.WriteLine("UpdateManager: No notification data downloaded, skipping");
					} else {
						Utilities.WriteLine("UpdateManager: Found " + notificationList.Notifications.Count + " new notifications");
						if (SaveToDatabase(notificationList.Notifications)) {
							Utilities.WriteLine("UpdateManager: Saved " + notificationList.Notifications.Count + " notifications");
							ea.Success = true;
							ea.NewCount = notificationList.Notifications.Count;
							ea.AffectedIdentifiers = notificationList.Notifications.Select(i => i.Identifier).ToList();

							if(shouldUpdateLastUpdate) {
								Utilities.LoginInfo.LastUpdatedNotifications = notificationList.ServerTime;
							}
							DAL.DataManager.SaveLoginInfo(Utilities.LoginInfo);
						}
					}
					UpdateNotificationsFinished(null, ea);
					UpdateFinished(null, ea);

					isUpdatingNotifications = false;
				};

				// With no stored person the page branch cannot run, so the delta fetch since
				// LastUpdatedNotifications is used.
				if (person != null && Utilities.NotificationOffset >= dbNotificationCount && person.NotificationCount > dbNotificationCount) {
					if(dbNotificationCount > 0 || Utilities.NotificationOffset > 0) {
						shouldUpdateLastUpdate = false;
					}
					Utilities.WriteLine("offset: " + Utilities.NotificationOffset + " notificationCount: " + dbNotificationCount + " person.notificationCount: " + person.NotificationCount);
					Utilities.WriteLine("UpdateManager: Updating notification data");
					// The offset is clamped to the stored count so that the page starts right
					// after the notifications already held.
					if(Utilities.NotificationOffset > dbNotificationCount) {
						Utilities.NotificationOffset = dbNotificationCount;
					}
					Utilities.WriteLine("UpdateManager: GetNotifications max: " + Utilities.NotificationFetchMoreCount + " offset: " + Utilities.NotificationOffset);
					notificationParser.GetNotifications(Utilities.NotificationFetchMoreCount, Utilities.NotificationOffset, SAL.NotificationParser.SortParameter.CREATED, SAL.NotificationParser.SortOrder.DESCENDING, DateTime.MinValue, getNotificationsCompletedAction);
				} else {
					DateTime lastUpdated = Utilities.LoginInfo.LastUpdatedNotifications;
					Utilities.WriteLine("UpdateManager: Downloading notification changes since " + lastUpdated);
					notificationParser.GetNotifications(lastUpdated, getNotificationsCompletedAction);
				}
			} catch (Exception) {
				ea.Success = false;
				UpdateNotificationsFinished(null, ea);
				UpdateFinished(null, ea);

				isUpdatingNotifications = false;
			}
		}

		/// <summary>
		/// Plain delta pattern, but the unit is the tag group. NewCount and AffectedIdentifiers
		/// describe groups, not single tags.
		/// </summary>
		public static void UpdateTags() {
			Utilities.WriteLine("UpdateManager: Updating tag data");

			isUpdatingTags = true;
			UpdateFinishedEventArgs ea = new UpdateFinishedEventArgs(UpdateType.Tags, false, 0, null);
			UpdateTagsStarted(null, ea);
			UpdateStarted(null, ea);

			try {
				DateTime lastUpdated = Utilities.LoginInfo.LastUpdatedTags;
				Utilities.WriteLine("UpdateManager: Downloading tag changes since " + lastUpdated);

				SAL.PersonParser personParser = new SAL.PersonParser();
				personParser.GetTags(lastUpdated, () => {
					TagList tagList = personParser.TagList;
					if (tagList == null || tagList.Groups == null || tagList.Groups.Count == 0) {
						Utilities.WriteLine("UpdateManager: No tag group data downloaded, skipping");
					} else {
						Utilities.WriteLine("UpdateManager: Found " + tagList.Groups.Count + " new tag groups");
						if (SaveToDatabase(tagList.Groups)) {
							ea.NewCount = tagList.Groups.Count;
							ea.Success = true;
							ea.AffectedIdentifiers = tagList.Groups.Select(i => i.Identifier).ToList();

							Utilities.LoginInfo.LastUpdatedTags = tagList.ServerTime;
							DAL.DataManager.SaveLoginInfo(Utilities.LoginInfo);
						}
					}
					UpdateTagsFinished(null, ea);
					UpdateFinished(null, ea);

					isUpdatingTags = false;
				});
			} catch (Exception) {
				ea.Success = false;
				UpdateTagsFinished(null, ea);
				UpdateFinished(null, ea);

				isUpdatingTags = false;
			}
		}

		/// <summary>
		/// Plain delta pattern for card transactions since LastUpdatedCardTransactions.
		/// </summary>
		public static void UpdateCardTransactions() {
			Utilities.WriteLine("UpdateManager: Updating card transactions data");

			isUpdatingCardTransactions = true;
			UpdateFinishedEventArgs ea = new UpdateFinishedEventArgs(UpdateType.CardTransactions, false, 0, null);
			UpdateCardTransactionsStarted(null, ea);
			UpdateStarted(null, ea);

			try {
				DateTime lastUpdated = Utilities.LoginInfo.LastUpdatedCardTransactions;
				Utilities.WriteLine("UpdateManager: Downloading card transaction changes since " + lastUpdated);

				SAL.CardTransactionParser cardTransactionParser = new SAL.CardTransactionParser();
				cardTransactionParser.GetCardTransactions(lastUpdated, () => {
					CardTransactionList cardTransactionList = cardTransactionParser.CardTransactions;
					if (cardTransactionList == null || cardTransactionList.CardTransactions == null || cardTransactionList.CardTransactions.Count == 0) {
						Utilities.WriteLine("UpdateManager: No card transaction data downloaded, skipping");
					} else {
						Utilities.WriteLine("UpdateManager: Found " + cardTransactionList.CardTransactions.Count + " new card transactions");
						if (SaveToDatabase(cardTransactionList.CardTransactions)) {
							ea.Success = true;
							ea.NewCount = cardTransactionList.CardTransactions.Count;
							ea.AffectedIdentifiers = cardTransactionList.CardTransactions.Select(i => i.Identifier).ToList();

							Utilities.LoginInfo.LastUpdatedCardTransactions = cardTransactionList.ServerTime;
							DAL.DataManager.SaveLoginInfo(Utilities.LoginInfo);
						}
					}
					UpdateCardTransactionsFinished(null, ea);
					UpdateFinished(null, ea);

					isUpdatingCardTransactions = false;
				});
			} catch (Exception) {
				ea.Success = false;
				UpdateCardTransactionsFinished(null, ea);
				UpdateFinished(null, ea);

				isUpdatingCardTransactions = false;
			}
		}

		/// <summary>
		/// Chains two requests. The first fetches script lists since
		/// LastUpdatedCustomFieldScriptLists, and only inside its callback is the second started,
		/// which fetches scripts using a stored checksum instead of a time. The Finished events
		/// come only from the inner callback, so listeners hear back once both requests are done.
		/// </summary>
		public static void UpdateCustomFieldScripts() {
			Utilities.WriteLine("UpdateManager: Updating custom field scripts");

			isUpdatingCustomFieldScrips = true;
			UpdateFinishedEventArgs ea = new UpdateFinishedEventArgs(UpdateType.CustomFieldScripts, false, 0, null);
			UpdateCustomFieldScriptsStarted(null, ea);
			UpdateStarted(null, ea);

			try {
				Utilities.WriteLine("UpdateManager: Downloading custom field scripts changes since " + Utilities.LoginInfo.LastUpdatedCustomFieldScriptChecksum);

				SAL.CustomFieldScriptParser parser = new SAL.CustomFieldScriptParser();

				parser.GetCustomFieldScriptLists(Utilities.LoginInfo.LastUpdatedCustomFieldScriptLists,() => {
					CustomFieldScriptListResourceList scriptListResourceList = parser.CustomFieldScriptListResources;
					
					if(scriptListResourceList != null) {
						// The list sync point changes only in memory here. It reaches storage when
						// a later SaveLoginInfo stores Utilities.LoginInfo, such as the one after
						// a successful script save.
						if(SaveToDatabase(scriptListResourceList)) {
							Utilities.LoginInfo.LastUpdatedCustomFieldScriptLists = scriptListResourceList.ServerTime;
						}
					}

					parser.GetCustomFieldScripts(Utilities.LoginInfo.LastUpdatedCustomFieldScriptChecksum, () => {
						CustomFieldScriptList scriptList = parser.CustomFieldScripts;
						// Nothing is treated as downloaded unless the first script carries a
						// ScriptPackage, because its checksum becomes the next request's marker.
						if (scriptList == null || scriptList.CustomFieldScripts == null || scriptList.CustomFieldScripts.Count == 0 || scriptList.CustomFieldScripts[0].ScriptPackage == null) {
							Utilities.WriteLine("UpdateManager: No custom field scripts downloaded, skipping");
						} else {
							Utilities.WriteLine("UpdateManager: Found " + scriptList.CustomFieldScripts.Count + " new custom field scripts");
							if (SaveToDatabase(scriptList.CustomFieldScripts)) {
								ea.Success = true;
								ea.NewCount = scriptList.CustomFieldScripts.Count;
								ea.AffectedIdentifiers = scriptList.CustomFieldScripts.Select(i => i.Identifier).ToList();

								// The next request is keyed to the first script's UpdateChecksum,
								// not to a server time.
								Utilities.LoginInfo.LastUpdatedCustomFieldScriptChecksum = scriptList.CustomFieldScripts[0].UpdateChecksum;
								DAL.DataManager.SaveLoginInfo(Utilities.LoginInfo);
							}
						}
						UpdateCustomFieldScriptsFinished(null, ea);
						UpdateFinished(null, ea);

						isUpdatingCustomFieldScrips = false;
					});
				});
			} catch (Exception) {
				ea.Success = false;
				UpdateCustomFieldScriptsFinished(null, ea);
				UpdateFinished(null, ea);

				isUpdatingCustomFieldScrips = false;
			}
		}

		/// <summary>
		/// Fetches the client application record and stores it inside LoginInfo rather than in a
		/// table of its own.
		/// </summary>
		public static void UpdateClientApplication() {
			Utilities.WriteLine("UpdateManager: Updating client application data");

			isUpdatingClientApplication = true;
			UpdateFinishedEventArgs ea = new UpdateFinishedEventArgs(UpdateType.ClientApplication, false, 0, null);
			UpdateClientApplicationStarted(null, ea);
			UpdateStarted(null, ea);

			try {
				Utilities.WriteLine("UpdateManager: Downloading client application data changes since " + Utilities.LoginInfo.LastUpdatedCustomFieldScriptChecksum);

				SAL.ClientApplicationParser parser = new SAL.ClientApplicationParser();
				// Until a client application is stored, MinValue is used so the first call asks
				// for the full record.
				DateTime lastUpdatedCheck = DateTime.MinValue;

				if(Utilities.LoginInfo.ClientApplication != null) {
					lastUpdatedCheck = Utilities.LoginInfo.LastUpdatedClientApplication;
				}

				parser.GetClientApplication(lastUpdatedCheck,() => {
					ClientApplication clientApp = parser.ClientApplication;

					// A record with a non-empty Id counts as new data. SaveToDatabase returns true
					// for any non-null record, so the Finished events are raised in this branch
					// unless saving LoginInfo throws.
					if(clientApp != null && !string.IsNullOrEmpty(clientApp.Id)) {
						if(SaveToDatabase(clientApp)) {
							ea.Success = true;
							ea.NewCount = 1;
							ea.AffectedIdentifiers = new List<int>();
							ea.AffectedIdentifiers.Add(Utilities.LoginInfo.Identifier);

							UpdateClientApplicationFinished(null, ea);
							UpdateFinished(null, ea);
							isUpdatingClientApplication = false;
						}
					} else {
						// An object without an Id still counts as success with NewCount 0, while a
						// null result counts as failure. For example, an empty response object
						// gives Success true and no identifiers.
						ea.Success = clientApp == null ? false : true;
						ea.NewCount = 0;
						ea.AffectedIdentifiers = new List<int>();

						UpdateClientApplicationFinished(null, ea);
						UpdateFinished(null, ea);
						isUpdatingClientApplication = false;
					}
				});
			} catch (Exception) {
				ea.Success = false;
				UpdateClientApplicationFinished(null, ea);
				UpdateFinished(null, ea);

				isUpdatingClientApplication = false;
			}
		}

		/// <summary>
		/// Fetches optional service licenses since LastUpdatedOptionalServicesLicenses. The
		/// callback saves them when both the license groups and the categories are present.
		/// </summary>
		public static void UpdateOptinalServicesLicenses() {
			Utilities.WriteLine("UpdateManager: Updating OptionalServicesLicenses data");

			isUpdateingOptionalServicesLicenses = true;
			UpdateFinishedEventArgs ea = new UpdateFinishedEventArgs(UpdateType.OptionalServicesLicenses, false, 0, null);
			UpdateOptionalServicesLicensesStarted(null, ea);
			UpdateStarted(null, ea);

			try {
				DateTime lastUpdated = Utilities.LoginInfo.LastUpdatedOptionalServicesLicenses;
				Utilities.WriteLine("UpdateManager: Downloading OptionalServices changes since " + lastUpdated);

				SAL.OptionalserviceslicensesParser optionalServicesLicensesParser = new SAL.OptionalserviceslicensesParser();
				optionalServicesLicensesParser.GetOptionalserviceslicensesParser(lastUpdated, async () => {
					OptionalServicesLicenses optionalServicesLicenses = optionalServicesLicensesParser.Optionalserviceslicenses;
					// Data missing either collection is skipped. A parser exception, if any, only
					// changes the log text.
					if (optionalServicesLicenses == null || optionalServicesLicenses.OptionalServiceLicenseGroups == null || optionalServicesLicenses.OptionalServicesCategories == null) {
						if(optionalServicesLicensesParser.Exception == null)
							Utilities.WriteLine("UpdateManager: No OptionalServicesLicenses data downloaded, skipping");
						else
							Utilities.WriteLine("UpdateManager: No OptionalServicesLicenses data downloaded, exception: {0}", optionalServicesLicensesParser.Exception.Message);
					} else {
						Utilities.WriteLine("UpdateManager: We got some OptionalServicesLicenses");
						if (SaveToDatabase(optionalServicesLicenses)) {
							ea.NewCount = 1;
							ea.Success = true;

							ea.AffectedIdentifiers = new List<int>();
							ea.AffectedIdentifiers.Add(Utilities.LoginInfo.Identifier);

							// The next since-point comes from this device's clock, unlike the
							// other kinds, which take a server time from the response.
							Utilities.LoginInfo.LastUpdatedOptionalServicesLicenses = DateTime.Now;
							DAL.DataManager.SaveLoginInfo(Utilities.LoginInfo);
						}
					}
					UpdateOptionalServicesLicensesFinished(null, ea);
					UpdateFinished(null, ea);

					isUpdateingOptionalServicesLicenses = false;
				});
			} catch (Exception) {
				ea.Success = false;
				UpdateOptionalServicesLicensesFinished(null, ea);
				UpdateFinished(null, ea);

				isUpdateingOptionalServicesLicenses = false;
			}
		}
		#endregion

		#region Private and protected methods
		/// <summary>
		/// Like the other list overloads below, this returns true for an empty list without writing
		/// anything. It returns false only when something throws inside the try, so a null list
		/// gives false through the caught exception.
		/// </summary>
		private static bool SaveToDatabase(IList<Receipt> receipts) {
			bool success = false;
			try {
				Utilities.WriteLine("UpdateManager: SAVING receipts data to sqlite");
				if (receipts.Count > 0) {
					DAL.DataManager.SaveReceipts(receipts);
				}
				success = true;
			} catch (Exception e) {
				Utilities.WriteLine("UpdateManager: SAVING receipts to sqlite failed: " + e);
			}

			return success;
		}
		/// <summary>
		/// A null person returns true without writing anything. The four options are passed on
		/// unchanged to DataManager.SavePerson.
		/// </summary>
		private static bool SaveToDatabase(Person person, bool clearImages = true, bool saveDevices = true, bool saveContent = true, bool saveOrganizations = true) {
			bool success = false;
			try {
				Utilities.WriteLine("UpdateManager: SAVING new person data to sqlite");
				if(person != null)
				DAL.DataManager.SavePerson(person, clearImages, saveDevices, saveContent, saveOrganizations);
				success = true;
			} catch (Exception e) {
				Utilities.WriteLine("UpdateManager: SAVING person to sqlite failed: " + e);
			}

			return success;
		}

		/// <summary>
		/// Returns false only when the data layer throws. UpdateOrganizations then leaves
		/// LastUpdatedOrganizations unchanged.
		/// </summary>
		private static bool SaveToDatabase(IList<Organization> organizations) {
			bool success = false;
			try {
				Utilities.WriteLine("UpdateManager: SAVING new organization data to sqlite");
				if (organizations.Count > 0) {
					DAL.DataManager.SaveOrganizations(organizations);
				}
				success = true;
			} catch (Exception e) {
				Utilities.WriteLine("UpdateManager: SAVING organizations to sqlite failed: " + e);
			}

			return success;
		}

		private static byte[] GetImage(string url) {
			return null;
		}

		private static void transferCounters(ref Person person, Counters counters) {
			person.ReceiptCount = counters.Receipts.Total;
			person.NewReceiptCount = counters.Receipts.New;
			person.OfferCount = counters.Offers.Total;
			person.NewOfferCount = counters.Offers.New;
			person.NotificationCount = counters.Notifications.Total;
			person.NewNotificationCount = counters.Notifications.New;
			person.TodosCount = counters.Todos.Total;
			person.OrganizationCounters = counters.Todos.OrganizationCounters;
		}

		/// <summary>
		/// A null device returns true without writing anything, so UpdateDevice would go on to the
		/// upload.
		/// </summary>
		private static bool SaveToDatabase(Device device) {
			bool success = false;
			try {
				Utilities.WriteLine("UpdateManager: SAVING new device data to sqlite");
				if (device != null) {
					DAL.DataManager.SaveDevice(device);
				}
				success = true;
			} catch (Exception e) {
				Utilities.WriteLine("UpdateManager: SAVING device to sqlite failed: " + e);
			}

			return success;
		}

		/// <summary>
		/// The list is written only when it holds at least one country. An empty list still gives
		/// true.
		/// </summary>
		private static bool SaveToDatabase(IList<Country> countries) {
			bool success = false;
			try {
				Utilities.WriteLine("UpdateManager: SAVING new country data to sqlite");
				if (countries.Count > 0) {
					DAL.DataManager.SaveCountries(countries);
				}
				success = true;
			} catch (Exception e) {
				Utilities.WriteLine("UpdateManager: SAVING countries to sqlite failed: " + e);
			}

			return success;
		}

		/// <summary>
		/// Returns nothing, so callers cannot tell whether destinations were saved. Errors are only
		/// logged.
		/// </summary>
		private static void SaveToDatabase(IList<Destination> destinations, string organizationId) {
			try {
				Utilities.WriteLine("UpdateManager: SAVING new destination data to sqlite");
				if (destinations.Count > 0) {
					DAL.DataManager.SaveDestinations(destinations, organizationId);
				}
			} catch (Exception e) {
				Utilities.WriteLine("UpdateManager: SAVING destinations to sqlite failed: " + e);
			}
		}

		/// <summary>
		/// Same contract as the other list savers: true unless the data layer throws.
		/// </summary>
		private static bool SaveToDatabase(IList<Store> stores) {
			bool success = false;
			try {
				Utilities.WriteLine("UpdateManager: SAVING new store data to sqlite");
				if (stores.Count > 0) {
					DAL.DataManager.SaveStores(stores);
				}
				success = true;
			} catch (Exception e) {
				Utilities.WriteLine("UpdateManager: SAVING stores to sqlite failed: " + e);
			}

			return success;
		}

		/// <summary>
		/// Same contract: an empty list gives true, and an exception gives false.
		/// </summary>
		private static bool SaveToDatabase(IList<ExpenseRecord> expenseRecords) {
			bool success = false;
			try {
				Utilities.WriteLine("UpdateManager: SAVING new expense data to sqlite");
				if (expenseRecords.Count > 0) {
					DAL.DataManager.SaveExpenseRecords(expenseRecords);
				}
				success = true;
			} catch (Exception e) {
				Utilities.WriteLine("UpdateManager: SAVING expenses to sqlite failed: " + e);
			}

			return success;
		}

		/// <summary>
		/// Same contract as the other list savers, for expense reports.
		/// </summary>
		private static bool SaveToDatabase(IList<ExpenseReport> expenseReports) {
			bool success = false;
			try {
				Utilities.WriteLine("UpdateManager: SAVING new expense report data to sqlite");
				if (expenseReports.Count > 0) {
					DAL.DataManager.SaveExpenseReports(expenseReports);
				}
				success = true;
			} catch (Exception e) {
				Utilities.WriteLine("UpdateManager: SAVING expense reports to sqlite failed: " + e);
			}

			return success;
		}

		/// <summary>
		/// Same contract as the other list savers, for offers.
		/// </summary>
		private static bool SaveToDatabase(IList<Offer> offers) {
			bool success = false;
			try {
				Utilities.WriteLine("UpdateManager: SAVING new offer data to sqlite");
				if (offers.Count > 0) {
					DAL.DataManager.SaveOffers(offers);
				}
				success = true;
			} catch (Exception e) {
				Utilities.WriteLine("UpdateManager: SAVING offers to sqlite failed: " + e);
			}

			return success;
		}

		/// <summary>
		/// Same contract as the other list savers, for notifications.
		/// </summary>
		private static bool SaveToDatabase(IList<Notification> notifications) {
			bool success = false;
			try {
				Utilities.WriteLine("UpdateManager: SAVING new notification data to sqlite");
				if (notifications.Count > 0) {
					DAL.DataManager.SaveNotifications(notifications);
				}
				success = true;
			} catch (Exception e) {
				Utilities.WriteLine("UpdateManager: SAVING notifications to sqlite failed: " + e);
			}

			return success;
		}

		/// <summary>
		/// Same contract as the other list savers, for tag groups.
		/// </summary>
		private static bool SaveToDatabase(IList<TagGroup> tagGroups) {
			bool success = false;
			try {
				Utilities.WriteLine("UpdateManager: SAVING new tag group data to sqlite");
				if (tagGroups.Count > 0) {
					DAL.DataManager.SaveTagGroups(tagGroups);
				}
				success = true;
			} catch (Exception e) {
				Utilities.WriteLine("UpdateManager: SAVING tag groups to sqlite failed: " + e);
			}

			return success;
		}

		/// <summary>
		/// Same contract as the other list savers, for card transactions.
		/// </summary>
		private static bool SaveToDatabase(IList<CardTransaction> cardTransactions) {
			bool success = false;
			try {
				Utilities.WriteLine("UpdateManager: SAVING new card transaction data to sqlite");
				if (cardTransactions.Count > 0) {
					DAL.DataManager.SaveCardTransactions(cardTransactions);
				}
				success = true;
			} catch (Exception e) {
				Utilities.WriteLine("UpdateManager: SAVING card transactions to sqlite failed: " + e);
			}

			return success;
		}

		/// <summary>
		/// Same contract as the other list savers, for custom field scripts.
		/// </summary>
		private static bool SaveToDatabase(IList<CustomFieldScript> customFieldScripts) {
			bool success = false;
			try {
				Utilities.WriteLine("UpdateManager: SAVING new custom field scripts to sqlite");
				if (customFieldScripts.Count > 0) {
					DAL.DataManager.SaveCustomFieldScripts(customFieldScripts);
				}
				success = true;
			} catch (Exception e) {
				Utilities.WriteLine("UpdateManager: SAVING custom fiels scripts to sqlite failed: " + e);
			}

			return success;
		}

		/// <summary>
		/// The result depends only on the script lists part. With no lists the result is true, and
		/// otherwise it is the list save's result. History and presets are written only when their
		/// data string is longer than two characters, so a length of 2 is skipped and 3 is saved.
		/// Those two writes sit outside any try block.
		/// </summary>
		private static bool SaveToDatabase(CustomFieldScriptListResourceList scriptListResourceList) {
			bool success = false;

			if(scriptListResourceList.Lists != null && scriptListResourceList.Lists.Count > 0) {
				if (SaveToDatabase(scriptListResourceList.Lists)) {
					success = true;
				}
			} else {
				success = true;
			}
			if(scriptListResourceList != null) {
				if(scriptListResourceList.History != null && !string.IsNullOrEmpty(scriptListResourceList.History.HistoryData) && scriptListResourceList.History.HistoryData.Length > 2) {
					DAL.DataManager.SaveCustomFieldScriptHistory(scriptListResourceList.History);
				}
				if(scriptListResourceList.Presets != null && !string.IsNullOrEmpty(scriptListResourceList.Presets.PresetsData) && scriptListResourceList.Presets.PresetsData.Length > 2) {
					DAL.DataManager.SaveCustomFieldScriptPresets(scriptListResourceList.Presets);
				}
			}

			return success;
		}

		/// <summary>
		/// Copies the LoginInfo link and any existing client application's Identifier onto the new
		/// object, then saves LoginInfo. Returns true for any non-null input, and a failing
		/// SaveLoginInfo throws to the caller.
		/// </summary>
		private static bool SaveToDatabase(ClientApplication clientApp) {
			bool success = false;
			if(clientApp != null) {
				clientApp.LoginInfoId = Utilities.LoginInfo.Identifier;
				if(Utilities.LoginInfo.ClientApplication != null) {
					clientApp.Identifier = Utilities.LoginInfo.ClientApplication.Identifier;
				}

				Utilities.LoginInfo.ClientApplication = clientApp;
				DAL.DataManager.SaveLoginInfo(Utilities.LoginInfo);
				success = true;
			}
			return success;
		}

		/// <summary>
		/// Same contract as the other list savers, for custom field script lists.
		/// </summary>
		private static bool SaveToDatabase(IList<CustomFieldScriptListResource> customFieldScriptLists) {
			bool success = false;
			try {
				Utilities.WriteLine("UpdateManager: SAVING new custom field script lists to sqlite");
				if (customFieldScriptLists.Count > 0) {
					DAL.DataManager.SaveCustomFieldScriptLists(customFieldScriptLists);
				}
				success = true;
			} catch (Exception e) {
				Utilities.WriteLine("UpdateManager: SAVING custom fiels script lists to sqlite failed: " + e);
			}

			return success;
		}

		/// <summary>
		/// A null argument skips the write and still returns true. Only a thrown exception gives
		/// false.
		/// </summary>
		private static bool SaveToDatabase(OptionalServicesLicenses optionalServicesLicenses) {
			bool success = false;
			try {
				Utilities.WriteLine("UpdateManager: SAVING new OptionalServicesLicenses to sqlite");
				if (optionalServicesLicenses != null) {
					DAL.DataManager.SaveOptionalServiceLicenses(optionalServicesLicenses);
				}
				success = true;
			} catch (Exception e) {
				Utilities.WriteLine("UpdateManager: SAVING new OptionalServicesLicenses to sqlite failed: " + e);
			}

			return success;
		}
		#endregion
    }
}
