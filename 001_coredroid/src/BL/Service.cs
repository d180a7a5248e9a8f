/*
 * Describes a service an organization offers, read from JSON and stored locally with its
 * categories, cost centers, projects and payment types as child rows. ClassType arrives as a
 * server class-name string. ServiceClassTypeJsonConverter turns that string into the ServiceType
 * enum and back, so other code tests the enum rather than the string.
 */
using com.torrolix.mobile.core.SAL;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;
using System.Collections.Generic;

namespace com.torrolix.mobile.core.BL
{
	public class Service : BusinessEntityBase, IRemoteObject
	{
		[JsonProperty("id")]
		[Indexed]
		public string Id { get; set; }

		[JsonProperty("classType")]
		[JsonConverter(typeof(ServiceClassTypeJsonConverter))]
		public ServiceType ClassType { get; set; }

		/// <summary>
		/// Local integer link to the owning organization, kept out of JSON.
		/// </summary>
		[ForeignKey(typeof(Organization))]
		[JsonIgnore]
		public int OrganizationId { get; set; }

		[JsonProperty("requireVerificationNumber")]
		public bool RequireVerificationNumber { get; set; }

		[JsonProperty("expenseBaseCurrency")]
		public string ExpenseBaseCurrency { get; set; }

		[JsonProperty("categories")]
		[OneToMany]
		public List<ExpenseCategory> Categories { get; set; }

		[JsonProperty("userCanTakeBackReports")]
		public bool UserCanTakeBackReports { get; set; }

		/// <summary>
		/// Read and written by member name through StringEnumConverter.
		/// </summary>
		[JsonProperty("defaultDistanceUnit")]
		[JsonConverter(typeof(StringEnumConverter))]
		public CarSpecificationVerification.DistanceUnitType DefaultDistanceUnit { get; set; }

		[JsonProperty("amountPerDistanceUnitIsEditable")]
		public bool AmountPerDistanceUnitIsEditable { get; set; }

		[JsonProperty("usesCostCenters")]
		public bool UsesCostCenters { get; set; }

		[JsonProperty("usesProjects")]
		public bool UsesProjects { get; set; }

		[JsonProperty("costCenters")]
		[OneToMany]
		public List<CostCenter> CostCenters { get; set; }

		[JsonProperty("projects")]
		[OneToMany]
		public List<Project> Projects { get; set; }

		[JsonProperty("paymentTypes")]
		[OneToMany]
		public List<PaymentType> PaymentTypes { get; set; }

		[JsonProperty("taxAccountingNumberId")]
		public string TaxAccountingNumberId { get; set; }

		[JsonProperty("showOpenEmailField")]
		public bool ShowOpenEmailField { get; set; }

		[JsonProperty("useNewMileageView")]
		public bool UseNewMileageView { get; set; }

		[JsonProperty("accountingSettingsCountryCode")]
		public string AccountingSettingsCountryCode { get; set; }

		/// <summary>
		/// UNKNOWN stands for every class name the converter does not recognise.
		/// </summary>
		public enum ServiceType
		{
			EXPENSE_MANAGEMENT_SERVICE,
			NEWS_FEED_SERVICE,
			UNKNOWN
		};

    }

	public class ServiceClassTypeJsonConverter : JsonConverter
	{
		private const string EXPENSE_MANAGEMENT_SERVICE = "com.torrolix.consumer.service.ExpenseManagementService";
		private const string NEWS_FEED_SERVICE = "com.torrolix.consumer.service.NewsFeedService";
		private const string UNKNOWN_SERVICE = "";

		/// <summary>
		/// Returning false means this converter is used only where an attribute attaches it, as on
		/// ClassType, and not when added to a serializer's converter list.
		/// </summary>
		public override bool CanConvert(System.Type objectType)
		{
			return false;
		}

		public override bool CanRead
		{
			get
			{
				return true;
			}
		}

		public override bool CanWrite
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Compares the token's value with the two known class names; any other value maps to
		/// UNKNOWN.
		/// </summary>
		public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (reader.Value.Equals(EXPENSE_MANAGEMENT_SERVICE))
			{
				return Service.ServiceType.EXPENSE_MANAGEMENT_SERVICE;
			}
			else if (reader.Value.Equals(NEWS_FEED_SERVICE))
			{
				return Service.ServiceType.NEWS_FEED_SERVICE;
			}
			return Service.ServiceType.UNKNOWN;
		}

		/// <summary>
		/// Writes the class name matching the enum value. UNKNOWN, and any value not matched, is
		/// written as UNKNOWN_SERVICE, which reads back as UNKNOWN, so a round trip keeps the enum
		/// value.
		/// </summary>
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			if (value.Equals(Service.ServiceType.EXPENSE_MANAGEMENT_SERVICE))
			{
				serializer.Serialize(writer, EXPENSE_MANAGEMENT_SERVICE);
			}
			else if (value.Equals(Service.ServiceType.NEWS_FEED_SERVICE))
			{
				serializer.Serialize(writer, NEWS_FEED_SERVICE);
			}
			else
			{
				serializer.Serialize(writer, UNKNOWN_SERVICE);
			}
		}
	}
}
