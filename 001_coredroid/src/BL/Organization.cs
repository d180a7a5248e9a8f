/*
 * Models an organization linked to a person, read from JSON and cached in SQLite, with its
 * address, employee, services and custom field definitions as related rows. The class-level
 * JsonPathConverter takes over reading and writing, and the dotted settings names pass through it.
 * The computed members each use the first service whose ClassType is EXPENSE_MANAGEMENT_SERVICE;
 * any later service of that type is not examined.
 */
using com.torrolix.mobile.core.SAL;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace com.torrolix.mobile.core.BL
{
	[JsonConverter(typeof(JsonPathConverter))]
	public class Organization : BusinessEntityBase, IRemoteObject
	{
		[JsonProperty("id")]
		[Indexed]
		public string Id { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("vat")]
		public string Vat { get; set; }

		[JsonProperty("phone")]
		public string Phone { get; set; }

		[JsonProperty("address")]
		[OneToOne]
		public Address Address { get; set; }

		[JsonProperty("classType")]
		public string ClassType { get; set; }

		[JsonProperty("iconId")]
		public String IconId { get; set; }

		[JsonProperty("employee")]
		[OneToOne]
		public Employee Employee { get; set; }

		[JsonProperty("services")]
		[OneToMany]
		public List<Service> Services { get; set; }

		[JsonProperty("status")]
		[JsonConverter(typeof(StringEnumConverter))]
		public StatusType Status { get; set; }

		[JsonProperty("lastUpdated")]
		public DateTime LastUpdated { get; set; }

		[JsonProperty("isDefault")]
		public bool IsDefault { get; set; }

		[JsonProperty("customFieldDefinitions")]
		[OneToMany]
		public List<CustomFieldDefinition> CustomFieldDefinitions { get; set; }

		[JsonProperty("settings.design.menuLogoUrl")]
		public string MenuLogoUrl { get; set; }

		[JsonProperty("settings.design.backgroundImageUrl")]
		public string BackgroundImageUrl { get; set; }

		[JsonProperty("settings.design.darkAccentColor")]
		public string DarkAccentColor { get; set; }

		[JsonProperty("settings.design.favIconUrl")]
		public string FavIconUrl { get; set; }

		[JsonProperty("settings.design.iconUrl")]
		public string IconUrl { get; set; }

		[JsonProperty("settings.design.logoUrl")]
		public string LogoUrl { get; set; }

		[JsonProperty("settings.design.accentColor")]
		public string AccentColor { get; set; }

		[JsonProperty("settings.mileageFromMandatory")]
		public bool MileageFromMandatory { get; set; }

		[JsonIgnore]
		public string Settings { get; set; }

		[JsonProperty("settings.userUISettings.hideAccountNumber")]
		public bool HideAccountNumber { get; set; }

		[JsonProperty("settings.useMyPurchases")]
		public bool UseMyPurchases { get; set; }

		/// <summary>
		/// Local-only timestamp that is never read from or written to JSON.
		/// </summary>
		[JsonIgnore]
		public DateTime LastCached { get; set; }


		/// <summary>
		/// True only when an expense service exists and has at least one category. The empty setter
		/// discards values so the result stays derived, and Ignore keeps it out of the table.
		/// </summary>
		[JsonIgnore]
		[Ignore]
		public bool UsesExpenseCategories
		{
			get
			{
				if (Services != null)
				{
					var service = Services.Where(s => s.ClassType == Service.ServiceType.EXPENSE_MANAGEMENT_SERVICE).FirstOrDefault();
					if (service != null && service.Categories != null && service.Categories.Count > 0)
						return true;
				}
				return false;
			}
			set { }
		}

		/// <summary>
		/// True when at least one definition is Mandatory; null definitions give false.
		/// </summary>
		[JsonIgnore]
		[Ignore]
		public bool HasRequiredFields
		{
			get
			{
				if (CustomFieldDefinitions != null)
				{
					var required = CustomFieldDefinitions.Where(d => d.Mandatory).FirstOrDefault();
					return required != null;
				}

				return false;
			}
			set { }
		}

		/// <summary>
		/// Null Services, no expense service, or a null or empty category list each give false.
		/// </summary>
		public bool HasCategoryType(ExpenseCategoryType type)
		{
			if (Services != null)
			{
				var service = Services.Where(s => s.ClassType == Service.ServiceType.EXPENSE_MANAGEMENT_SERVICE).FirstOrDefault();
				if (service != null && service.Categories != null && service.Categories.Count > 0)
				{
					return service.Categories.Where(c => c.CategoryType == type).FirstOrDefault() != null;
				}
			}	
			return false;
		}

		/// <summary>
		/// Counts categories of the given type, so two or more matches give true and a single match
		/// gives false.
		/// </summary>
		public bool HasMultipleCategoryTypes(ExpenseCategoryType type)
		{
			if (Services != null)
			{
				var service = Services.Where(s => s.ClassType == Service.ServiceType.EXPENSE_MANAGEMENT_SERVICE).FirstOrDefault();
				if (service != null && service.Categories != null && service.Categories.Count > 0)
				{
					return service.Categories.Where(c => c.CategoryType == type).Count() > 1;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the first category of that type, or null when none matches or the service data
		/// is missing.
		/// </summary>
		public ExpenseCategory GetExpenseCategory(ExpenseCategoryType type)
		{
			if (Services != null)
			{
				var service = Services.Where(s => s.ClassType == Service.ServiceType.EXPENSE_MANAGEMENT_SERVICE).FirstOrDefault();
				if (service != null && service.Categories != null && service.Categories.Count > 0)
				{
					return service.Categories.Where(c => c.CategoryType == type).FirstOrDefault();
				}
			}
			return null;
		}

		/// <summary>
		/// Returns null unless the first expense service sets RequireVerificationNumber.
		/// </summary>
		public string GetVerificationNumber()
		{			
			if (Services != null)
			{
				var service = Services.Where(s => s.ClassType == Service.ServiceType.EXPENSE_MANAGEMENT_SERVICE).FirstOrDefault();
				if (service != null && service.RequireVerificationNumber)
				{	
					// Next(1000000) yields 0 to 999999, and D6 pads with leading zeros, so 4217
					// becomes 004217.
					var randomNumber = new Random().Next(1000000);
					return randomNumber.ToString("D6");
				}

			}
			return null;
		}
						
		/// <summary>
		/// Local integer link to the owning person, not sent in JSON.
		/// </summary>
		[ForeignKey(typeof(Person))]
		[JsonIgnore]
		public int PersonId { get; set; }

	}
}
