/*
 * Models one expense record (a receipt) that is both a JSON payload and a SQLite row with
 * one-to-one and one-to-many child rows. The verification is polymorphic: JSON sees one
 * Verification property, but SQLite stores six typed one-to-one slots. VerificationType records
 * which slot is in use; the Verification setter fills the slot that matches the value's ClassType,
 * and the getter reads that slot back. IsLocked takes its answer from the owning report through
 * DataManager whenever ExpenseReportId is set. The category lookups walk from organization to
 * expense management service to category, and IsMarkedCompleted decides whether a receipt-verified
 * record has what it needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite.Net.Attributes;
using Newtonsoft.Json;
using SQLiteNetExtensions.Attributes;
using com.torrolix.mobile.core.SAL;
using Newtonsoft.Json.Converters;
using com.torrolix.mobile.core.DAL;

namespace com.torrolix.mobile.core.BL
{
	/// <summary>
	/// An expense record represents a receipt.
	/// </summary>
    public class ExpenseRecord : BusinessEntityBase, IRemoteObject, IStatusObject
	{

    	[JsonProperty("id"), Indexed]
    	public string Id { get; set; }

    	[JsonProperty("lastUpdated")]
    	public DateTime LastUpdated { get; set; }

    	[JsonProperty("dateCreated")]
    	public DateTime DateCreated { get; set; }

    	[JsonProperty("organizationId")]
    	public string OrganizationId { get; set; }

        /// <summary>
        /// Backing value that is used only while the record has no ExpenseReportId.
        /// </summary>
        private bool _isLocked;

        [JsonProperty("isLocked")]
        public bool IsLocked
        {
            get
            {
                // A record inside a report takes the report's lock state, so the stored _isLocked
                // is ignored and assigning IsLocked has no visible effect until ExpenseReportId is
                // empty.
                if (!string.IsNullOrEmpty(ExpenseReportId))
                {
                    return DataManager.ExpenseReportLocked(ExpenseReportId);
                }
                return _isLocked;
            }
            set
            {
                _isLocked = value;
            }
        }

    	[JsonProperty("representation")]
        [OneToOne]
        public Representation Representation { get; set; }

    	[JsonProperty("customFields")]
        [OneToMany]
        public List<CustomFieldValue> CustomFieldValues { get; set; }

        /// <summary>
        /// Ignore keeps this out of SQLite, which persists the typed slots below instead. JSON
        /// reads and writes it through DynamicConverter.
        /// </summary>
        [JsonProperty("verification"), 
        JsonConverter(typeof(DynamicConverter))]
        [Ignore]
        public IVerification Verification 
        {
            get
            {
                // VerificationType picks which slot to return. UNKNOWN, or any type not listed,
                // returns null even if some slot still holds an object.
                if (VerificationType == VerificationType.CAR_SPECIFICATION)
                {
                    return CarSpecificationVerification;
                }
                if (VerificationType == VerificationType.RECEIPT)
                {
                    return ReceiptVerification;
                }
                if (VerificationType == VerificationType.SUBSISTENCE_ALLOWANCE)
                {
                    return TravelExpenseVerification;
                }
                if (VerificationType == VerificationType.BENEFIT)
                {
                    return CongestionSpecificationVerification;
                }
                if (VerificationType == VerificationType.FOOD_BENEFIT)
                {
                    return FoodBenefitsSpecificationVerification;
                }
                if (VerificationType == VerificationType.FUEL_BENEFITS)
                {
                    return FuelBenefitsSpecificationVerification;
                }

                return null;
            }

            set
            {
                // The value must not be null, because ClassType is read before any check. Each
                // branch sets only its own slot and the discriminator and leaves the other slots
                // as they were.
                if (value.ClassType == VerificationType.CAR_SPECIFICATION)
                {
                    // The as cast yields null when the object's runtime type does not match its
                    // ClassType. VerificationType is still set, so the getter then returns null.
                    CarSpecificationVerification = value as CarSpecificationVerification;
                    VerificationType = VerificationType.CAR_SPECIFICATION;
                }
                else if (value.ClassType == VerificationType.RECEIPT)
                {
                    ReceiptVerification = value as ReceiptVerification;
                    VerificationType = VerificationType.RECEIPT;
                }
                else if (value.ClassType == VerificationType.SUBSISTENCE_ALLOWANCE)
                {
                    TravelExpenseVerification = value as TravelExpenseVerification;
                    VerificationType = VerificationType.SUBSISTENCE_ALLOWANCE;
                }
                else if (value.ClassType == VerificationType.BENEFIT)
                {
                    CongestionSpecificationVerification = value as CongestionSpecificationVerification;
                    VerificationType = VerificationType.BENEFIT;
                }
                else if (value.ClassType == VerificationType.FOOD_BENEFIT)
                {
                    FoodBenefitsSpecificationVerification = value as FoodBenefitsSpecificationVerification;
                    VerificationType = VerificationType.FOOD_BENEFIT;
                }
                else if (value.ClassType == VerificationType.FUEL_BENEFITS)
                {
                    FuelBenefitsSpecificationVerification = value as FuelBenefitsSpecificationVerification;
                    VerificationType = VerificationType.FUEL_BENEFITS;
                }
                else
                {
                    // An unrecognised ClassType stores nothing and marks the record UNKNOWN, so
                    // the getter returns null afterwards.
                    VerificationType = VerificationType.UNKNOWN;
                }
            }
        }

        /// <summary>
        /// Kept out of JSON but stored in SQLite. It is the discriminator that lets the
        /// Verification getter pick the right slot after a reload.
        /// </summary>
        [JsonIgnore]
        public VerificationType VerificationType { get; set; }

        [JsonIgnore]
        [OneToOne]
        public CarSpecificationVerification CarSpecificationVerification { get; set; }

        [JsonIgnore]
        [OneToOne]
        public ReceiptVerification ReceiptVerification { get; set; }

        [JsonIgnore]
        [OneToOne]
        public TravelExpenseVerification TravelExpenseVerification { get; set; }

        [JsonIgnore]
        [OneToOne]
        public CongestionSpecificationVerification CongestionSpecificationVerification { get; set; }

        [JsonIgnore]
        [OneToOne]
        public FoodBenefitsSpecificationVerification FoodBenefitsSpecificationVerification { get; set; }

        [JsonIgnore]
        [OneToOne]
        public FuelBenefitsSpecificationVerification FuelBenefitsSpecificationVerification { get; set; }
        
    	[JsonProperty("expenseReportId")]
        public string ExpenseReportId { get; set; }

    	/// <summary>
    	/// Written as the enum member's name rather than its number.
    	/// </summary>
    	[JsonProperty("status"), JsonConverter(typeof(StringEnumConverter))]
        public StatusType Status { get; set; }

        [JsonProperty("delete")]
        public bool Delete { get; set; }

        [ForeignKey(typeof(Receipt))]
        [JsonIgnore]
        public int ReceiptId { get; set; }

        /// <summary>
        /// Integer key of the local ExpenseReport row. It is separate from the string
        /// ExpenseReportId that is carried in JSON.
        /// </summary>
        [ForeignKey(typeof(ExpenseReport))]
        [JsonIgnore]
        public int ExpenseReportIdentifier { get; set; }

        public ExpenseRecord()
        {
            // Starts with an empty list so that code can add custom field values without checking
            // for null first.
            CustomFieldValues = new List<CustomFieldValue>();
        }

        [JsonProperty("categoryId")]
        public string CategoryId { get; set; }
        
        [JsonProperty("paymentTypeId")]
        public string PaymentTypeId { get; set; }
        
        [JsonProperty("overrideAutomaticAccounting")]
        public bool OverrideAutomaticAccounting { get; set; }
        
        [JsonProperty("projectId")]
        public string ProjectId { get; set; }
        
        [JsonProperty("costCenterId")]
        public string CostCenterId { get; set; }
        
        [JsonProperty("action")]
        public string action { get; set; }

        [JsonProperty("fuelBenefitSpecificationId")]
        public string FuelBenefitSpecificationId { get; set; }

        [JsonProperty("approvalComment")]
        public string ApprovalComment { get; set; }

        /// <summary>
        /// Derived from Status: true only for StatusType.APPROVAL. It is neither stored nor
        /// serialized, and the empty private setter discards anything assigned to it.
        /// </summary>
        [JsonIgnore, Ignore]
        public bool IsApproved 
        {
            get
            {
                if (Status == StatusType.APPROVAL)
                {
                    return true;
                }
                return false;
            }
            private set {}
        }

        /// <summary>
        /// Get the expense category for this expense record.
        /// </summary>
        public ExpenseCategory GetExpenseCategory()
        {
            return GetExpenseCategory(OrganizationId, CategoryId);
        }

        /// <summary>
        /// Resolves the organization through CoreFacade, takes the first expense management
        /// service, then the first category whose Id matches. A missing organization, service or
        /// category at any step gives null.
        /// </summary>
        public static ExpenseCategory GetExpenseCategory(string organizationId, string categoryId)
        {
            ExpenseCategory category = null;
            Organization org = CoreFacade.Instance.GetOrganization(organizationId);
            if (org != null)
            {
                Service service = org.Services.FirstOrDefault(s => s.ClassType == Service.ServiceType.EXPENSE_MANAGEMENT_SERVICE);
                if (service != null)
                {
                    category = service.Categories.FirstOrDefault(c => c.Id == categoryId);
                }
            }

            return category;
        }

        /// <summary>
        /// Does the same walk without the CoreFacade lookup, using the organization passed in and
        /// this record's CategoryId. A null organization gives null.
        /// </summary>
        public ExpenseCategory GetExpenseCategory(Organization org)
        {
            ExpenseCategory category = null;
            if (org != null)
            {
                Service service = org.Services.FirstOrDefault(s => s.ClassType == Service.ServiceType.EXPENSE_MANAGEMENT_SERVICE);
                if (service != null)
                {
                    category = service.Categories.FirstOrDefault(c => c.Id == CategoryId);
                }
            }

            return category;
        }

        /// <summary>
        /// True only for StatusType.REJECTED. It is not stored, and assignments are discarded.
        /// </summary>
        [JsonIgnore, Ignore]
        public bool IsRejected 
        {
            get
            {
                if (Status == StatusType.REJECTED)
                {
                    return true;
                }
                return false;
            }
            private set {}
        }

        /// <summary>
        /// Indicates whether all required sub entities has been added to the expense record.
        /// Currently only checked for receipts
        /// </summary>
        /// <returns>True if the expense record is completed, false otherwise</returns>
        public bool IsMarkedCompleted()
        {
            // Starts as true, so every record whose verification type is not RECEIPT counts as
            // completed.
            var completed = true;
            if (VerificationType == VerificationType.RECEIPT)
            {
                // ReceiptVerification must be non-null when the type is RECEIPT, because it is
                // dereferenced below without a check.
                var verification = ReceiptVerification;
                if (string.IsNullOrEmpty(CategoryId))
                {
                    completed = false;
                }

                // The attachment check runs only if a category is set, since a missing category
                // has already decided the result.
                if (completed)
                {
                    // A RECEIPT_VERIFICATION attachment is required. For example, content holding
                    // only another attachment type gives false.
                    if (verification.Content == null)
                    {
                        completed = false;
                    }
                    else if (verification.Content.Find(c => c.Type == Content.AttachmentType.RECEIPT_VERIFICATION) == null)
                    {
                        completed = false;
                    }
                }

                // A private card transaction overrides everything above. With an empty CategoryId
                // and no content, IsPrivate true still returns true.
                if (verification.CardTransaction != null && verification.CardTransaction.IsPrivate)
                {
                    completed = true;
                }
            }

            return completed;
        }
    }
}
