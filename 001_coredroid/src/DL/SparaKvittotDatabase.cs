/*
 * Holds the app's local SQLite store: one static connection instance, opened on first use, that
 * creates a table for each entity type and serves typed reads, saves, counts and deletes through
 * static methods. Reads find a row by a plain table query and then reload it with GetWithChildren
 * in non-recursive mode, which fills only direct relationships. Nested objects such as
 * verifications, custom field values, services and tag groups are therefore fetched level by level
 * by hand, mostly through GetExpenseRecordChildren and InitializeTagGroups. Saves go through
 * SaveItem and its variants, which pick update or insert by the integer Identifier and then write
 * relationships.
 */
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.SAL;
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using SQLite.Net.Platform.XamarinAndroid;
using SQLiteNetExtensions.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SQLite.Net;

namespace com.torrolix.mobile.core.DL
{
	/// <summary>
	/// Derives from the SQLite connection itself, so the single instance in `me` both owns the
	/// database file and runs every query; callers use only the static members.
	/// </summary>
	class SparaKvittotDatabase : SQLite.Net.SQLiteConnection
	{
		/// <summary>
		/// Shared connection that every static method queries; the static constructor assigns it
		/// before any static member can run.
		/// </summary>
		protected static SparaKvittotDatabase me = null;
		protected static string dbLocation;
		/// <summary>
		/// Entity types that get a table at startup and that ClearTables empties, both in this
		/// order; LoginInfo is kept out of the list, so ClearTables leaves stored login rows in
		/// place.
		/// </summary>
		protected static Type[] tables = { typeof(Receipt),
			typeof(Content),
			typeof(Device),
			typeof(Person),
			typeof(Organization),
			typeof(Address),
			typeof(Service),
			typeof(AccountingNumber),
			typeof(Position),
			typeof(Store),
			typeof(Tag),
			typeof(ExpenseRecord),
			typeof(CarSpecificationVerification),
			typeof(ReceiptVerification),
			typeof(Representation),
			typeof(Accounting),
			typeof(Guest),
			typeof(Image),
			typeof(ExpenseReport),
			typeof(Offer),
			typeof(Notification),
			typeof(TagGroup),
			typeof(ReceiptTagIntermediate),
			typeof(TagToRemove),
			typeof(ReceiptTransfer),
			typeof(Address2),
			typeof(Country),
			typeof(StoreTagIntermediate),
			typeof(Preferences),
			typeof(CustomFieldDefinition),
			typeof(CustomFieldValue),
			typeof(Permissions),
			typeof(ExpenseCategory),
			typeof(CostCenter),
			typeof(Project),
			typeof(PaymentType),
			typeof(MileageCarType),
			typeof(TravelExpenseVerification),
			typeof(TravelAccomodation),
			typeof(TravelDeduction),
			typeof(TravelSpecification),
			typeof(CardTransaction),
			typeof(CustomFieldScript),
			typeof(CustomFieldScriptListResource),
			typeof(CustomFieldScriptListResourceValue),
			typeof(CustomFieldScriptPresets),
			typeof(CustomFieldScriptHistory),
			typeof(ClientApplication),
			typeof(CustomFieldValueTag),
			typeof(CustomRepresentationType),
			typeof(OCRResponse),
			typeof(Suggestions),
			typeof(OrganizationCounter),
			typeof(AccountingSettings),
			typeof(GenericType),
			typeof(Destination),
			typeof(AccommodationType),
			typeof(AccommodationDeductionType),
			typeof(BreakfastDeductionType),
			typeof(LunchDeductionType),
			typeof(DinnerDeductionType),
			typeof(CongestionSpecificationVerification),
            typeof(FoodBenefitsSpecificationVerification),
            typeof(FuelBenefitsSpecificationVerification),
            typeof(FuelBenefitPeriod),
            typeof(FuelBenefitCarSpecificationReference),
            typeof(Employee),
            typeof(Message),
            typeof(OptionalServicesLicenses)};

		/// <summary>
		/// Full path of the database file: a fixed file name inside the user's Personal special
		/// folder, recomputed on each read.
		/// </summary>
		public static string DatabaseFilePath
		{
			get
			{
				// Get the default app directory where the database will be stored
				var path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "SparaKvittotDbProd.db3");
                return path;
            }
		}

		/// <summary>
		/// Creates each listed table one at a time, so a failure on one type is logged and the
		/// remaining tables are still created; LoginInfo is created last and outside that error
		/// handling, so a failure there escapes the constructor.
		/// </summary>
		protected SparaKvittotDatabase(string path) : base(new SQLitePlatformAndroidN(), path)
		{
			foreach (Type t in tables)
			{
				try
				{
					CreateTable(t);
				}
				catch (Exception e)
				{
					Utilities.WriteLine(e.Message);
				}
			}
			CreateTable<LoginInfo>();
		}

		/// <summary>
		/// Runs once, before the first use of any static member, so opening the file and creating
		/// tables happen lazily on first access.
		/// </summary>
		static SparaKvittotDatabase()
		{
			dbLocation = DatabaseFilePath;
			me = new SparaKvittotDatabase(dbLocation);
		}

		/// <summary>
		/// Rebuilds receipt.TagGroups from receipt.Tags, loading each TagGroup shallowly once and
		/// appending further tags of the same group to it. Example: tags in groups 5, 5 and 7 give
		/// two groups, with group 5 holding two tags. A tag whose group row is missing is left out,
		/// and its group id is looked up again for every such tag.
		/// </summary>
		private static void InitializeTagGroups(Receipt receipt)
		{
			//construct the taggroups
			receipt.TagGroups = new List<TagGroup>();
			Dictionary<int, TagGroup> dict = new Dictionary<int, TagGroup>();
			foreach (Tag tag in receipt.Tags)
			{
				TagGroup tg = null;
				// The dictionary keeps each group loaded only once per receipt and keeps the
				// groups in the order their first tag appears.
				if (dict.ContainsKey(tag.TagGroupId))
				{
					dict[tag.TagGroupId].AddTag(tag);
				}
				else
				{
					tg = GetItemShallow<TagGroup>(tag.TagGroupId);
					if (tg != null)
					{
						dict.Add(tag.TagGroupId, tg);
						tg.AddTag(tag);
						receipt.TagGroups.Add(tg);
					}
				}
			}
		}

		/// <summary>
		/// Same grouping as the receipt overload, applied to store.Tags and store.TagGroups.
		/// </summary>
		private static void InitializeTagGroups(Store store)
		{
			//construct the taggroups
			store.TagGroups = new List<TagGroup>();
			Dictionary<int, TagGroup> dict = new Dictionary<int, TagGroup>();
			foreach (Tag tag in store.Tags)
			{
				TagGroup tg = null;
				if (dict.ContainsKey(tag.TagGroupId))
				{
					dict[tag.TagGroupId].AddTag(tag);
				}
				else
				{
					tg = GetItemShallow<TagGroup>(tag.TagGroupId);
					if (tg != null)
					{
						dict.Add(tag.TagGroupId, tg);
						tg.AddTag(tag);
						store.TagGroups.Add(tg);
					}
				}
			}
		}

		/// <summary>
		/// Deletes every row in each listed table but keeps the tables; this uses ClearTable(Type),
		/// so LoginInfo is not touched.
		/// </summary>
		public static void ClearTables()
		{
			foreach (Type t in tables)
			{
				ClearTable(t);
			}
		}

		#region LoginInfo Methods

		/// <summary>
		/// Returns the first stored LoginInfo with its direct relationships, or null when the table
		/// is empty.
		/// </summary>
		public static LoginInfo GetLoginInfo()
		{
			var loginInfos = from s in me.Table<LoginInfo>() select s;
			LoginInfo loginInfo = loginInfos.FirstOrDefault();
			if (loginInfo != null)
			{
				loginInfo = me.GetWithChildren<LoginInfo>(loginInfo.Identifier, false);
			}
			return loginInfo;
		}

		#endregion LoginInfo Methods;

		#region Receipt Methods

		/// <summary>
		/// Fills the parts of an expense record that a non-recursive GetWithChildren leaves
		/// shallow: the representation and the one verification matching VerificationType, plus
		/// that verification's custom field values. Receipt verifications also get their content,
		/// OCR result and suggestions; travel verifications get their lists sorted. A null record
		/// is ignored.
		/// </summary>
		private static void GetExpenseRecordChildren(ExpenseRecord record)
		{
			if (record != null)
			{
				if (record.Representation != null)
				{
					record.Representation = me.GetWithChildren<Representation>(record.Representation.Identifier, false);
				}
				// Only the verification that matches the record's type is loaded; for example a
				// CAR_SPECIFICATION record leaves any ReceiptVerification reference as it came
				// from the first load.
				if (record.VerificationType == VerificationType.RECEIPT && record.ReceiptVerification != null)
				{
					record.ReceiptVerification = me.GetWithChildren<ReceiptVerification>(record.ReceiptVerification.Identifier, false);
					if (record.ReceiptVerification != null && record.ReceiptVerification.CustomFieldValues != null)
					{
						// Each custom field value is replaced in place by a copy that has its own
						// relationships, keeping list order and count.
						for (int i = 0; i < record.ReceiptVerification.CustomFieldValues.Count; i++)
						{
							CustomFieldValue value = record.ReceiptVerification.CustomFieldValues[i];
							record.ReceiptVerification.CustomFieldValues[i] = me.GetWithChildren<CustomFieldValue>(value.Identifier, false);;
						}
					}
					if (record.ReceiptVerification != null && record.ReceiptVerification.Content != null && record.ReceiptVerification.Content.Count > 0) 
					{
						// Each content item is reloaded, then its OCR result and that result's
						// suggestions, three levels below the receipt verification, before being
						// written back at the same index.
						for (int i = 0; i <record.ReceiptVerification.Content.Count; i++)
						{
							Content content = record.ReceiptVerification.Content[i];
							content = me.GetWithChildren<Content>(content.Identifier, false);
							if (content.OcrResult != null)
							{
								content.OcrResult = me.GetWithChildren<OCRResponse>(content.OcrResult.Identifier, false);
								if (content.OcrResult.Suggestions != null)
								{
									content.OcrResult.Suggestions = me.GetWithChildren<Suggestions>(content.OcrResult.Suggestions.Identifier, false);
								}
							}
							record.ReceiptVerification.Content[i] = content;
						}
					}
				}
				else if (record.VerificationType == VerificationType.CAR_SPECIFICATION && record.CarSpecificationVerification != null)
				{
					record.CarSpecificationVerification = me.GetWithChildren<CarSpecificationVerification>(record.CarSpecificationVerification.Identifier, false);
					if (record.CarSpecificationVerification != null && record.CarSpecificationVerification.CustomFieldValues != null)
					{
						for (int i = 0; i < record.CarSpecificationVerification.CustomFieldValues.Count; i++)
						{
							CustomFieldValue value = record.CarSpecificationVerification.CustomFieldValues[i];
							record.CarSpecificationVerification.CustomFieldValues[i] = me.GetWithChildren<CustomFieldValue>(value.Identifier, false);;
						}
					}
				}
				else if (record.VerificationType == VerificationType.BENEFIT && record.CongestionSpecificationVerification != null)
				{
					record.CongestionSpecificationVerification = me.GetWithChildren<CongestionSpecificationVerification>(record.CongestionSpecificationVerification.Identifier, false);
					if (record.CongestionSpecificationVerification != null && record.CongestionSpecificationVerification.CustomFieldValues != null)
					{
						for (int i = 0; i < record.CongestionSpecificationVerification.CustomFieldValues.Count; i++)
						{
							CustomFieldValue value = record.CongestionSpecificationVerification.CustomFieldValues[i];
							record.CongestionSpecificationVerification.CustomFieldValues[i] = me.GetWithChildren<CustomFieldValue>(value.Identifier, false); ;
						}
					}
				}
				else if (record.VerificationType == VerificationType.FOOD_BENEFIT && record.FoodBenefitsSpecificationVerification != null)
				{
					record.FoodBenefitsSpecificationVerification = me.GetWithChildren<FoodBenefitsSpecificationVerification>(record.FoodBenefitsSpecificationVerification.Identifier, false);
					if (record.FoodBenefitsSpecificationVerification != null && record.FoodBenefitsSpecificationVerification.CustomFieldValues != null)
					{
						for (int i = 0; i < record.FoodBenefitsSpecificationVerification.CustomFieldValues.Count; i++)
						{
							CustomFieldValue value = record.FoodBenefitsSpecificationVerification.CustomFieldValues[i];
							record.FoodBenefitsSpecificationVerification.CustomFieldValues[i] = me.GetWithChildren<CustomFieldValue>(value.Identifier, false); ;
						}
					}
				}
				else if (record.VerificationType == VerificationType.FUEL_BENEFITS && record.FuelBenefitsSpecificationVerification != null)
				{
					record.FuelBenefitsSpecificationVerification = me.GetWithChildren<FuelBenefitsSpecificationVerification>(record.FuelBenefitsSpecificationVerification.Identifier, false);
					if (record.FuelBenefitsSpecificationVerification != null && record.FuelBenefitsSpecificationVerification.CustomFieldValues != null)
					{
						for (int i = 0; i < record.FuelBenefitsSpecificationVerification.CustomFieldValues.Count; i++)
						{
							CustomFieldValue value = record.FuelBenefitsSpecificationVerification.CustomFieldValues[i];
							record.FuelBenefitsSpecificationVerification.CustomFieldValues[i] = me.GetWithChildren<CustomFieldValue>(value.Identifier, false);;
						}
					}
				}				
				else if (record.VerificationType == VerificationType.SUBSISTENCE_ALLOWANCE && record.TravelExpenseVerification != null)
				{
					record.TravelExpenseVerification = me.GetWithChildren<TravelExpenseVerification>(record.TravelExpenseVerification.Identifier, false);
					if (record.TravelExpenseVerification != null)
					{
						if (record.TravelExpenseVerification != null && record.TravelExpenseVerification.CustomFieldValues != null)
						{
							for (int i = 0; i < record.TravelExpenseVerification.CustomFieldValues.Count; i++)
							{
								CustomFieldValue value = record.TravelExpenseVerification.CustomFieldValues[i];
								record.TravelExpenseVerification.CustomFieldValues[i] = me.GetWithChildren<CustomFieldValue>(value.Identifier, false); ;
							}
						}
						// A first specification with Index above zero means the list is ordered by
						// Index; otherwise it is ordered by Date1. Example: indexes 2, 1, 3 give
						// the order 1, 2, 3; a list whose first Index is 0 is sorted by date
						// instead.
						if (record.TravelExpenseVerification.Specifications != null && record.TravelExpenseVerification.Specifications.Count > 0)
						{
							if (record.TravelExpenseVerification.Specifications[0].Index > 0)
							{
								record.TravelExpenseVerification.Specifications = record.TravelExpenseVerification.Specifications.OrderBy(s => s.Index).ToList();
							}
							else
							{
								record.TravelExpenseVerification.Specifications = record.TravelExpenseVerification.Specifications.OrderBy(s => s.Date1).ToList();
							}
						}
						// Deductions are ordered by Date and accommodations by FromDate, so
						// callers get the travel lists in time order whatever the order in which
						// rows were stored.
						if (record.TravelExpenseVerification.Deductions != null)
						{
							record.TravelExpenseVerification.Deductions = record.TravelExpenseVerification.Deductions.OrderBy(s => s.Date).ToList();
						}
						if (record.TravelExpenseVerification.Accomodations != null)
						{
							record.TravelExpenseVerification.Accomodations = record.TravelExpenseVerification.Accomodations.OrderBy(s => s.FromDate).ToList();
						}
					}
				}
			}

		}

		/// <summary>
		/// Finds a receipt by its string Id and returns it with tag groups, expense record
		/// (including its children) and store filled in; a null id or no match returns null.
		/// </summary>
		public static Receipt GetReceipt(string id)
		{
			if (id == null) return null;
			Receipt item = me.Table<Receipt>().Where(s => s.Id == id).FirstOrDefault();
			if (item != null)
			{
				item = me.GetWithChildren<Receipt>(item.Identifier, false);
				InitializeTagGroups(item);
				if (item.ExpenseRecord != null)
				{
					item.ExpenseRecord = me.GetWithChildren<ExpenseRecord>(item.ExpenseRecord.Identifier, false);
					GetExpenseRecordChildren(item.ExpenseRecord);
				}
				if (item.Store != null)
				{
					item.Store = me.GetWithChildren<Store>(item.Store.Identifier, false);
				}
			}
			return item;
		}

		/// <summary>
		/// Same loading as the string overload, keyed on the local integer Identifier.
		/// </summary>
		public static Receipt GetReceipt(int id)
		{
			Receipt item = me.Table<Receipt>().Where(s => s.Identifier == id).FirstOrDefault();
			if (item != null)
			{
				item = me.GetWithChildren<Receipt>(item.Identifier, false);
				InitializeTagGroups(item);
				if (item.ExpenseRecord != null)
				{
					item.ExpenseRecord = me.GetWithChildren<ExpenseRecord>(item.ExpenseRecord.Identifier, false);
					GetExpenseRecordChildren(item.ExpenseRecord);
				}
				if (item.Store != null)
				{
					item.Store = me.GetWithChildren<Store>(item.Store.Identifier, false);
				}
			}
			return item;
		}

		/// <summary>
		/// Returns every receipt, newest PurchaseDateTime first, each fully loaded as in
		/// GetReceipt; the cost grows with the row count because every receipt triggers several
		/// further queries.
		/// </summary>
		public static IEnumerable<Receipt> GetReceipts()
		{
			List<Receipt> receipts = (from i in me.Table<Receipt>() select i).OrderByDescending(i => i.PurchaseDateTime).ToList();
			for (int p = 0; p < receipts.Count; p++)
			{
				receipts[p] = me.GetWithChildren<Receipt>(receipts[p].Identifier, false);
				InitializeTagGroups(receipts[p]);
				if (receipts[p].ExpenseRecord != null)
				{
					receipts[p].ExpenseRecord = me.GetWithChildren<ExpenseRecord>(receipts[p].ExpenseRecord.Identifier, false);
					// The reload can come back null, which is why the child fill is guarded
					// separately from the reference check.
					if (receipts[p].ExpenseRecord != null)
					{
						GetExpenseRecordChildren(receipts[p].ExpenseRecord);
					}
				}
				if (receipts[p].Store != null)
				{
					receipts[p].Store = me.GetWithChildren<Store>(receipts[p].Store.Identifier, false);
				}
			}
			return receipts;
		}

		/// <summary>
		/// Paged version of GetReceipts: ordering, Skip(offset) and Take(max) run before loading,
		/// so only the rows of the requested page get their children. Example: offset 20 and max 10
		/// return receipts 21 to 30 by purchase date, newest first.
		/// </summary>
		public static IEnumerable<Receipt> GetReceipts(int offset, int max)
		{
			List<Receipt> receipts = me.Table<Receipt>().OrderByDescending(i => i.PurchaseDateTime).Skip(offset).Take(max).ToList();
			for (int p = 0; p < receipts.Count; p++)
			{
				receipts[p] = me.GetWithChildren<Receipt>(receipts[p].Identifier, false);
				InitializeTagGroups(receipts[p]);
				if (receipts[p].ExpenseRecord != null)
				{
					receipts[p].ExpenseRecord = me.GetWithChildren<ExpenseRecord>(receipts[p].ExpenseRecord.Identifier, false);
					if (receipts[p].ExpenseRecord != null)
					{
						GetExpenseRecordChildren(receipts[p].ExpenseRecord);
					}
				}
				if (receipts[p].Store != null)
				{
					receipts[p].Store = me.GetWithChildren<Store>(receipts[p].Store.Identifier, false);
				}
			}
			return receipts;
		}

		/// <summary>
		/// Latest LastUpdated among receipts, or DateTime.MinValue for an empty table, so a caller
		/// comparing timestamps sees an empty table as older than any date. The next four methods
		/// do the same for their tables.
		/// </summary>
		public static DateTime GetLatestReceiptDate()
		{
			var receipts = from i in me.Table<Receipt>() select i;
			Receipt receipt = receipts.OrderByDescending(i => i.LastUpdated).FirstOrDefault();
			if (receipt != null)
			{
				return receipt.LastUpdated;
			}
			else
			{
				return DateTime.MinValue;
			}
		}

		public static DateTime GetLatestStoreDate()
		{
			var stores = from i in me.Table<Store>() select i;
			Store store = stores.OrderByDescending(i => i.LastUpdated).FirstOrDefault();
			if (store != null)
			{
				return store.LastUpdated;
			}
			else
			{
				return DateTime.MinValue;
			}
		}

		public static DateTime GetLatestOrganizationDate()
		{
			var items = from i in me.Table<Organization>() select i;
			Organization item = items.OrderByDescending(i => i.LastUpdated).FirstOrDefault();
			if (item != null)
			{
				return item.LastUpdated;
			}
			else
			{
				return DateTime.MinValue;
			}
		}

		public static DateTime GetLatestExpenseRecordDate()
		{
			var items = from i in me.Table<ExpenseRecord>() select i;
			ExpenseRecord item = items.OrderByDescending(i => i.LastUpdated).FirstOrDefault();
			if (item != null)
			{
				return item.LastUpdated;
			}
			else
			{
				return DateTime.MinValue;
			}
		}

		public static DateTime GetLatestExpenseReportDate()
		{
			var items = from i in me.Table<ExpenseReport>() select i;
			ExpenseReport item = items.OrderByDescending(i => i.LastUpdated).FirstOrDefault();
			if (item != null)
			{
				return item.LastUpdated;
			}
			else
			{
				return DateTime.MinValue;
			}
		}

		/// <summary>
		/// Looks up a country by its string Id; a null id returns null without querying.
		/// </summary>
		public static Country GetCountry(string id)
		{
			if (id == null) return null;
			Country item = me.Table<Country>().Where(c => c.Id == id).FirstOrDefault();
			return item;
		}

		/// <summary>
		/// A destination matches only when both its Id and its OrganizationId match; a null id
		/// returns null.
		/// </summary>
		public static Destination GetDestination(string id, string organizationId)
		{
			if (id == null) return null;
			Destination item = me.Table<Destination>().Where(c => c.Id == id && c.OrganizationId == organizationId).FirstOrDefault();
			return item;
		}

		/// <summary>
		/// Returns null, not an empty list, when organizationId is null.
		/// </summary>
		public static IEnumerable<Destination> GetDestinations(string organizationId)
		{
			if (organizationId == null) return null;
			var items = me.Table<Destination>().Where(d => d.OrganizationId == organizationId);
			List<Destination> list = items.ToList();
			return list;
		}

		#endregion Receipt Methods

		#region Store Methods

		/// <summary>
		/// Finds a store by string Id and fills its direct relationships, its Address2 and its tag
		/// groups; returns null when not found.
		/// </summary>
		public static Store GetStore(string id)
		{
			Store item = me.Table<Store>().Where(s => s.Id == id).FirstOrDefault();
			if (item != null)
			{
				item = me.GetWithChildren<Store>(item.Identifier, false);
				if (item.Address != null)
				{
					item.Address = me.GetWithChildren<Address2>(item.Address.Identifier, false);
				}
				InitializeTagGroups(item);
			}
			return item;
		}

		/// <summary>
		/// Same loading as GetStore, keyed on the store's FoursquareId field.
		/// </summary>
		public static Store GetFoursquareStore(string fsId)
		{
			Store item = me.Table<Store>().Where(s => s.FoursquareId == fsId).FirstOrDefault();
			if (item != null)
			{
				item = me.GetWithChildren<Store>(item.Identifier, false);
				if (item.Address != null)
				{
					item.Address = me.GetWithChildren<Address2>(item.Address.Identifier, false);
				}
				InitializeTagGroups(item);
			}
			return item;
		}

		/// <summary>
		/// Returns only the local Id of the store whose FoursquareId matches, or null, without
		/// loading relationships.
		/// </summary>
		public static string GetFoursquareStoreId(string fsId)
		{
			Store item = me.Table<Store>().Where(s => s.FoursquareId == fsId).FirstOrDefault();
			if (item != null)
			{
				return item.Id;
			}
			return null;
		}

		public static Store GetStore(int id)
		{
			Store item = me.Table<Store>().Where(s => s.Identifier == id).FirstOrDefault();
			if (item != null)
			{
				item = me.GetWithChildren<Store>(item.Identifier, false);
				if (item.Address != null)
				{
					item.Address = me.GetWithChildren<Address2>(item.Address.Identifier, false);
				}
				InitializeTagGroups(item);
			}
			return item;
		}

		/// <summary>
		/// Stores sorted by Name without regard to case, paged before loading, each with address
		/// and tag groups. Example: names "bakery", "Apple", "cafe" come back as Apple, bakery,
		/// cafe.
		/// </summary>
		public static IEnumerable<Store> GetStores(int offset, int max)
		{
		    List<Store> stores = (from i in me.Table<Store>() select i).OrderBy(i => i.Name, new CaseInsensitiveComparer()).Skip(offset).Take(max).ToList();
		    for (int p = 0; p < stores.Count; p++)
		    {
		        stores[p] = me.GetWithChildren<Store>(stores[p].Identifier, false);
		        if (stores[p].Address != null)
		        {
		            stores[p].Address = me.GetWithChildren<Address2>(stores[p].Address.Identifier, false);
		        }
		        InitializeTagGroups(stores[p]);
		    }
		    return stores;
		}

		/// <summary>
		/// Unpaged version of GetStores(int, int); FindStores builds on it.
		/// </summary>
		public static IEnumerable<Store> GetStores()
		{
		    List<Store> stores = (from i in me.Table<Store>() select i).OrderBy(i => i.Name, new CaseInsensitiveComparer()).ToList();
		    for (int p = 0; p < stores.Count; p++)
		    {
		        stores[p] = me.GetWithChildren<Store>(stores[p].Identifier, false);
		        if (stores[p].Address != null)
		        {
		            stores[p].Address = me.GetWithChildren<Address2>(stores[p].Address.Identifier, false);
		        }
		        InitializeTagGroups(stores[p]);
		    }
		    return stores;
		}

		/// <summary>
		/// Most recently used stores: receipts with a store are ordered newest purchase first and
		/// grouped by StoreIdentifier, so each store appears once, at the position of its latest
		/// receipt, and only the first `limit` groups are kept. A group whose store Id has no
		/// matching row is skipped, so fewer than `limit` stores can come back.
		/// </summary>
		public static IEnumerable<Store> GetLastUsedStores(int limit)
		{
			List<IGrouping<string, Receipt>> receipts = (me.Table<Receipt>().Where(i => i.StoreIdentifier != null).OrderByDescending(i => i.PurchaseDateTime).GroupBy(i => i.StoreIdentifier).Take(limit)).ToList();
			List<Store> stores = new List<Store>();
			foreach (IGrouping<string, Receipt> group in receipts)
			{
				string storeId = group.Key;
				Store store = me.Table<Store>().FirstOrDefault(x => x.Id == storeId);
				if (store != null)
				{
					store = me.GetWithChildren<Store>(store.Identifier, false);
					if (store.Address != null)
					{
						store.Address = me.GetWithChildren<Address2>(store.Address.Identifier, false);
					}
					InitializeTagGroups(store);
					stores.Add(store);
				}
			}
			return stores;
		}

		/// <summary>
		/// Counts stores whose Uploaded flag is set.
		/// </summary>
		public static int GetUploadedStoresCount()
		{
			return (from i in me.Table<Store>().Where(i => i.Uploaded) select i.Identifier).Count();
		}

		#endregion

		#region Person Methods

		/// <summary>
		/// Returns the first stored person, with organizations and their services, content items
		/// and organization counters reloaded one level deeper. A missing Preferences gets a fresh
		/// default object that is attached to the returned person only and not saved. Returns null
		/// when there is no person row.
		/// </summary>
		public static Person GetPerson()
		{
			var persons = from s in me.Table<Person>() select s;
			Person person = persons.Select(s => s).FirstOrDefault();
			if (person != null)
			{
				person = me.GetWithChildren<Person>(person.Identifier, false);
				if (person.Organizations != null)
				{
					for (int i = 0; i < person.Organizations.Count; i++)
					{
						person.Organizations[i] = me.GetWithChildren<Organization>(person.Organizations[i].Identifier, false);
						for (int j = 0; j < person.Organizations[i].Services.Count; j++)
						{
							person.Organizations[i].Services[j] = me.GetWithChildren<Service>(person.Organizations[i].Services[j].Identifier, false);
						}
					}
				}

				if (person.Content != null)
				{
					for (int i = 0; i < person.Content.Count; i++)
					{
						person.Content[i] = me.GetWithChildren<Content>(person.Content[i].Identifier, false);
					}
				}

				if (person.Preferences == null)
				{
					person.Preferences = new Preferences();
				}

				if (person.OrganizationCounters != null)
				{
					for (int i = 0; i < person.OrganizationCounters.Count; i++)
					{
						person.OrganizationCounters[i] = me.GetWithChildren<OrganizationCounter>(person.OrganizationCounters[i].Identifier, false);
					}
				}

			}
			return person;
		}

		/// <summary>
		/// Finds a person by Id and loads only direct relationships, with none of the deeper
		/// loading done by GetPerson().
		/// </summary>
		public static Person GetPerson(string id)
		{
			Person person = me.Table<Person>().Where(s => s.Id == id).FirstOrDefault();
			if (person != null) {
				person = me.GetWithChildren<Person>(person.Identifier, false);
			}
			return person;
		}

		/// <summary>
		/// A device matches on both DeviceId and ClientApplicationId; a null or empty deviceId
		/// returns null without querying.
		/// </summary>
		public static Device GetDevice(string deviceId,  string clientApplicationId)
		{
			if (string.IsNullOrEmpty(deviceId)) return null;
			var devices = from s in me.Table<Device>() select s;
			return devices.Where(d => d.DeviceId == deviceId && d.ClientApplicationId == clientApplicationId).FirstOrDefault();
		}

		#endregion

		#region Organization Methods

		/// <summary>
		/// Every organization with its services reloaded, one level less deep than GetOrganization,
		/// which also loads categories and their allowance settings.
		/// </summary>
		public static IEnumerable<Organization> GetOrganizations()
		{
			List<Organization> orgs = (from i in me.Table<Organization>() select i).ToList();
			for (int i = 0; i < orgs.Count; i++)
			{
				orgs[i] = me.GetWithChildren<Organization>(orgs[i].Identifier, false);
				for (int j = 0; j < orgs[i].Services.Count; j++)
				{
					orgs[i].Services[j] = me.GetWithChildren<Service>(orgs[i].Services[j].Identifier, false);
				}
			}

			return orgs;
		}

		/// <summary>
		/// Shared by both public GetOrganization overloads: reloads the organization, then each
		/// service, each service's expense categories and each category's allowance settings, three
		/// levels of hand-made loading.
		/// </summary>
		private static Organization GetOrganization(Organization item)
		{
			item = me.GetWithChildren<Organization>(item.Identifier, false);

			for (int j = 0; j < item.Services.Count; j++)
			{
				item.Services[j] = me.GetWithChildren<Service>(item.Services[j].Identifier, false);
				for (int k = 0; k < item.Services[j].Categories.Count; k++)
				{
					item.Services[j].Categories[k] = me.GetWithChildren<ExpenseCategory>(item.Services[j].Categories[k].Identifier, false);
					if (item.Services[j].Categories[k].AllowanceSettings != null)
					{
						item.Services[j].Categories[k].AllowanceSettings = me.GetWithChildren<AccountingSettings>(item.Services[j].Categories[k].AllowanceSettings.Identifier, false);
					}
				}
			}
			return item;
		}

		public static Organization GetOrganization(string id)
		{
			Organization item = me.Table<Organization>().Where(i => i.Id == id).FirstOrDefault();
			if (item != null)
			{
				item = GetOrganization(item);
			}
			return item;
		}

        /// <summary>
        /// Returns the first licenses row, or null when the table is empty.
        /// </summary>
        public static OptionalServicesLicenses GetOptionalServicesLicenses() 
        {
            OptionalServicesLicenses licenses = me.Table<OptionalServicesLicenses>().FirstOrDefault();
            return licenses;
        }

        /// <summary>
        /// Returns the first employee row for the organization, or null.
        /// </summary>
        public static Employee GetEmployee(string organizationId)
        {
            Employee employee = me.Table<Employee>().Where(i => i.OrganizationId == organizationId).FirstOrDefault();
            return employee;
        }

        public static Organization GetOrganization(int identifier)
		{
			Organization item = me.Table<Organization>().Where(i => i.Identifier == identifier).FirstOrDefault();
			if (item != null)
			{
				item = GetOrganization(item);
			}
			return item;
		}

		public static AccountingNumber GetAccountingNumber(string id)
		{
			AccountingNumber item = me.Table<AccountingNumber>().Where(i => i.Id == id).FirstOrDefault();
			return item;
		}

		#endregion Organization Methods

		#region Expense Methods

		public static ExpenseRecord GetExpenseRecord(string id)
		{
			if (string.IsNullOrEmpty(id)) return null;
			ExpenseRecord item = me.Table<ExpenseRecord>().Where(s => s.Id == id).FirstOrDefault();
			if (item != null)
			{
				item = me.GetWithChildren<ExpenseRecord>(item.Identifier, false);
				GetExpenseRecordChildren(item);
			}
			return item;
		}

		public static ExpenseRecord GetExpenseRecord(int id)
		{
			ExpenseRecord item = me.Table<ExpenseRecord>().Where(s => s.Identifier == id).FirstOrDefault();
			if (item != null)
			{
				item = me.GetWithChildren<ExpenseRecord>(item.Identifier, false);
				GetExpenseRecordChildren(item);
			}
			return item;
		}

		/// <summary>
		/// True when another receipt verification (a different Identifier) has exactly the same
		/// amount and a purchase date on the same day of the same year. Amount is filtered in the
		/// query; the date test runs in memory on the loaded list. Example: amount 120.0 on day 45
		/// of a year matches any other verification with 120.0 on that day. Any exception while
		/// querying or comparing is logged and the method returns false.
		/// </summary>
		public static bool ReceiptVerificationExist(int dayOfYear, int year, double amount, int currentId)
		{
			try
			{
				List<ReceiptVerification> verifications = me.Table<ReceiptVerification>().Where(i => i.Amount == amount && i.Identifier != currentId).ToList();
				if (verifications.Exists(delegate (ReceiptVerification obj) { return obj.PurchaseDate.Value.DayOfYear == dayOfYear && obj.PurchaseDate.Value.Year == year; }))
				{
					return true;
				}
			}
			catch (Exception e)
			{
				Utilities.WriteLine("Exception: {0}", e.Message);
			}
			return false;
		}

		/// <summary>
		/// Finds an expense category by Id and also fills its allowance settings; null or empty id
		/// returns null.
		/// </summary>
		public static ExpenseCategory GetExpenseCategory(string id)
		{
			if (string.IsNullOrEmpty(id)) return null;
			ExpenseCategory item = me.Table<ExpenseCategory>().Where(s => s.Id == id).FirstOrDefault();
			if (item != null)
			{
				item = me.GetWithChildren<ExpenseCategory>(item.Identifier, false);
				if (item.AllowanceSettings != null)
				{
					item.AllowanceSettings = me.GetWithChildren<AccountingSettings>(item.AllowanceSettings.Identifier, false);
				}
			}
			return item;
		}

		/// <summary>
		/// The verification getters below find by Identifier or string Id and fill only direct
		/// relationships; string lookups with a null or empty id return null.
		/// </summary>
		public static CarSpecificationVerification GetCarSpecificationVerification(int id)
		{
			CarSpecificationVerification item = me.Table<CarSpecificationVerification>().Where(s => s.Identifier == id).FirstOrDefault();
			if (item != null)
			{
				item = me.GetWithChildren<CarSpecificationVerification>(item.Identifier, false);
			}
			return item;
		}

		public static CarSpecificationVerification GetCarSpecificationVerification(string id)
		{
			if (string.IsNullOrEmpty(id)) return null;
			CarSpecificationVerification item = me.Table<CarSpecificationVerification>().Where(s => s.Id == id).FirstOrDefault();
			if (item != null)
			{
				item = me.GetWithChildren<CarSpecificationVerification>(item.Identifier, false);
			}
			return item;
		}

		public static FuelBenefitsSpecificationVerification GetFuelBenefitsSpecificationVerification(int id)
		{
			FuelBenefitsSpecificationVerification item = me.Table<FuelBenefitsSpecificationVerification>().Where(s => s.Identifier == id).FirstOrDefault();
			if (item != null)
			{
				item = me.GetWithChildren<FuelBenefitsSpecificationVerification>(item.Identifier, false);
			}
			return item;
		}

		public static FuelBenefitsSpecificationVerification GetFuelBenefitsSpecificationVerification(string id)
		{
			if (string.IsNullOrEmpty(id)) return null;
			FuelBenefitsSpecificationVerification item = me.Table<FuelBenefitsSpecificationVerification>().Where(s => s.Id == id).FirstOrDefault();
			if (item != null)
			{
				item = me.GetWithChildren<FuelBenefitsSpecificationVerification>(item.Identifier, false);
			}
			return item;
		}

		public static ReceiptVerification GetReceiptVerification(int id)
		{
			ReceiptVerification item = me.Table<ReceiptVerification>().Where(s => s.Identifier == id).FirstOrDefault();
			if (item != null)
			{
                item = me.GetWithChildren<ReceiptVerification>(item.Identifier, false);
			}
			return item;
		}

		public static ReceiptVerification GetReceiptVerification(string id)
		{
			if (string.IsNullOrEmpty(id)) return null;
			ReceiptVerification item = me.Table<ReceiptVerification>().Where(s => s.Id == id).FirstOrDefault();
			if (item != null)
			{
                item = me.GetWithChildren<ReceiptVerification>(item.Identifier, false);
            }
			return item;
		}

		/// <summary>
		/// Loads a report by Identifier with its custom field values and, when one exists, attaches
		/// the first Message whose ReportId equals the report's Id. The string overload below does
		/// not attach a message.
		/// </summary>
		public static ExpenseReport GetExpenseReport(int identifier)
		{
			ExpenseReport item = me.Table<ExpenseReport>().Where(s => s.Identifier == identifier).FirstOrDefault();
            Message msg;
			if (item != null)
			{
				item = me.GetWithChildren<ExpenseReport>(item.Identifier, false);
				if (item.CustomFieldValues != null)
				{
					for (int i = 0; i < item.CustomFieldValues.Count; i++)
					{
						CustomFieldValue value = item.CustomFieldValues[i];
						item.CustomFieldValues[i] = me.GetWithChildren<CustomFieldValue>(value.Identifier, false);
					}
				}

                msg = me.Table<Message>().Where(s => s.ReportId == item.Id).FirstOrDefault();
                if (msg != null) 
                {
                    item.Message = msg;
                }
			}
			return item;
		}

		public static ExpenseReport GetExpenseReport(string id)
		{
			if (string.IsNullOrEmpty(id)) return null;
			ExpenseReport item = me.Table<ExpenseReport>().Where(s => s.Id == id).FirstOrDefault();
			if (item != null)
			{
				item = me.GetWithChildren<ExpenseReport>(item.Identifier, false);
				if (item.CustomFieldValues != null)
				{
					for (int i = 0; i < item.CustomFieldValues.Count; i++)
					{
						CustomFieldValue value = item.CustomFieldValues[i];
						item.CustomFieldValues[i] = me.GetWithChildren<CustomFieldValue>(value.Identifier, false);
					}
				}
			}
			return item;
		}

		/// <summary>
		/// Records in the report that are not marked DELETED, each loaded with
		/// GetExpenseRecordChildren; null or empty report id returns null.
		/// </summary>
		public static IEnumerable<ExpenseRecord> GetExpenseRecordsByExpenseReport(string expenseReportId)
		{
			if (string.IsNullOrEmpty(expenseReportId)) return null;
			var items = (from i in me.Table<ExpenseRecord>().Where(i => i.ExpenseReportId == expenseReportId && i.Status != StatusType.DELETED) select i).ToList();
			if (items != null)
			{
				for (int i = 0; i < items.Count; i++)
				{
					items[i] = me.GetWithChildren<ExpenseRecord>(items[i].Identifier, false);
					GetExpenseRecordChildren(items[i]);
				}
			}
			return items;
		}

		/// <summary>
		/// "Unused" here means not in any report (ExpenseReportId null), not tied to a fuel benefit
		/// specification, and not DELETED.
		/// </summary>
		public static IEnumerable<ExpenseRecord> GetUnusedExpenseRecordsByOrganization(string organizationId)
		{
			var items = (from i in me.Table<ExpenseRecord>().Where(i => i.OrganizationId == organizationId && i.ExpenseReportId == null && i.FuelBenefitSpecificationId == null && i.Status != StatusType.DELETED) select i).ToList();
			for (int i = 0; i < items.Count; i++)
			{
				items[i] = me.GetWithChildren<ExpenseRecord>(items[i].Identifier, false);
				GetExpenseRecordChildren(items[i]);

			}
			return items;
		}

		/// <summary>
		/// Filters by organization and by whether a record is in a report: getUnusedRecords selects
		/// records with no report, getUsedRecords those with one, both select either, and neither
		/// returns null. An empty organizationId skips the organization filter. For RECEIPT no
		/// VerificationType filter is applied, so records of every type match; other types match
		/// only records of that type. DELETED records are always left out.
		/// </summary>
		public static IEnumerable<ExpenseRecord> GetExpenseRecordsByVerificationTypeAndOrganization(VerificationType type
																										, string organizationId
                                                                                                        , bool getUnusedRecords = true
                                                                                                        , bool getUsedRecords = false)
		{
            if (!getUnusedRecords && !getUsedRecords) 
            {
                return null;
            }
			List<ExpenseRecord> items;
			if (type == VerificationType.RECEIPT)
			{
				if (string.IsNullOrEmpty(organizationId))
				{
                    if (getUnusedRecords && !getUsedRecords)
                    {
                        items = (from i in me.Table<ExpenseRecord>().Where(i => i.ExpenseReportId == null && i.Status != StatusType.DELETED) select i).ToList();
                    }
                    else if (!getUnusedRecords && getUsedRecords)
                    {
                        items = (from i in me.Table<ExpenseRecord>().Where(i => i.ExpenseReportId != null && i.Status != StatusType.DELETED) select i).ToList();
                    }
                    else 
                    {
                        items = (from i in me.Table<ExpenseRecord>().Where(i => i.Status != StatusType.DELETED) select i).ToList();
                    }
				}
				else
				{
                    if (getUnusedRecords && !getUsedRecords )
                    {
                        items = (from i in me.Table<ExpenseRecord>().Where(i => i.OrganizationId == organizationId && i.ExpenseReportId == null && i.Status != StatusType.DELETED)
                                 select i).ToList();
                    }
                    else if (!getUnusedRecords && getUsedRecords)
                    {
                        items = (from i in me.Table<ExpenseRecord>().Where(i => i.OrganizationId == organizationId && i.ExpenseReportId != null && i.Status != StatusType.DELETED)
                                 select i).ToList();
                    }
                    else 
                    {
                        items = (from i in me.Table<ExpenseRecord>().Where(i => i.OrganizationId == organizationId && i.Status != StatusType.DELETED)
                                 select i).ToList();
                    }                
                }
			}
			else
			{
				if (string.IsNullOrEmpty(organizationId))
				{
                    if (getUnusedRecords && !getUsedRecords)
                    {
                        items = (from i in me.Table<ExpenseRecord>().Where(i => i.VerificationType == type && i.ExpenseReportId == null && i.Status != StatusType.DELETED) select i).ToList();
                    }
                    else if (!getUnusedRecords && getUsedRecords)
                    {
                        items = (from i in me.Table<ExpenseRecord>().Where(i => i.VerificationType == type && i.ExpenseReportId != null && i.Status != StatusType.DELETED) select i).ToList();
                    }
                    else 
                    {
                        items = (from i in me.Table<ExpenseRecord>().Where(i => i.VerificationType == type && i.Status != StatusType.DELETED) select i).ToList();
                    }
                }
				else
				{
                    if (getUnusedRecords && !getUsedRecords)
                    {
                        items = (from i in me.Table<ExpenseRecord>().Where(i => i.VerificationType == type && i.OrganizationId == organizationId && i.ExpenseReportId == null && i.Status != StatusType.DELETED)
                                 select i).ToList();
                    }
                    else if (!getUnusedRecords && getUsedRecords)
                    {
                        items = (from i in me.Table<ExpenseRecord>().Where(i => i.VerificationType == type && i.OrganizationId == organizationId && i.ExpenseReportId != null && i.Status != StatusType.DELETED)
                                 select i).ToList();
                    }
                    else 
                    {
                        items = (from i in me.Table<ExpenseRecord>().Where(i => i.VerificationType == type && i.OrganizationId == organizationId && i.Status != StatusType.DELETED)
                                 select i).ToList();
                    }
                }
			}
			for (int i = 0; i < items.Count; i++)
			{
				items[i] = me.GetWithChildren<ExpenseRecord>(items[i].Identifier, false);
				GetExpenseRecordChildren(items[i]);
			}
			return items;
		}

		/// <summary>
		/// Unused receipt records for an organization, minus those whose receipt verification Id
		/// already appears as a VoucherId on a card transaction, newest Verification.Date first.
		/// The card transaction check runs one query per record after loading.
		/// </summary>
		public static IEnumerable<ExpenseRecord> GetUnusedDisconnectedExpenseRecordsByOrganization(string organizationId)
		{
			if (string.IsNullOrEmpty(organizationId)) return null;
			List<ExpenseRecord> items = (from i in me.Table<ExpenseRecord>()
												.Where(i => i.OrganizationId == organizationId
												&& i.ExpenseReportId == null
												&& i.FuelBenefitSpecificationId == null
												&& i.Status != StatusType.DELETED
												&& i.VerificationType == VerificationType.RECEIPT)
								select i).ToList();
			for (int i = 0; i < items.Count; i++)
			{
				items[i] = me.GetWithChildren<ExpenseRecord>(items[i].Identifier, false);
				GetExpenseRecordChildren(items[i]);
			}
			// Records without a loaded ReceiptVerification are dropped here too, before the
			// voucher check reads its Id.
			items = items.Where(i => i.ReceiptVerification != null && me.Table<CardTransaction>().Where(ct => ct.VoucherId != null && ct.VoucherId == i.ReceiptVerification.Id).Any() == false).OrderByDescending(i => i.Verification.Date).ToList<ExpenseRecord>();
			return items;
		}

		/// <summary>
		/// Non-deleted reports of the organization, newest DateCreated first, with custom field
		/// values reloaded.
		/// </summary>
		public static IEnumerable<ExpenseReport> GetExpenseReportsByOrganization(string organizationId)
		{
			var items = (from i in me.Table<ExpenseReport>().Where(i => i.OrganizationId == organizationId && i.Status != StatusType.DELETED).OrderByDescending(i => i.DateCreated) select i).ToList();
			for (int i = 0; i < items.Count; i++)
			{
				items[i] = me.GetWithChildren<ExpenseReport>(items[i].Identifier, false);
				if (items[i].CustomFieldValues != null)
				{
					for (int j = 0; j < items[i].CustomFieldValues.Count; j++)
					{
						CustomFieldValue value = items[i].CustomFieldValues[j];
						items[i].CustomFieldValues[j] = me.GetWithChildren<CustomFieldValue>(value.Identifier, false);
					}
				}
			}
			return items;
		}

		/// <summary>
		/// Loads all reports into memory, filters by status there, orders newest first and reloads
		/// each through GetExpenseReport(int), so each result also carries its message.
		/// </summary>
		public static IEnumerable<ExpenseReport> GetExpenseReportsByStatus(StatusType[] statuses)
		{
			return me.Table<ExpenseReport>().ToList().Where(i => statuses.Contains(i.Status)).OrderByDescending(i => i.DateCreated).Select(i => GetExpenseReport(i.Identifier)).ToList();
		}

		/// <summary>
		/// Filters by organization only after all reports of the given statuses have been fully
		/// loaded.
		/// </summary>
		public static IEnumerable<ExpenseReport> GetExpenseReportsByOrgnizationAndStatus(string organizationId, StatusType[] statuses)
		{
			return GetExpenseReportsByStatus(statuses).Where(i => i.OrganizationId == organizationId).ToList();
		}

		/// <summary>
		/// Organization filter runs in SQL; the status filter runs in memory on the loaded list.
		/// </summary>
		public static int GetExpenseReportCountByOrganization(string organizationId, StatusType[] statuses)
		{
			return me.Table<ExpenseReport>().Where(i => i.OrganizationId == organizationId).ToList().Count(i => statuses.Contains(i.Status));
		}

		/// <summary>
		/// True only when the report exists and IsEditable returns false; an unknown id counts as
		/// not locked.
		/// </summary>
		public static bool ExpenseReportLocked(string expenseReportId)
		{
			ExpenseReport report = me.Table<ExpenseReport>().Where(i => i.Id == expenseReportId).FirstOrDefault();
			return report != null && !report.IsEditable();
		}

		/// <summary>
		/// Case-insensitive substring search on store names over the fully loaded store list, paged
		/// afterwards. SearchCount is the match count before paging and TotalCount the whole table.
		/// Example: 40 stores, 12 matching "ica", offset 10 and max 5 give 2 stores, SearchCount
		/// 12, TotalCount 40. A null freeText becomes an empty string, which matches every named
		/// store.
		/// </summary>
		public static StoreList FindStores(string freeText, int offset, int max)
		{
			string text = (freeText ?? string.Empty).ToLower();
			List<Store> stores = GetStores().Where(s => s.Name != null && s.Name.ToLower().Contains(text)).ToList();
			return new StoreList { Stores = stores.Skip(offset).Take(max).ToList(), SearchCount = stores.Count, TotalCount = me.Table<Store>().Count() };
		}

		/// <summary>
		/// Row count with the same filter as GetUnusedExpenseRecordsByOrganization, without loading
		/// any records.
		/// </summary>
		public static int GetUnusedExpenseRecordCountByOrganization(string organizationId)
		{
			return (from i in me.Table<ExpenseRecord>().Where(i => i.OrganizationId == organizationId && i.ExpenseReportId == null && i.FuelBenefitSpecificationId == null && i.ExpenseReportId == null && i.Status != StatusType.DELETED) select i.Identifier).Count();
		}

		public static int GetExpenseReportCountByOrganization(string organizationId)
		{
			return (from i in me.Table<ExpenseReport>().Where(i => i.OrganizationId == organizationId && i.Status != StatusType.DELETED) select i.Identifier).Count();
		}

		/// <summary>
		/// Counts non-deleted records in the report in SQL.
		/// </summary>
		public static int GetExpenseRecordCountByExpenseReport(string expenseReportId)
		{
			return (from i in me.Table<ExpenseRecord>().Where(i => i.ExpenseReportId == expenseReportId && i.Status != StatusType.DELETED) select i.Identifier).Count();
		}

		/// <summary>
		/// Goes through CoreFacade.Instance to get the report's records and counts those whose
		/// IsMarkedCompleted returns true.
		/// </summary>
		public static int GetExpenseRecordMarkedCompletedCountByExpenseReport(string expenseReportId)
		{
			int completed = 0;
			List<ExpenseRecord> expenseRecords = (from e in CoreFacade.Instance.GetExpenseRecordsByExpenseReport(expenseReportId) orderby e.DateCreated descending select e).ToList();
			foreach (ExpenseRecord e in expenseRecords)
			{
				if (e.IsMarkedCompleted()) completed++;
			}
			return completed;
		}

		#endregion

		#region Image Cache

		/// <summary>
		/// Image cache lookup by exact Url; returns null on a miss.
		/// </summary>
		public static Image GetImage(string url)
		{
			var images = from i in me.Table<Image>() select i;
			var image = images.Where(i => i.Url == url).FirstOrDefault();
			return image;
		}

		/// <summary>
		/// An image with a nonzero Identifier is updated in place. A new image is inserted after
		/// checking the cache size: DataSize is summed over all cached images, and at 10 MB or more
		/// the image with the oldest Created is deleted first. Example: 10,485,760 bytes gives
		/// exactly 10.0 and triggers one deletion. Only one image is removed per insert, so the
		/// total can stay above the limit. New rows return Insert's result rather than Identifier;
		/// a null image returns 0.
		/// </summary>
		public static int SaveImage(Image image)
		{
			if (image != null)
			{
                if (image.Identifier != 0)
                {
                    me.Update(image);
                    return image.Identifier;
                }
				else
				{
                    long totalSize = 0;
                    // The sum is skipped on an empty table, leaving totalSize at 0.
                    if (CountTable<Image>() > 0) 
	  	            {	
		                string getSizesSql = $"select sum(DataSize) from \"{typeof(Image).Name}\"";
                        SQLiteCommand cmd = me.CreateCommand(getSizesSql);
                        totalSize = cmd.ExecuteScalar<long>();
	                }
                    double Megas = totalSize / 1024.0f / 1024.0f;
                    Utilities.WriteLine(String.Format("Image cache is {0} MB", Megas.ToString("N")));
					if (Megas >= 10) {
						Image oldestImage = me.Table<Image>().OrderBy(i => i.Created).FirstOrDefault();
						me.Delete<Image>(oldestImage.Identifier);
					}
                    return me.Insert(image);
				}
			}
			return 0;
		}

		/// <summary>
		/// Deletes every cached image whose Url contains the given text anywhere, since the pattern
		/// is wrapped in % on both sides; the text is passed as a query parameter.
		/// </summary>
		public static void DeleteImage(string url)
		{
			if (url != null)
			{
				me.Execute($"delete from \"{typeof(Image).Name}\" where Url like ?", "%" + url + "%");
			}
		}

		#endregion


		#region Message Methods

		/// <summary>
		/// Offers newest DateCreated first, paged in the query; the overload below returns them
		/// all.
		/// </summary>
		public static IEnumerable<Offer> GetOffers(int offset, int max)
		{
			List<Offer> foo = (from i in me.Table<Offer>() select i).OrderByDescending(i => i.DateCreated).Skip(offset).Take(max).ToList();
			return foo;
		}

		public static IEnumerable<Offer> GetOffers()
		{
			List<Offer> foo = (from i in me.Table<Offer>() select i).OrderByDescending(i => i.DateCreated).ToList();
			return foo;
		}

		public static Offer GetOffer(string id)
		{
			Offer offer = me.Table<Offer>().Where(s => s.Id == id).FirstOrDefault();
			return offer;
		}

		public static Offer GetOffer(int id)
		{
			Offer offer = me.Table<Offer>().Where(s => s.Identifier == id).FirstOrDefault();
			return offer;
		}

		/// <summary>
		/// Notifications follow the same ordering and paging as offers.
		/// </summary>
		public static IEnumerable<Notification> GetNotifications(int offset, int max)
		{
			List<Notification> foo = (from i in me.Table<Notification>() select i).OrderByDescending(i => i.DateCreated).Skip(offset).Take(max).ToList();
			return foo;
		}

		public static IEnumerable<Notification> GetNotifications()
		{
			List<Notification> foo = (from i in me.Table<Notification>() select i).OrderByDescending(i => i.DateCreated).ToList();
			return foo;
		}

		public static Notification GetNotification(string id)
		{
			Notification notification = me.Table<Notification>().Where(s => s.Id == id).FirstOrDefault();
			return notification;
		}

		public static Notification GetNotification(int id)
		{
			Notification notification = me.Table<Notification>().Where(s => s.Identifier == id).FirstOrDefault();
			return notification;
		}
		#endregion

		#region CardTransaction Methods

		public static CardTransaction GetCardTransaction(string id)
		{
			if (string.IsNullOrEmpty(id)) return null;
			CardTransaction item = me.Table<CardTransaction>().Where(s => s.Id == id).FirstOrDefault();
			return item;
		}

		/// <summary>
		/// Returns the first card transaction linked to the voucher, or null when the id is empty
		/// or nothing matches.
		/// </summary>
		public static CardTransaction GetCardTransactionByVoucherId(string voucherId)
		{
			if (string.IsNullOrEmpty(voucherId)) return null;
			CardTransaction item = me.Table<CardTransaction>().Where(s => s.VoucherId == voucherId).FirstOrDefault();
			return item;
		}

		/// <summary>
		/// Returns card transactions without a voucher that are neither private nor flagged IsFtg,
		/// newest first; a null organizationId searches all organizations.
		/// </summary>
		public static IEnumerable<CardTransaction> GetCardTransactions(string organizationId = null)
		{
			if (organizationId != null)
			{
				List<CardTransaction> foo = (from c in me.Table<CardTransaction>().Where(c => c.OrganizationId == organizationId && c.VoucherId == null && c.IsPrivate == false && c.IsFtg == false) orderby c.DateCreated descending select c).ToList();
				return foo;
			}
			else
			{
				List<CardTransaction> foo = (from c in me.Table<CardTransaction>().Where(c => c.VoucherId == null && c.IsPrivate == false && c.IsFtg == false) orderby c.DateCreated descending select c).ToList();
				return foo;
			}
		}
		#endregion

		#region CustomFieldScript

		/// <summary>
		/// Returns the first stored script row or null; Count and ElementAt each run their own
		/// query.
		/// </summary>
		public static CustomFieldScript GetCustomFieldScript()
		{
			var result = from c in me.Table<CustomFieldScript>() select c;
			if (result != null && result.Count() > 0)
			{
				return result.ElementAt(0);
			}
			return null;
		}

		/// <summary>
		/// Lookup is by ListKey, not by Id, and fills direct relationships of the found resource.
		/// </summary>
		public static CustomFieldScriptListResource GetCustomFieldScriptListResource(string id)
		{
			if (string.IsNullOrEmpty(id)) return null;
			CustomFieldScriptListResource item = me.Table<CustomFieldScriptListResource>().Where(s => s.ListKey == id).FirstOrDefault();
			if (item != null)
			{
				item = me.GetWithChildren<CustomFieldScriptListResource>(item.Identifier, false);
			}
			return item;
		}

		public static CustomFieldScriptHistory GetCustomFieldScriptHistory()
		{
			var result = from c in me.Table<CustomFieldScriptHistory>() select c;
			if (result != null && result.Count() > 0)
			{
				return result.ElementAt(0);
			}
			return null;
		}

		public static CustomFieldScriptPresets GetCustomFieldScriptPresets()
		{
			var result = from c in me.Table<CustomFieldScriptPresets>() select c;
			if (result != null && result.Count() > 0)
			{
				return result.ElementAt(0);
			}
			return null;
		}

		#endregion

		#region TagGroup methods

		public static Tag GetTag(string id)
		{
			if (string.IsNullOrEmpty(id)) return null;
			Tag item = me.Table<Tag>().Where(s => s.Id == id).FirstOrDefault();
			return item;
		}

		/// <summary>
		/// Name comparison ignores case and must fall within the given GroupId; null or empty name
		/// or group returns null.
		/// </summary>
		public static Tag GetTagByName(string name, string groupId)
		{
			if (string.IsNullOrEmpty(name)) return null;
			if (string.IsNullOrEmpty(groupId)) return null;
			Tag tag = me.Table<Tag>().Where(s => (s.Name.ToLower() == name.ToLower()) && (s.GroupId == groupId)).FirstOrDefault();
			return tag;
		}

		/// <summary>
		/// Counts receipts with an earlier purchase time by comparing the raw column to
		/// PurchaseDateTime.Ticks, which relies on the column being stored as ticks. Returns false
		/// when the receipt has no purchase time.
		/// </summary>
		public static bool OlderReceiptExist(Receipt receipt)
		{
			if (receipt.PurchaseDateTime != null)
			{
				string sql = $"select count (*) from Receipt where PurchaseDateTime < {receipt.PurchaseDateTime.Value.Ticks}";
				SQLiteCommand cmd = me.CreateCommand(sql);
				return cmd.ExecuteScalar<int>() > 0;
			}
			return false;
		}
		
		/// <summary>
		/// Loads a tag group with its direct relationships; GetTagGroupShallow below returns the
		/// bare row.
		/// </summary>
		public static TagGroup GetTagGroup(string id)
		{
			if (string.IsNullOrEmpty(id)) return null;
			TagGroup item = me.Table<TagGroup>().Where(s => s.Id == id).FirstOrDefault();
			if (item != null)
			{
				item = me.GetWithChildren<TagGroup>(item.Identifier, false);
			}
			return item;
		}

		public static TagGroup GetTagGroupShallow(string id)
		{
			if (string.IsNullOrEmpty(id)) return null;
			TagGroup item = me.Table<TagGroup>().Where(s => s.Id == id).FirstOrDefault();
			return item;
		}

		/// <summary>
		/// Splits the text on whitespace and keeps tags whose Name or QualifiedName contains every
		/// term, ignoring case; a tag must match all terms, but each term may hit either field.
		/// Example: "coffee shop" keeps a tag named "Coffee shop" but not one named "Coffee". An
		/// empty term from doubled spaces matches every named tag.
		/// </summary>
		public static IEnumerable<TagGroup> FindTags(string freeText)
		{
			string[] searchTerms = freeText.ToLower().Split();
			var result = me.Table<Tag>().AsQueryable();
			foreach (string term in searchTerms)
			{
				result = result.Where(t => 
										( 
											(string.IsNullOrEmpty(t.Name) == false && t.Name.ToLower().Contains(term)) || 
											(string.IsNullOrEmpty(t.QualifiedName) == false && t.QualifiedName.ToLower().Contains(term))
										)
									);
			}
			List<TagGroup> tagGroups = new List<TagGroup>();
			// Matches are grouped by TagGroupId; each group is loaded shallowly and its Tags are
			// replaced by the matching tags only, so a returned group is not its full tag list.
			var tags = result.ToList().GroupBy(g => g.TagGroupId, (key, elem) => new { TagGroupId = key, Tags = elem });
			if (tags != null)
			{
				foreach (var group in tags)
				{
					TagGroup tg = me.Table<TagGroup>().Where(x => x.Identifier == group.TagGroupId).FirstOrDefault();
					if (tg != null)
					{
						tg.Tags = group.Tags.ToList();
						tagGroups.Add(tg);
					}
				}
			}
			return tagGroups;
		}
		

		/// <summary>
		/// Groups and the tags inside each group are both sorted by name without regard to case.
		/// </summary>
		public static IEnumerable<TagGroup> GetTagGroups()
		{
			List<TagGroup> tagGroups = (from t in me.Table<TagGroup>() select t).OrderBy(t => t.Name, new CaseInsensitiveComparer()).ToList();
			if (tagGroups != null)
			{
				for (int i = 0; i < tagGroups.Count; i++)
				{
					tagGroups[i] = me.GetWithChildren<TagGroup>(tagGroups[i].Identifier, false);
					tagGroups[i].Tags = tagGroups[i].Tags.OrderBy(t => t.Name, new CaseInsensitiveComparer()).ToList();
				}
			}
			return tagGroups;
		}

		#endregion

		#region pull methods

		/// <summary>
		/// Generic load of every row of type T with direct relationships only; no type-specific
		/// deeper loading is done.
		/// </summary>
		public static IEnumerable<T> GetItems<T>() where T : class, IBusinessEntity, new()
		{
			List<T> items = (from i in me.Table<T>().Select(i => i) select i).ToList();
			for (int p = 0; p < items.Count; p++)
			{
				items[p] = me.GetWithChildren<T>(items[p].Identifier, false);
			}
			return items;
		}

		/// <summary>
		/// Rows flagged IsChanged, each with direct relationships only.
		/// </summary>
		public static IEnumerable<T> GetChangedItems<T>() where T : class, IBusinessEntity, new()
		{
			List<T> items = (from i in me.Table<T>().Where(i => i.IsChanged == true) select i).ToList();
			for (int p = 0; p < items.Count; p++)
			{
				items[p] = me.GetWithChildren<T>(items[p].Identifier, false);
			}
			return items;
		}

		/// <summary>
		/// Changed stores loaded the same way as GetStores: address and tag groups included.
		/// </summary>
		public static IEnumerable<Store> GetChangedStores()
		{
			List<Store> stores = (from i in me.Table<Store>().Where(i => i.IsChanged == true) select i).ToList();
			for (int p = 0; p < stores.Count; p++)
			{
				stores[p] = me.GetWithChildren<Store>(stores[p].Identifier, false);
				if (stores[p].Address != null)
				{
					stores[p].Address = me.GetWithChildren<Address2>(stores[p].Address.Identifier, false);
				}
				InitializeTagGroups(stores[p]);
			}
			return stores;
		}

		/// <summary>
		/// Changed receipts with tag groups, store and expense record, but the record's
		/// verification is loaded one level only: no custom field values, content or travel sorting
		/// as GetExpenseRecordChildren would do.
		/// </summary>
		public static IEnumerable<Receipt> GetChangedReceipts()
		{
			List<Receipt> receipts = (from i in me.Table<Receipt>().Where(i => i.IsChanged == true) select i).ToList();
			for (int p = 0; p < receipts.Count; p++)
			{
				receipts[p] = me.GetWithChildren<Receipt>(receipts[p].Identifier, false);
				InitializeTagGroups(receipts[p]);
				if (receipts[p].ExpenseRecord != null)
				{
					receipts[p].ExpenseRecord = me.GetWithChildren<ExpenseRecord>(receipts[p].ExpenseRecord.Identifier, false);
					if (receipts[p].ExpenseRecord != null)
					{
						if (receipts[p].ExpenseRecord.Representation != null)
						{
							receipts[p].ExpenseRecord.Representation = me.GetWithChildren<Representation>(receipts[p].ExpenseRecord.Representation.Identifier, false);
						}
						if (receipts[p].ExpenseRecord.VerificationType == VerificationType.RECEIPT && receipts[p].ExpenseRecord.ReceiptVerification != null)
						{
							receipts[p].ExpenseRecord.ReceiptVerification = me.GetWithChildren<ReceiptVerification>(receipts[p].ExpenseRecord.ReceiptVerification.Identifier, false);
						}
						if (receipts[p].ExpenseRecord.VerificationType == VerificationType.CAR_SPECIFICATION && receipts[p].ExpenseRecord.CarSpecificationVerification != null)
						{
							receipts[p].ExpenseRecord.CarSpecificationVerification = me.GetWithChildren<CarSpecificationVerification>(receipts[p].ExpenseRecord.CarSpecificationVerification.Identifier, false);
						}
						if (receipts[p].ExpenseRecord.VerificationType == VerificationType.BENEFIT && receipts[p].ExpenseRecord.CongestionSpecificationVerification != null)
						{
							receipts[p].ExpenseRecord.CongestionSpecificationVerification = me.GetWithChildren<CongestionSpecificationVerification>(receipts[p].ExpenseRecord.CongestionSpecificationVerification.Identifier, false);
						}
						if (receipts[p].ExpenseRecord.VerificationType == VerificationType.FOOD_BENEFIT && receipts[p].ExpenseRecord.FoodBenefitsSpecificationVerification != null)
						{
							receipts[p].ExpenseRecord.FoodBenefitsSpecificationVerification = me.GetWithChildren<FoodBenefitsSpecificationVerification>(receipts[p].ExpenseRecord.FoodBenefitsSpecificationVerification.Identifier, false);
						}
						if (receipts[p].ExpenseRecord.VerificationType == VerificationType.FUEL_BENEFITS && receipts[p].ExpenseRecord.FuelBenefitsSpecificationVerification != null)
						{
							receipts[p].ExpenseRecord.FuelBenefitsSpecificationVerification = me.GetWithChildren<FuelBenefitsSpecificationVerification>(receipts[p].ExpenseRecord.FuelBenefitsSpecificationVerification.Identifier, false);
						}
					}
				}
				if (receipts[p].Store != null)
				{
					receipts[p].Store = me.GetWithChildren<Store>(receipts[p].Store.Identifier, false);
				}
			}
			return receipts;
		}

        /// <summary>
        /// Counts link rows in ReceiptTagIntermediate whose TagId equals the given tag.
        /// </summary>
        public static int GetReceiptCountForTag(int tagid)
        {
            string sql = $"select count(TagId) as TagIdCount from ReceiptTagIntermediate where TagId='{tagid}'";
            SQLiteCommand cmd = me.CreateCommand(sql);
            return cmd.ExecuteScalar<int>();
        }

		public static int GetUploadedReceiptsCount()
		{
			return (from i in me.Table<Receipt>().Where(i => i.Uploaded == true) select i.Identifier).Count();
		}

		public static int GetChangedReceiptsCount()
		{
			return (from i in me.Table<Receipt>().Where(i => i.IsChanged == true) select i.Identifier).Count();
		}

		public static int GetChangedExpenseRecordsCount()
		{
			return (from i in me.Table<ExpenseRecord>().Where(i => i.IsChanged == true) select i.Identifier).Count();
		}

		public static int GetChangedExpenseReportsCount()
		{
			return (from i in me.Table<ExpenseReport>().Where(i => i.IsChanged == true) select i.Identifier).Count();
		}

		public static int GetChangedStoresCount()
		{
			return (from i in me.Table<Store>().Where(i => i.IsChanged == true) select i.Identifier).Count();
		}

		public static int GetChangedTagsCount()
		{
			return (from i in me.Table<Tag>().Where(i => i.IsChanged == true) select i.Identifier).Count();
		}

		/// <summary>
		/// Sum of changed rows across receipts, expense reports, stores, tags and expense records,
		/// the same five counts the single-table methods above give.
		/// </summary>
		public static int GetChangedItemsCount()
		{
			int counter = 0;
			counter += (from i in me.Table<Receipt>().Where(i => i.IsChanged == true) select i.Identifier).Count();
			counter += (from i in me.Table<ExpenseReport>().Where(i => i.IsChanged == true) select i.Identifier).Count();
			counter += (from i in me.Table<Store>().Where(i => i.IsChanged == true) select i.Identifier).Count();
			counter += (from i in me.Table<Tag>().Where(i => i.IsChanged == true) select i.Identifier).Count();
			counter += (from i in me.Table<ExpenseRecord>().Where(i => i.IsChanged == true) select i.Identifier).Count();
			return counter;
		}

		/// <summary>
		/// Changed expense reports with custom field values reloaded; no message is attached.
		/// </summary>
		public static IEnumerable<ExpenseReport> GetChangedExpenseReports()
		{
			List<ExpenseReport> receipts = (from i in me.Table<ExpenseReport>().Where(i => i.IsChanged == true) select i).ToList();
			for (int p = 0; p < receipts.Count; p++)
			{
				receipts[p] = me.GetWithChildren<ExpenseReport>(receipts[p].Identifier, false);
				if (receipts[p].CustomFieldValues != null)
				{
					for (int i = 0; i < receipts[p].CustomFieldValues.Count; i++)
					{
						CustomFieldValue value = receipts[p].CustomFieldValues[i];
						receipts[p].CustomFieldValues[i] = me.GetWithChildren<CustomFieldValue>(value.Identifier, false);
					}
				}
			}
			return receipts;
		}

		/// <summary>
		/// Changed expense records with the full GetExpenseRecordChildren loading.
		/// </summary>
		public static IEnumerable<ExpenseRecord> GetChangedExpenseRecords()
		{
			List<ExpenseRecord> items = (from i in me.Table<ExpenseRecord>().Where(i => i.IsChanged == true) select i).ToList();
			for (int p = 0; p < items.Count; p++)
			{
				items[p] = me.GetWithChildren<ExpenseRecord>(items[p].Identifier, false);
				GetExpenseRecordChildren(items[p]);
			}
			return items;
		}

		public static IEnumerable<Offer> GetChangedOffers()
		{
			List<Offer> offers = (from i in me.Table<Offer>().Where(i => i.IsChanged == true) select i).ToList();
			return offers;
		}

		public static IEnumerable<Notification> GetChangedNotifications()
		{
			List<Notification> notifications = (from i in me.Table<Notification>().Where(i => i.IsChanged == true) select i).ToList();
			return notifications;
		}

		public static IEnumerable<Tag> GetChangedTags()
		{
		    List<Tag> tags = (from i in me.Table<Tag>().Where(i => i.IsChanged == true) select i).ToList();
		    return tags;
		}

		public static IEnumerable<CardTransaction> GetChangedCardTransactions()
		{
			List<CardTransaction> items = (from i in me.Table<CardTransaction>().Where(i => i.IsChanged == true) select i).ToList();
			return items;
		}

		#endregion

		#region CRUD Operations

		/// <summary>
		/// Finds by Identifier and fills direct relationships; null when not found.
		/// </summary>
		public static T GetItem<T>(int id) where T : class, IBusinessEntity, new()
		{
			var items = from s in me.Table<T>() select s;
			var item = items.Where(x => x.Identifier == id).FirstOrDefault();
			if (item == null) return null;
			item = me.GetWithChildren<T>(item.Identifier, false);
			return item;
		}

		/// <summary>
		/// Row only, with no relationships; InitializeTagGroups uses it to fetch tag groups.
		/// </summary>
		public static T GetItemShallow<T>(int id) where T : class, IBusinessEntity, new()
		{
			var items = from s in me.Table<T>() select s;
			var item = items.Where(x => x.Identifier == id).FirstOrDefault();
			return item;
		}

		/// <summary>
		/// Begins a transaction only when none is open and reports whether it did; the caller that
		/// gets true is the one that should call EndTransaction, since Commit ends whichever
		/// transaction is open.
		/// </summary>
		public static bool StartTransaction()
		{
            if (!me.IsInTransaction) 
            {
                me.BeginTransaction();
                return true;
            } 
            return false;
        }

        public static void EndTransaction()
        {
            me.Commit();
        }

        /// <summary>
        /// Upsert keyed first on Identifier, then on the remote Id. A nonzero Identifier updates
        /// the row and its relationships. With Identifier 0, a row with the same Id has its
        /// Identifier copied onto the item, which then updates that row instead of adding a
        /// duplicate. Otherwise the item is inserted and the new rowid is read back. Returns the
        /// row's Identifier, or 0 for a null item or an insert that added no row.
        /// </summary>
        public static int SaveItem<T>(T item) where T : class, IBusinessEntity, IRemoteObject, new()
        {
            if (item != null)
            {
                // A negative Identifier is only logged; it is nonzero, so the item still takes the
                // update path.
                if (item.Identifier < 0)
                {
                    Utilities.WriteLine("Identifier is negative and that is sooooooooo WROOOOOOOOOOONG!!!!!!!!!!!!!!!!!!!!!!!!");
                }
                if (item.Identifier != 0)
                {
                    me.Update(item);
                    WriteOperations.UpdateWithChildren(me, item);
                    return item.Identifier;
                }
				else 
                {
                    if (item.Id != null)
                    {
                        T itemWithSameId = me.Table<T>().Where(x => x.Id == item.Id).FirstOrDefault();
                        if (itemWithSameId != null)
                        {
                            Utilities.WriteLine("------------------- updating existing item {0} id: {1} identifier: {2}", item.GetType().ToString(), itemWithSameId.Id, itemWithSameId.Identifier);
                            item.Identifier = itemWithSameId.Identifier;
                            me.Update(item);
                            WriteOperations.UpdateWithChildren(me, item);
                            return item.Identifier;
                        }
                    }

                    int result = me.Insert(item);
					if (result > 0)
					{
						// last_insert_rowid is read on the same connection right after the insert,
						// so it is this insert's key; it is cast to int for the return value.
						long insertId = me.CreateCommand("select last_insert_rowid()").ExecuteScalar<long>();
						WriteOperations.UpdateWithChildren(me, item);
						return (int)insertId;
					}
				}
			}
			return 0;
		}

		/// <summary>
		/// Same upsert as SaveItem, but an unsaved item is matched to an existing row by ExternalId
		/// instead of Id.
		/// </summary>
		public static int SaveItemExternal<T>(T item) where T : class, IBusinessEntity, IRemoteObjectExternal, new()
		{
			if (item != null)
			{
				if (item.Identifier < 0)
				{
					Utilities.WriteLine("Identifier is negative and that is sooooooooo WROOOOOOOOOOONG!!!!!!!!!!!!!!!!!!!!!!!!");
				}
				if (item.Identifier != 0)
				{
					me.Update(item);
					WriteOperations.UpdateWithChildren(me, item);
					return item.Identifier;
				}
				else
				{
					if (item.ExternalId != null)
					{
						T itemWithSameId = me.Table<T>().Where(x => x.ExternalId == item.ExternalId).FirstOrDefault();
						if (itemWithSameId != null)
						{
							Utilities.WriteLine("------------------- updating existing item {0} id: {1} identifier: {2}", item.GetType().ToString(), itemWithSameId.ExternalId, itemWithSameId.Identifier);
							item.Identifier = itemWithSameId.Identifier;
							me.Update(item);
							WriteOperations.UpdateWithChildren(me, item);
							return item.Identifier;
						}
					}

					int result = me.Insert(item);
					if (result > 0)
					{
						long insertId = me.CreateCommand("select last_insert_rowid()").ExecuteScalar<long>();
						WriteOperations.UpdateWithChildren(me, item);
						return (int)insertId;
					}
				}
			}
			return 0;
		}

		/// <summary>
		/// Insert or update by Identifier alone, with no Id matching and no relationship writes, so
		/// child objects on the item are not saved.
		/// </summary>
		public static int SaveItemShallow<T>(T item) where T: IBusinessEntity
		{
			if (item != null)
			{
				if (item.Identifier != 0)
				{
					me.Update(item);
					return item.Identifier;
				}
				else
				{
					int result = me.Insert(item);
					if (result > 0)
					{
						long insertId = me.CreateCommand("select last_insert_rowid()").ExecuteScalar<long>();
						return (int)insertId;
					}
				}
			}
			return 0;
		}

		/// <summary>
		/// Saves one by one through SaveItem, so each item gets the same upsert and relationship
		/// writes; a null sequence does nothing.
		/// </summary>
		public static void SaveItems<T>(IEnumerable<T> items) where T : class, IBusinessEntity, IRemoteObject, new()
		{
			if (items != null)
			{
				foreach (T item in items)
				{
					SaveItem<T>(item);
				}
			}
		}

		public static void SaveItemsShallow<T>(IEnumerable<T> items) where T : class, IBusinessEntity, IRemoteObject, new()
		{
			if (items != null)
			{
				foreach (T item in items)
				{
					SaveItemShallow<T>(item);
				}
			}
		}

		/// <summary>
		/// Empties the table named after T without dropping it; the name is quoted in the SQL.
		/// </summary>
		public static void ClearTable<T>() where T: IBusinessEntity, new()
		{
            me.Execute($"delete from \"{typeof(T).Name}\"");
        }

		public static void ClearTable(Type t)
		{
			me.Execute($"delete from \"{t.Name}\"");
		}

		/// <summary>
		/// Deletes by Identifier only; a null item is ignored, and related rows stay in place.
		/// </summary>
		public static void DeleteItem<T>(T item) where T: IBusinessEntity
		{
			if (item != null)
			{
                me.Delete<T>(item.Identifier);
            }
		}

		/// <summary>
		/// Deletes the representation's guests, then the representation, then the record's custom
		/// field values and finally the record. Only objects already on the passed instance are
		/// deleted; verification objects are not deleted here.
		/// </summary>
		public static void DeleteExpenseRecord(ExpenseRecord expenseRecord)
		{
			if (expenseRecord != null)
			{
				if (expenseRecord.Representation != null)
				{
					if (expenseRecord.Representation.Guests != null)
					{
						foreach (Guest guest in expenseRecord.Representation.Guests)
						{
							DeleteItem<Guest>(guest);
						}
					}
					DeleteItem<Representation>(expenseRecord.Representation);
				}

				if (expenseRecord.CustomFieldValues != null)
				{
                    foreach (CustomFieldValue value in expenseRecord.CustomFieldValues)
					{
                        DeleteItem<CustomFieldValue>(value);
					}
				}
				DeleteItem<ExpenseRecord>(expenseRecord);
			}
		}
		#endregion

		#region Count methods

		/// <summary>
		/// Row count of T's table via SQL, without loading rows; SaveImage uses it to skip summing
		/// an empty cache.
		/// </summary>
		public static int CountTable<T>() where T: IBusinessEntity, new()
		{
			string countSql = $"select count (*) from \"{typeof(T).Name}\"";
			SQLiteCommand cmd = me.CreateCommand(countSql);
			return cmd.ExecuteScalar<int>();
		}

		#endregion

		#region Debugging

		/// <summary>
		/// Content rows whose Data column is not null, without their relationships.
		/// </summary>
		public static List<Content> GetContentWithData()
		{
			var items = me.Table<Content>().Where(i => i.Data != null);
			return items.ToList();
		}

		#endregion
	}
}
