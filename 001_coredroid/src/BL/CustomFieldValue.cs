/*
 * Holds the server records for custom field values, OCR results, beacons and permissions, each
 * read from JSON by its JsonProperty names and stored in SQLite. The int properties marked
 * ForeignKey and JsonIgnore are local database links only. SQLiteNetExtensions uses them to load
 * the OneToOne and OneToMany members: CustomFieldValueTag.CustomFieldValueId backs
 * CustomFieldValue.Tag, and Suggestions.OcrResultId backs OCRResponse.Suggestions. A
 * CustomFieldValue keeps its value in whichever typed slot fits.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SQLite.Net.Attributes;
using System;
using System.Collections.Generic;
using System.Web;
using SQLiteNetExtensions.Attributes;
using com.torrolix.mobile.core.SAL;

namespace com.torrolix.mobile.core.BL
{
    /// <summary>
    /// A tag with both an id and a value (such as a value "Ja" and key "100" so we can always know which is which).
    /// </summary>
    public class CustomFieldValueTag : BusinessEntityBase, IRemoteObjectExternal
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("externalId")]
        public string ExternalId { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("sortOrder")]
        public int SortOrder { get; set; }

        /// <summary>
        /// Points back at the owning CustomFieldValue row so its OneToOne Tag can be loaded; not
        /// part of the JSON.
        /// </summary>
        [ForeignKey(typeof(CustomFieldValue))]
        [JsonIgnore]
        public int CustomFieldValueId { get; set; }
    }

    public class CustomFieldValue : BusinessEntityBase, IRemoteObject
    {
        [JsonProperty("id")]
        [Indexed]
        public string Id { get; set; }

        /// <summary>
        /// String id of the definition this value belongs to; it carries no relation attribute, so
        /// the database layer does not resolve it.
        /// </summary>
        [JsonProperty("fieldDefinitionId")]
        public string FieldDefinitionId { get; set; }

        [JsonProperty("stringValue")]
        public string StringValue { get; set; }

        /// <summary>
        /// The typed slots are nullable, so a slot absent from the JSON stays null and is distinct
        /// from zero, false or any date.
        /// </summary>
        [JsonProperty("dateValue")]
        public DateTime? DateValue { get; set; }

        [JsonProperty("integerValue")]
        public int? IntValue { get; set; }

        [JsonProperty("booleanValue")]
        public bool? BooleanValue { get; set; }

        [JsonProperty("doubleValue")]
        public double? DoubleValue { get; set; }

        /// <summary>
        /// A plain bool, so it reads as false when "delete" is absent from the JSON.
        /// </summary>
        [JsonProperty("delete")]
        public bool Delete { get; set; }

        [JsonProperty("key")]
        public string Key { get; set; }

        /// <summary>
        /// Loaded through CustomFieldValueTag.CustomFieldValueId rather than a key on this class.
        /// </summary>
        [JsonProperty("tag")]
        [OneToOne]
        public CustomFieldValueTag Tag { get; set; }

        [JsonProperty("customKey")]
        public string CustomKey { get; set; }

        /// <summary>
        /// Foreign key for when it's a run for an ocr object (such as receipt).
        /// </summary>
        [ForeignKey(typeof(Receipt))]
        [JsonIgnore]
        public int ReceiptId { get; set; }

        /// <summary>
        /// Like ReceiptId, each of these int links stays 0 unless set to a row of that record type,
        /// and none of them travels in JSON.
        /// </summary>
        [ForeignKey(typeof(ExpenseRecord))]
        [JsonIgnore]
        public int ExpenseRecordId { get; set; }

        [ForeignKey(typeof(ReceiptVerification))]
        [JsonIgnore]
        public int ReceiptVerificationId { get; set; }

        [ForeignKey(typeof(ExpenseReport))]
        [JsonIgnore]
        public int ExpenseReportId { get; set; }

        [ForeignKey(typeof(CarSpecificationVerification))]
        [JsonIgnore]
        public int CarSpecificationVerificationId { get; set; }

        [ForeignKey(typeof(TravelExpenseVerification))]
        [JsonIgnore]
        public int TravelExpenseVerificationId { get; set; }

        [ForeignKey(typeof(CongestionSpecificationVerification))]
        [JsonIgnore]
        public int CongestionSpecificationVerificationId { get; set; }

		[ForeignKey(typeof(FoodBenefitsSpecificationVerification))]
		[JsonIgnore]
		public int FoodBenefitsSpecificationVerificationId { get; set; }

		[ForeignKey(typeof(FuelBenefitsSpecificationVerification))]
		[JsonIgnore]
		public int FuelBenefitsSpecificationVerificationId { get; set; }
    }

    /// <summary>
    /// Whole OCR-Response for a receipt.
    /// </summary>
    public class OCRResponse : BusinessEntityBase, IRemoteObject
    {
        [JsonProperty("id")]
        [Indexed]
        public string Id { get; set; }

        [JsonProperty("renderUrl")]
        public string RenderUrl { get; set; }

        /// <summary>
        /// Resolved through Suggestions.OcrResultId.
        /// </summary>
        [JsonProperty("suggestions")]
        [OneToOne]
        public Suggestions Suggestions { get; set; }

        [ForeignKey(typeof(Content))]
        [JsonIgnore]
        public int ContentId { get; set; }
    }

    /// <summary>
    /// Suggestions
    /// </summary>
    public class Suggestions : BusinessEntityBase, IRemoteObject
    {
        [JsonProperty("id")]
        [Indexed]
        public string Id { get; set; }

        [JsonProperty("purchaseDate")]
        public DateTime? PurchaseDate { get; set; }

        [JsonProperty("amount")]
        public double? Amount { get; set; }

        [JsonProperty("taxAmount")]
        public double? TaxAmount { get; set; }

        /// <summary>
        /// Needs a foreign key on Store pointing back here for the OneToOne to load.
        /// </summary>
        [JsonProperty("store")]
        [OneToOne]
        public Store Store { get; set; }

        [JsonProperty("currency")]
        public string Currency { get; set; }

        [JsonProperty("paymentTypeId")]
        public string PaymentTypeId { get; set; }

        [JsonProperty("categoryId")]
        public string CategoryId { get; set; }

        [ForeignKey(typeof(OCRResponse))]
        [JsonIgnore]
        public int OcrResultId { get; set; }

        /// <summary>
        /// Filled through ExpenseCategory.SuggestionsId, the foreign key on the category side.
        /// </summary>
        [JsonProperty("categories")]
        [OneToMany]
        public List<ExpenseCategory> Categories { get; set; }
    }

    /// <summary>
    /// Beacon
    /// </summary>
    public class Beacon 
    {
        /// <summary>
        /// Unlike the other classes here, Beacon has no base class, Id or foreign key; it is only a
        /// JSON shape.
        /// </summary>
        [JsonProperty("uuid")]
        public string UUID { get; set; }

        [JsonProperty("major")]
        public int Major { get; set; }

        [JsonProperty("minor")]
        public int Minor { get; set; }
    }

    /// <summary>
    /// Permission
    /// </summary>
    public class Permissions : BusinessEntityBase, IRemoteObject
    {
        [JsonProperty("id")]
        [Indexed]
        public string Id { get; set; }

        [JsonProperty("useStoreCoupons")]
        public bool UseStoreCoupons { get; set; }

        [JsonProperty("showCashRegisterDemo")]
        public bool ShowCashRegisterDemo { get; set; }

        /// <summary>
        /// Links the permission row to its Person in SQLite; not sent in JSON.
        /// </summary>
        [ForeignKey(typeof(Person))]
        [JsonIgnore]
        public int PersonId { get; set; }
    }
}
