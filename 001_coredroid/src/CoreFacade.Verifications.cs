/*
 * Connects expense records and receipts to a shared Jint script engine. Before editing, record
 * data is loaded into the engine; before saving, the record is filled from the engine. The
 * Prepare*Internal methods either reload an existing verification or build a new one with
 * defaults. They also set the organization and category context and, for receipts, attach a card
 * transaction. Every method that touches the engine takes DataManager.Locker first and
 * _jintEngineLocker second, and returns false when the engine is null. The rest covers category
 * changes, localized field names, backend map requests, update/upload callback dispatch, and sort
 * comparers for receipts and stores.
 */
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.DAL;
using com.torrolix.mobile.core.jint;
using com.torrolix.mobile.core.SAL;
using com.torrolix.mobile.resources;
using Jint;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace com.torrolix.mobile.core
{
	public partial class CoreFacade
	{
		/// <summary>
		/// Values are explicit, so NONE (0) is also the default of an uninitialized SearchType.
		/// </summary>
		public enum SearchType : int
		{
			NONE = 0,
			RECEIPTS = 1,
			STORES = 2
		}

        #region Jint engine

		/// <summary>
		/// Pushes the container's data into the engine through JintHelper and returns the helper's
		/// result. If the engine is null, it logs and returns false. It takes the data lock before
		/// the engine lock, the same order every engine method here uses; keep that order when
		/// adding callers to avoid lock-order deadlocks.
		/// </summary>
		public bool LoadFromContainer(object container)
		{
			lock (DataManager.Locker)
			{
				lock (_jintEngineLocker)
				{
					if (_jintEngine != null)
					{
                        return JintHelper.LoadFromContainerObject(_jintEngine, container);
					}
					else
					{
						Utilities.WriteLine("LoadFromContainer failed: Jint enginge is not initialized");
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Loads a card transaction into the engine. Its only caller here is
		/// PrepareReceiptVerificationInternal, which calls it only when a cardTransactionId was
		/// passed, so the transaction may be null if that lookup failed.
		/// </summary>
		bool InitializeReceiptVerification(CardTransaction cardTransaction)
		{
			lock (DataManager.Locker)
			{
				lock (_jintEngineLocker)
				{
					if (_jintEngine != null)
					{
                        return JintHelper.LoadFromCardTransaction(_jintEngine, cardTransaction);
					}
					else
					{
						Utilities.WriteLine("InitializeReceiptVerification failed: Jint enginge is not initialized");
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Opposite direction to LoadFromContainer: JintHelper fills the record from the engine's
		/// current state before it is saved.
		/// </summary>
		bool PrepareReceiptVerificationBeforeSaving(ExpenseRecord receiptVerification)
		{
			lock (DataManager.Locker)
			{
				lock (_jintEngineLocker)
				{
					if (_jintEngine != null)
					{
                        return JintHelper.PopulateContainerObject(_jintEngine, receiptVerification);
					}
					else
					{
						Utilities.WriteLine("PrepareReceiptVerificationBeforeSaving failed: Jint enginge is not initialized");
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Same pattern as the receipt variant; only the log text differs.
		/// </summary>
		bool PreparCarSpecificationBeforeSaving(ExpenseRecord carSpecificationVerification)
		{
			lock (DataManager.Locker)
			{
				lock (_jintEngineLocker)
				{
					if (_jintEngine != null)
					{
                        return JintHelper.PopulateContainerObject(_jintEngine, carSpecificationVerification);
					}
					else
					{
						Utilities.WriteLine("PreparCarSpecificationBeforeSaving failed: Jint enginge is not initialized");
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Same populate-from-engine step, applied to a fuel benefits record.
		/// </summary>
		bool PrepareFuelBenefitsBeforeSaving(ExpenseRecord fuelBenefitsVerification)
		{
			lock (DataManager.Locker)
			{
				lock (_jintEngineLocker)
				{
					if (_jintEngine != null)
					{
                        return JintHelper.PopulateContainerObject(_jintEngine, fuelBenefitsVerification);
					}
					else
					{
						Utilities.WriteLine("PreparFuelBenefitsBeforeSaving failed: Jint enginge is not initialized");
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Normalizes each meal's deduction type, then fills the record from the engine. It returns
		/// false without touching the engine when the record is null or has no CategoryId. If the
		/// category lookup fails, normalization is skipped but the populate still runs.
		/// </summary>
		bool PreparSubsistenceAllowanceBeforeSaving(ExpenseRecord subsistenceAllowanceVerification)
		{
			lock (DataManager.Locker)
			{

				if (subsistenceAllowanceVerification != null && !String.IsNullOrEmpty(subsistenceAllowanceVerification.CategoryId))
				{

					ExpenseCategory expenseCategory = Instance.GetExpenseCategory(subsistenceAllowanceVerification.CategoryId);
					if (expenseCategory != null)
					{

						// A meal "has types" only when its list is non-null and non-empty; an
						// empty list is treated like a missing one.
						bool breakfastDeductionTypesExist = expenseCategory.AllowanceSettings.BreakfastDeductionTypes != null && expenseCategory.AllowanceSettings.BreakfastDeductionTypes.Count > 0;
						bool lunchDeductionTypesExist = expenseCategory.AllowanceSettings.LunchDeductionTypes != null && expenseCategory.AllowanceSettings.LunchDeductionTypes.Count > 0;
						bool dinnerDeductionTypesExist = expenseCategory.AllowanceSettings.DinnerDeductionTypes != null && expenseCategory.AllowanceSettings.DinnerDeductionTypes.Count > 0;

						// For each deduction day, each meal follows the same rule. If the meal is
						// not flagged, its type becomes PAID_YOURSELF. If it is flagged and the
						// category has no types for it, the type becomes FOOD_IN_REPRESENTATION.
						// If it is flagged and types exist, the stored choice is kept.
						foreach (TravelDeduction travelDeduction in subsistenceAllowanceVerification?.TravelExpenseVerification.Deductions)
						{

							// Example: Breakfast true with no breakfast types gives
							// FOOD_IN_REPRESENTATION; Breakfast false gives PAID_YOURSELF whatever
							// the category offers.
							if (travelDeduction.Breakfast)
							{
								if (!breakfastDeductionTypesExist)
								{
									travelDeduction.DeductionTypeBreakfast = TravelDeduction.DeductionType.FOOD_IN_REPRESENTATION.ToString();
								}
							}
							else
							{
								travelDeduction.DeductionTypeBreakfast = TravelDeduction.DeductionType.PAID_YOURSELF.ToString();
							}

							if (travelDeduction.Lunch)
							{
								if (!lunchDeductionTypesExist)
								{
									travelDeduction.DeductionTypeLunch = TravelDeduction.DeductionType.FOOD_IN_REPRESENTATION.ToString();
								}
							}
							else
							{
								travelDeduction.DeductionTypeLunch = TravelDeduction.DeductionType.PAID_YOURSELF.ToString();
							}

							if (travelDeduction.Dinner)
							{
								if (!dinnerDeductionTypesExist)
								{
									travelDeduction.DeductionTypeDinner = TravelDeduction.DeductionType.FOOD_IN_REPRESENTATION.ToString();
								}
							}
							else
							{
								travelDeduction.DeductionTypeDinner = TravelDeduction.DeductionType.PAID_YOURSELF.ToString();
							}
						}
					}

					// The engine lock is taken after normalization, inside the data lock, so the
					// populate sees the normalized types.
					lock (_jintEngineLocker)
					{
						if (_jintEngine != null)
						{
                            return JintHelper.PopulateContainerObject(_jintEngine, subsistenceAllowanceVerification);
						}
						else
						{
							Utilities.WriteLine("PrepareReceiptVerificationBeforeSaving failed: Jint enginge is not initialized");
						}
					}
				}
			}
			return false;
		}

		#endregion

		#region Prepare expense record prior to use

		/// <summary>
		/// For an existing receipt verification: resolves the category from the record, or falls
		/// back to the categoryId argument; sets the context; loads the record into the engine. For
		/// a new one: builds a fresh verification with the purchase date set to now (UTC). Then it
		/// binds a card transaction. The record must not be null; only the public wrapper checks.
		/// </summary>
		bool PrepareReceiptVerificationInternal(ExpenseRecord record, string organizationId = null, string categoryId = null, string cardTransactionId = null)
		{
			bool result = false;
			if (record.ReceiptVerification != null)
			{
				ExpenseCategory category = record.GetExpenseCategory();
				if (category == null && !String.IsNullOrEmpty(categoryId))
				{
					category = Instance.GetExpenseCategory(categoryId);
				}

				// Context is set before the engine load, the same order used in every Prepare
				// path.
				SetOrginsationAndCategoryName(record.OrganizationId, category != null ? category.ClassName() : null, category != null ? category.Id : null);
				result = LoadFromContainer(record);
			}
			else
			{
				// New-record branch: nothing is loaded into the engine, so result stays false
				// unless a card transaction id is given below.
				ClearFieldValues();
				record.Verification = new ReceiptVerification();
				record.ReceiptVerification.PurchaseDate = DateTime.UtcNow;
				if (!String.IsNullOrEmpty(organizationId))
				{
					record.OrganizationId = organizationId;
				}
				// Checked against null only, so an empty id still goes to the lookup. CategoryId
				// is set only when the category resolves; otherwise the context gets a null
				// category.
				if (categoryId != null)
				{
					ExpenseCategory category = Instance.GetExpenseCategory(categoryId);
					if (category != null)
					{
						record.CategoryId = categoryId;
					}
					Instance.SetOrginsationAndCategoryName(record != null ? record.OrganizationId : null, category != null ? category.ClassName() : null, category != null ? category.Id : null);
				}
				else
				{
					Instance.SetOrginsationAndCategoryName(record != null ? record.OrganizationId : null, null, null);
				}
			}
			//In case a cardTransaction is already sent as part of the expense record
			//we need to prepare the transaction receipt
			if (record.ReceiptVerification.CardTransaction != null)
			{
				// A transaction already on the record wins over cardTransactionId for becoming the
				// current transaction.
				Instance.SetCurrentCardTransaction(record.ReceiptVerification.CardTransaction);
			}
			//Otherwise we see if we have a specific card transaction we want to map the expense record to
			else if (!String.IsNullOrEmpty(cardTransactionId))
			{
				// Stores the lookup result even when it is null; only a found transaction is made
				// current.
				record.ReceiptVerification.CardTransaction = Instance.GetCardTransaction(cardTransactionId);
				if (record.ReceiptVerification.CardTransaction != null)
				{
					Instance.SetCurrentCardTransaction(record.ReceiptVerification.CardTransaction);
				}
			}
			// Any non-empty id replaces result with the engine load of the record's transaction.
			// If the record already had a transaction, that one is loaded, not the one the id
			// names. If the lookup failed, null is passed.
			if (!string.IsNullOrEmpty(cardTransactionId))
			{
				result = InitializeReceiptVerification(record.ReceiptVerification.CardTransaction);
			}
			return result;
		}

		/// <summary>
		/// Works like the receipt version but throws on a null record and never binds a card
		/// transaction. A new car specification gets its class type, a travel date of now (UTC) and
		/// the given distance unit, which defaults to KM.
		/// </summary>
		bool PrepareCarSpecificationVerificationInternal(ExpenseRecord record, string organizationId = null, string categoryId = null, CarSpecificationVerification.DistanceUnitType distanceUnit = CarSpecificationVerification.DistanceUnitType.KM)
		{
			bool result = false;
			if (record == null)
			{
				throw new ArgumentException("Parameter can't be null", "record");
			}

			if (record.CarSpecificationVerification != null)
			{
				ExpenseCategory category = record.GetExpenseCategory();
				if (category == null && !String.IsNullOrEmpty(categoryId))
				{
					category = Instance.GetExpenseCategory(categoryId);
				}

				SetOrginsationAndCategoryName(record.OrganizationId, category != null ? category.ClassName() : null, category != null ? category.Id : null);
				result = LoadFromContainer(record);
			}
			else
			{
				ClearFieldValues();
				record.Verification = new CarSpecificationVerification();
				record.Verification.ClassType = VerificationType.CAR_SPECIFICATION;
				record.CarSpecificationVerification.TravelDate = DateTime.UtcNow;
				record.CarSpecificationVerification.DistanceUnit = distanceUnit;
				if (!String.IsNullOrEmpty(organizationId))
				{
					record.OrganizationId = organizationId;
				}
				if (categoryId != null)
				{
					ExpenseCategory category = Instance.GetExpenseCategory(categoryId);
					if (category != null)
					{
						record.CategoryId = categoryId;
					}
					Instance.SetOrginsationAndCategoryName(record != null ? record.OrganizationId : null, category != null ? category.ClassName() : null, category != null ? category.Id : null);
				}
				else
				{
					Instance.SetOrginsationAndCategoryName(record != null ? record.OrganizationId : null, null, null);
				}
			}
			return result;
		}

		/// <summary>
		/// Only reloads an existing fuel benefits verification into the engine. When the record has
		/// none, nothing is set and false is returned.
		/// </summary>
		bool PrepareFuelBenefitsSpecificationVerificationInternal(ExpenseRecord record, string organizationId = null, string categoryId = null)
		{
			bool result = false;
			if (record == null)
			{
				throw new ArgumentException("Parameter can't be null", "record");
			}

			if (record.FuelBenefitsSpecificationVerification != null)
			{
				ExpenseCategory category = record.GetExpenseCategory();
				if (category == null && !String.IsNullOrEmpty(categoryId))
				{
					category = Instance.GetExpenseCategory(categoryId);
				}

				SetOrginsationAndCategoryName(record.OrganizationId, category != null ? category.ClassName() : null, category != null ? category.Id : null);
				result = LoadFromContainer(record);
            }
            return result;
		}

		/// <summary>
		/// Same shape as the car specification version. A new verification is typed
		/// SUBSISTENCE_ALLOWANCE and dated now (UTC).
		/// </summary>
		bool PreparSubsistenceAllowanceVerificationInternal(ExpenseRecord record, string organizationId = null, string categoryId = null)
		{
			bool result = false;
			if (record == null)
			{
				throw new ArgumentException("Parameter can't be null", "record");
			}

			if (record.TravelExpenseVerification != null)
			{
				ExpenseCategory category = record.GetExpenseCategory();
				if (category == null && !String.IsNullOrEmpty(categoryId))
				{
					category = Instance.GetExpenseCategory(categoryId);
				}
				SetOrginsationAndCategoryName(record.OrganizationId, category != null ? category.ClassName() : null, category != null ? category.Id : null);
				result = LoadFromContainer(record);
			}
			else
			{
				ClearFieldValues();
				record.Verification = new TravelExpenseVerification();
				record.Verification.ClassType = VerificationType.SUBSISTENCE_ALLOWANCE;
				record.TravelExpenseVerification.Date = DateTime.UtcNow;
				if (!String.IsNullOrEmpty(organizationId))
				{
					record.OrganizationId = organizationId;
				}
				if (categoryId != null)
				{
					ExpenseCategory category = Instance.GetExpenseCategory(categoryId);
					if (category != null)
					{
						record.CategoryId = categoryId;
					}
					Instance.SetOrginsationAndCategoryName(record != null ? record.OrganizationId : null, category != null ? category.ClassName() : null, category != null ? category.Id : null);
				}
				else
				{
					Instance.SetOrginsationAndCategoryName(record != null ? record.OrganizationId : null, null, null);
				}
			}
			return result;
		}

		/// <summary>
		/// Public wrappers skip null records and discard the internal bool. The caller gets back
		/// the same instance, now mutated.
		/// </summary>
		public ExpenseRecord PrepareReceiptVerification(ExpenseRecord record, string organizationId = null, string categoryId = null, string cardTransactionId = null)
		{
			if (record != null)
			{
				PrepareReceiptVerificationInternal(record, organizationId, categoryId, cardTransactionId);
			}
			return record;
		}

		public ExpenseRecord PrepareCarSpecificationVerification(ExpenseRecord record, string organizationId = null, string categoryId = null, CarSpecificationVerification.DistanceUnitType distanceUnit = CarSpecificationVerification.DistanceUnitType.KM)
		{
			if (record != null)
			{
				PrepareCarSpecificationVerificationInternal(record, organizationId, categoryId, distanceUnit);
			}
			return record;
		}

		public ExpenseRecord PrepareFuelBenefitsSpecificationVerification(ExpenseRecord record, string organizationId = null, string categoryId = null)
		{
			if (record != null)
			{
				PrepareFuelBenefitsSpecificationVerificationInternal(record, organizationId, categoryId);
			}
			return record;
		}

		public ExpenseRecord PrepareSubsistenceAllowaceVerification(ExpenseRecord record, string organizationId = null, string categoryId = null)
		{
			if (record != null)
			{
				PreparSubsistenceAllowanceVerificationInternal(record, organizationId, categoryId);
			}
			return record;
		}

		/// <summary>
		/// Clears the organization/category context, then loads only receipts with a non-empty Id
		/// into the engine; a new receipt leaves the engine untouched. The load result is ignored.
		/// </summary>
		public void PrepareReceipt(Receipt receipt)
		{
            Instance.SetOrginsationAndCategoryName(null, null, null);
			if (!string.IsNullOrEmpty(receipt.Id))
			{
                LoadFromContainer(receipt);
			}
		}

		/// <summary>
		/// Fills a receipt from the engine before saving; returns false and logs if the engine is
		/// null.
		/// </summary>
		bool PrepareReceiptBeforeSaving(Receipt receipt)
		{
			lock (DataManager.Locker)
			{
				lock (_jintEngineLocker)
				{
					if (_jintEngine != null)
					{
						return JintHelper.PopulateContainerObject(_jintEngine, receipt);
					}
					else
					{
						Utilities.WriteLine("PrepareReceiptBeforeSaving failed: Jint enginge is not initialized");
					}
				}
			}
			return false;
		}

		#endregion

		#region Localized strings

		/// <summary>
		/// CUSTOM fields keep their own Name. Other types look up a resource string keyed by the
		/// enum name, e.g. type X reads GetString("X"), and fall back to Name when that is empty.
		/// Any exception, including a null def, yields "&lt;UNKNOWN&gt;".
		/// </summary>
		public string GetCustomFieldDefinitionName(CustomFieldDefinition def)
		{

			try
			{
				if (def.Type == CustomFieldType.CUSTOM)
				{
					return def.Name;
				}

				string localizedName = StringResourceAccessor.GetString(def.Type.ToString());
				if (!string.IsNullOrEmpty(localizedName))
				{
					return localizedName;
				}
                return def.Name;
			}
			catch
			{
				return "<UNKNOWN>";
			}
		}

		#endregion

		#region Verification specific data

		/// <summary>
		/// Returns null when newCategoryId is empty or equals the current id. Otherwise it switches
		/// the id and repopulates the record. It then marks every existing custom field value for
		/// deletion and reruns receipt preparation under the new category. Last, it applies the
		/// representation rule and returns the new category.
		/// </summary>
		public ExpenseCategory ChangeExpenseCategory(ref ExpenseRecord record, string newCategoryId)
		{
			//Changing the category might change how the receipt is mapped, 
			// so verify specific data is mapped according to the correct rules 
			if (!string.IsNullOrEmpty(newCategoryId))
			{
				// Starts at -1 so a record with no category always counts as a change.
				int cmp = -1;
				if (!String.IsNullOrEmpty(record.CategoryId))
				{
					// Culture-sensitive and case-sensitive comparison; 0 means the same id, so
					// nothing is done.
					cmp = String.Compare(newCategoryId, record.CategoryId);
				}
				if (cmp != 0)
				{
					// The old category must be read before CategoryId is overwritten, because
					// GetExpenseCategory resolves from the record's current id.
					ExpenseCategory oldCategory = record.GetExpenseCategory();
					record.CategoryId = newCategoryId;
					ExpenseCategory newCategory = record.GetExpenseCategory();

                    Instance.PopulateExpenseRecord(record);

					//Only custom fields are mapped in the client, other stuff (merchant) is mapped in PrepareReceiptVerification-function
					IList<string> pendingFieldDeletions = new List<string>();
					//Iterate the list before modifying it so we wont encounter exceptions
					if (record.Verification != null && record.Verification.CustomFieldValues != null)
					{
						foreach (CustomFieldValue val in record.Verification.CustomFieldValues)
						{
							// Values are flagged, not removed, so the list is not changed while it
							// is being enumerated.
							val.Delete = true;
						}
					}
					foreach (string id in pendingFieldDeletions)
					{
						record.Verification.CustomFieldValues.RemoveAll(x => x.FieldDefinitionId == id);
					}

					//Update the mappings
					Instance.PrepareReceiptVerification(record);
					Instance.PopulateExpenseRecord(record);

					//Special business rule for representation, always an custom field mapped here
					if (oldCategory != null && oldCategory.CategoryType == ExpenseCategoryType.REPRESENTATION && newCategory.CategoryType != ExpenseCategoryType.REPRESENTATION)
					{
						if (record.Representation != null && !String.IsNullOrEmpty(record.Representation.Id))
						{
							record.Representation.Delete = true;
						}
						else
						{
							record.Representation = null;
						}
					}
					else if (newCategory.CategoryType == ExpenseCategoryType.REPRESENTATION && record.Representation != null && !String.IsNullOrEmpty(record.Representation.Id))
					{
						record.Representation.Delete = false;
					}
					return newCategory;
				}
			}
			return null;
		}

		#endregion 

		#region General Receipt code

		/// <summary>
		/// Only day-of-year and year reach DataManager, so any two times on the same calendar day
		/// match. currentId is passed through unchanged.
		/// </summary>
		public bool ReceiptVerificationExist(DateTime purchaseDate, double amount, int currentId)
		{
			return DataManager.ReceiptVerificationExist(purchaseDate.DayOfYear, purchaseDate.Year, amount, currentId);
		}

        /// <summary>
        /// Asks the update manager from the factory whether custom field transactions are being
        /// updated.
        /// </summary>
        public bool IsUpdatingCustomFieldTransactions()
        {
            return UpdateManagerFactory.GetManager().IsUpdatingCustomFieldTransactions();
        }

        #endregion 
        #region Connection
        /// <summary>
        /// Same answer as HasNetwork.
        /// </summary>
        public bool isAppOnline()
		{
            return Instance.HasNetwork();
        }

        #endregion

        #region Maps

        /// <summary>
        /// GETs predictions from the backend autocomplete path with the location and session token.
        /// Unlike GetRoutePoints, exceptions reach the caller.
        /// </summary>
        public async Task<AutoCompletePredictions> GetAutoCompletePredictions(string location, string sessionToken)
		{
			Dictionary<string, string> parameters = new Dictionary<string, string>();
			parameters.Add("location", location);
			parameters.Add("sessionToken", sessionToken);
			var task = Helpers.DoGet<AutoCompletePredictions>(@"/maps/googleapis/autocomplete", parameters);
			await task;

			return task.Result;
		}

		/// <summary>
		/// Requests a route from the backend. Returns null when the response has no Points or when
		/// any exception occurs.
		/// </summary>
		public async Task<MapRoute> GetRoutePoints(string from, string destination, IList<string> wayPoints)
		{
			try
			{
				Dictionary<string, string> parameters = new Dictionary<string, string>();
				parameters.Add("from", from);
				parameters.Add("destination", destination);
				StringBuilder wayPointList = new StringBuilder();
				if (wayPoints != null)
				{
					foreach (var wayPoint in wayPoints)
					{
						// The separator goes only between items: ["A","B","C"] gives "A|B|C". An
						// empty list sends an empty waypoints value, and a null list omits the
						// parameter.
						if (wayPointList.Length > 0)
						{
							wayPointList.Append("|");
						}
						wayPointList.Append(wayPoint);
					}
					parameters.Add("waypoints", wayPointList.ToString());
				}

				var task = Helpers.DoGet<MapRoute>(@"/maps/googleapis/routepoints", parameters);
				await task;

				// A response without Points is treated as no route.
				if (task.Result.Points == null)
				{
					return null;
				}
				return task.Result;
			}
			catch (Exception)
			{
			}
			return null;
		}

		/// <summary>
		/// Builds the route image URL directly from the base API URL. Points and the authentication
		/// token are URI-escaped; width, height, scale and coordinates are appended as-is. Returns
		/// null when start, end or points is missing; a null route throws.
		/// </summary>
		public String GetRouteImageUrl(MapRoute route, int height = 480, int width = 480, int scale = 1)
		{

			if (route.EndLocation != null && route.StartLocation != null && route.Points != null)
			{
				return AppTargetSelector.Instance.CurrentTarget.BaseAPIURL + @"maps/googleapis/routeimage?points=" + Uri.EscapeDataString(route.Points) + "&width=" + width + "&height=" + height + "&scale=" + scale + "&latStart=" + route.StartLocation.Lat + "&lngStart=" + route.StartLocation.Lng + "&latEnd=" + route.EndLocation.Lat + "&lngEnd=" + route.EndLocation.Lng + "&authenticationToken=" + Uri.EscapeDataString(Utilities.LoginInfo.AuthenticationToken);
			}
			return null;
		}

		#endregion

	}

	#region Events and Comparers
	/// <summary>
	/// Holds one optional callback per update type (14) and per upload type (10). Handler and
	/// Delegate route an incoming event to the single callback matching its kind and type.
	/// </summary>
	public class SynchronizedHelper : IDisposable
	{
		public Action<object, UpdateFinishedEventArgs> PersonUpdateHandler;
		public Action<object, UpdateFinishedEventArgs> ReceiptsUpdateHandler;
		public Action<object, UpdateFinishedEventArgs> CountriesUpdateHandler;
		public Action<object, UpdateFinishedEventArgs> DevicesUpdateHandler;
		public Action<object, UpdateFinishedEventArgs> ExpenseReportsUpdateHandler;
		public Action<object, UpdateFinishedEventArgs> ExpensesUpdateHandler;
		public Action<object, UpdateFinishedEventArgs> NotificationsUpdateHandler;
		public Action<object, UpdateFinishedEventArgs> OffersUpdateHandler;
		public Action<object, UpdateFinishedEventArgs> OrganizationsUpdateHandler;
		public Action<object, UpdateFinishedEventArgs> StoresUpdateHandler;
		public Action<object, UpdateFinishedEventArgs> TagsUpdateHandler;
		public Action<object, UpdateFinishedEventArgs> CardTransactionsUpdateHandler;
		public Action<object, UpdateFinishedEventArgs> CustomFieldScriptsUpdateHandler;
		public Action<object, UpdateFinishedEventArgs> ClientApplicationUpdateHandler;

		public Action<object, UploadFinishedEventArgs> PersonUploadHandler;
		public Action<object, UploadFinishedEventArgs> ReceiptsUploadHandler;
		public Action<object, UploadFinishedEventArgs> DevicesUploadHandler;
		public Action<object, UploadFinishedEventArgs> ExpenseReportsUploadHandler;
		public Action<object, UploadFinishedEventArgs> NotificationsUploadHandler;
		public Action<object, UploadFinishedEventArgs> OffersUploadHandler;
		public Action<object, UploadFinishedEventArgs> StoresUploadHandler;
		public Action<object, UploadFinishedEventArgs> TagsUploadHandler;
		public Action<object, UploadFinishedEventArgs> ExpensesUploadHandler;
		public Action<object, UploadFinishedEventArgs> CardTransactionsUploadHandler;

		/// <summary>
		/// Clears all 24 callbacks; later events still reach Delegate but find no callback and do
		/// nothing.
		/// </summary>
		public void Dispose()
		{
            PersonUpdateHandler = null;
			ReceiptsUpdateHandler = null;
			CountriesUpdateHandler = null;
			DevicesUpdateHandler = null;
			ExpenseReportsUpdateHandler = null;
			ExpensesUpdateHandler = null;
			NotificationsUpdateHandler = null;
			OffersUpdateHandler = null;
			OrganizationsUpdateHandler = null;
			StoresUpdateHandler = null;
			TagsUpdateHandler = null;
			CardTransactionsUpdateHandler = null;
			CustomFieldScriptsUpdateHandler = null;
			ClientApplicationUpdateHandler = null;
			PersonUploadHandler = null;
			ReceiptsUploadHandler = null;
			DevicesUploadHandler = null;
			ExpenseReportsUploadHandler = null;
			NotificationsUploadHandler = null;
			OffersUploadHandler = null;
			StoresUploadHandler = null;
			TagsUploadHandler = null;
			ExpensesUploadHandler = null;
			CardTransactionsUploadHandler = null;
		}

		/// <summary>
		/// Swallows any exception from a callback so it never propagates back to whoever raised the
		/// event.
		/// </summary>
		public void Handler(object sender, EventArgs args)
		{
			try
			{
				Delegate(sender, args);
			}
			catch
			{
            }
        }

		/// <summary>
		/// Args of any other type, or null, match neither branch and are ignored. At most one
		/// callback runs, because each match returns. A matching type with a null callback falls
		/// through all checks with no effect.
		/// </summary>
		public void Delegate(object sender, EventArgs args)
		{
            if (args is UpdateFinishedEventArgs)
			{
                UpdateFinishedEventArgs u_args = args as UpdateFinishedEventArgs;
				if (u_args.UpdateType == UpdateType.Person && PersonUpdateHandler != null)
				{
                    PersonUpdateHandler(sender, u_args); return;
				}
				if (u_args.UpdateType == UpdateType.Receipts && ReceiptsUpdateHandler != null)
				{
                    ReceiptsUpdateHandler(sender, u_args); return;
				}
				if (u_args.UpdateType == UpdateType.Countries && CountriesUpdateHandler != null)
				{
                    CountriesUpdateHandler(sender, u_args); return;
				}
				if (u_args.UpdateType == UpdateType.Device && DevicesUpdateHandler != null)
				{
                    DevicesUpdateHandler(sender, u_args); return;
				}
				if (u_args.UpdateType == UpdateType.ExpenseReports && ExpenseReportsUpdateHandler != null)
				{
                    ExpenseReportsUpdateHandler(sender, u_args); return;
				}
				if (u_args.UpdateType == UpdateType.Expenses && ExpensesUpdateHandler != null)
				{
                    ExpensesUpdateHandler(sender, u_args); return;
				}
				if (u_args.UpdateType == UpdateType.Notifications && NotificationsUpdateHandler != null)
				{
                    NotificationsUpdateHandler(sender, u_args); return;
				}
				if (u_args.UpdateType == UpdateType.Offers && OffersUpdateHandler != null)
				{
                    OffersUpdateHandler(sender, u_args); return;
				}
				if (u_args.UpdateType == UpdateType.Organizations && OrganizationsUpdateHandler != null)
				{
                    OrganizationsUpdateHandler(sender, u_args); return;
				}
				if (u_args.UpdateType == UpdateType.Stores && StoresUpdateHandler != null)
				{
                    StoresUpdateHandler(sender, u_args); return;
				}
				if (u_args.UpdateType == UpdateType.Tags && TagsUpdateHandler != null)
				{
                    TagsUpdateHandler(sender, u_args); return;
				}
				if (u_args.UpdateType == UpdateType.CardTransactions && CardTransactionsUpdateHandler != null)
				{
                    CardTransactionsUpdateHandler(sender, u_args); return;
				}
				if (u_args.UpdateType == UpdateType.CustomFieldScripts && CustomFieldScriptsUpdateHandler != null)
				{
                    CustomFieldScriptsUpdateHandler(sender, u_args); return;
				}
				if (u_args.UpdateType == UpdateType.ClientApplication && ClientApplicationUpdateHandler != null)
				{
                    ClientApplicationUpdateHandler(sender, u_args); return;
				}
			}
			else if (args is UploadFinishedEventArgs)
			{
                // Upload types with no callback field here never dispatch.
                UploadFinishedEventArgs u_args = args as UploadFinishedEventArgs;
				if (u_args.UploadType == UploadType.Person && PersonUploadHandler != null)
				{
                    PersonUploadHandler(sender, u_args); return;
				}
				if (u_args.UploadType == UploadType.Device && DevicesUploadHandler != null)
				{
                    DevicesUploadHandler(sender, u_args); return;
				}
				if (u_args.UploadType == UploadType.ExpenseReports && ExpenseReportsUploadHandler != null)
				{
                    ExpenseReportsUploadHandler(sender, u_args); return;
				}
				if (u_args.UploadType == UploadType.Notifications && NotificationsUploadHandler != null)
				{
                    NotificationsUploadHandler(sender, u_args); return;
				}
				if (u_args.UploadType == UploadType.Offers && OffersUploadHandler != null)
				{
                    OffersUploadHandler(sender, u_args); return;
				}
				if (u_args.UploadType == UploadType.Receipts && ReceiptsUploadHandler != null)
				{
                    ReceiptsUploadHandler(sender, u_args); return;
				}
				if (u_args.UploadType == UploadType.Stores && StoresUploadHandler != null)
				{
                    StoresUploadHandler(sender, u_args); return;
				}
				if (u_args.UploadType == UploadType.Tags && TagsUploadHandler != null)
				{
                    TagsUploadHandler(sender, u_args); return;
				}
				if (u_args.UploadType == UploadType.ExpenseRecords && ExpensesUploadHandler != null)
				{
                    ExpensesUploadHandler(sender, u_args); return;
				}
				if (u_args.UploadType == UploadType.CardTransactions && CardTransactionsUploadHandler != null)
				{
                    CardTransactionsUploadHandler(sender, u_args); return;
				}
			}
		}
	}

    /// <summary>
    /// Orders receipts newest first by PurchaseDateTime; equal times compare as 0. Null receipts
    /// throw.
    /// </summary>
    public  class ReceiptComparer : System.Collections.Generic.Comparer<Receipt>
    {
        // Compares by PurchaseDateTme property
        public override int Compare(Receipt receipt1, Receipt receipt2)
        {
            // Example: a later receipt1 returns -1, so it sorts before receipt2.
            if (receipt1.PurchaseDateTime > receipt2.PurchaseDateTime)
            {
                return -1;
            }
            else
            {
                if (receipt1.PurchaseDateTime < receipt2.PurchaseDateTime)
                {
                    return 1;
                }

                else
                {
                    return 0;
                }
            }
        }
    }

    /// <summary>
    /// Orders stores by Name, ascending, ordinal and case-insensitive. "apple" and "Apple" compare
    /// equal, and a null name sorts before any non-null name.
    /// </summary>
    public class StoreComparer : System.Collections.Generic.Comparer<Store>
    {
        // Compares by Name property
        public override int Compare(Store store1, Store store2)
        {
            // The same comparison is evaluated twice; both calls give the same sign, so the -1/1/0
            // result simply normalizes it.
            if (string.Compare(store1.Name, store2.Name, StringComparison.OrdinalIgnoreCase) < 0)
            {
                return -1;
            }
            else
            {
                if (string.Compare(store1.Name, store2.Name, StringComparison.OrdinalIgnoreCase) > 0)
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
        }
    }
    #endregion
}
