/*
 * Translates the VerificationType enum to and from the fully qualified class names that the server
 * puts in classType. ReadJson and WriteJson each map one string per kind, in matching pairs, and
 * DynamicConverter compares against the same constants to choose which entity to create.
 */
namespace com.torrolix.mobile.core.BL
{
    using System;
    using Newtonsoft.Json;

    public class VerificationClassTypeJsonConverter : JsonConverter
    {
        public const string CAR_SPECIFICATION_VERIFICATION_TYPE = "com.torrolix.economy.accounting.travel.CarSpecification";
        /// <summary>
        /// Accepted only when reading. WriteJson never produces it, so a receipt read with this
        /// name is written back with RECEIPT_VERIFICATION_TYPE.
        /// </summary>
        public const string RECEIPT_VERIFICATION_TYPE_OLD = "com.torrolix.document.Receipt";
        public const string RECEIPT_VERIFICATION_TYPE = "com.torrolix.economy.accounting.travel.ReceiptVerification";
        /// <summary>
        /// This is SubsistenceAllowance in app. TRAVEL_EXPENSE is kept to keep consistency with server side implementation.
        /// </summary>
        public const string SUBSISTENCE_ALLOWANCE_SPECIFICATION_VERIFICATION_TYPE = "com.torrolix.economy.accounting.travel.TravelExpense";
        public const string CONGESTION_SPECIFICATION_VERIFICATION_TYPE = "com.torrolix.economy.accounting.travel.CongestionSpecification";
        public const string FOOD_BENEFITS_SPECIFICATION_VERIFICATION_TYPE = "com.torrolix.economy.accounting.travel.FoodBenefitsSpecification";
        public const string FUEL_BENEFITS_SPECIFICATION_VERIFICATION_TYPE = "com.torrolix.economy.accounting.travel.FuelBenefitsSpecification";
        public const string UNKNOWN_VERIFICATION_TYPE = "";

        /// <summary>
        /// True for every type; the properties that use it are the ones carrying its JsonConverter
        /// attribute.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return true;
        }

        public override bool CanRead
        { 
            get
            {
                return true;
            }
        }

        public override bool CanWrite {
            get
            {
                return true;
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Compares the raw token value with each constant in turn, and the first match decides
            // the enum value.
            if (reader.Value.Equals(RECEIPT_VERIFICATION_TYPE) || reader.Value.Equals(RECEIPT_VERIFICATION_TYPE_OLD))
            {
                return VerificationType.RECEIPT;
            }
            else if (reader.Value.Equals(CAR_SPECIFICATION_VERIFICATION_TYPE))
            {
                return VerificationType.CAR_SPECIFICATION;
            }
            else if (reader.Value.Equals(SUBSISTENCE_ALLOWANCE_SPECIFICATION_VERIFICATION_TYPE))
            {
                return VerificationType.SUBSISTENCE_ALLOWANCE;
            }
            else if (reader.Value.Equals(CONGESTION_SPECIFICATION_VERIFICATION_TYPE))
            {
                // The congestion class name maps to BENEFIT, not to a congestion-named value.
                return VerificationType.BENEFIT;
            }
            else if (reader.Value.Equals(FOOD_BENEFITS_SPECIFICATION_VERIFICATION_TYPE))
            {
                return VerificationType.FOOD_BENEFIT;
            }
            else if (reader.Value.Equals(FUEL_BENEFITS_SPECIFICATION_VERIFICATION_TYPE))
            {
                return VerificationType.FUEL_BENEFITS;
            }

            // Any other string becomes UNKNOWN instead of an error.
            return VerificationType.UNKNOWN;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // The value arrives boxed, and Equals on the boxed enum compares both type and value,
            // so each branch matches only its own member.
            if (value.Equals(VerificationType.CAR_SPECIFICATION))
            {
                serializer.Serialize(writer, CAR_SPECIFICATION_VERIFICATION_TYPE);
            }
            else if (value.Equals(VerificationType.RECEIPT))
            {
                serializer.Serialize(writer, RECEIPT_VERIFICATION_TYPE);
            }
            else if (value.Equals(VerificationType.SUBSISTENCE_ALLOWANCE))
            {
                serializer.Serialize(writer, SUBSISTENCE_ALLOWANCE_SPECIFICATION_VERIFICATION_TYPE);
            }
            else if (value.Equals(VerificationType.BENEFIT))
            {
                serializer.Serialize(writer, CONGESTION_SPECIFICATION_VERIFICATION_TYPE);
            }
            else if (value.Equals(VerificationType.FOOD_BENEFIT))
            {
                serializer.Serialize(writer, FOOD_BENEFITS_SPECIFICATION_VERIFICATION_TYPE);
            }
            else if (value.Equals(VerificationType.FUEL_BENEFITS))
            {
                serializer.Serialize(writer, FUEL_BENEFITS_SPECIFICATION_VERIFICATION_TYPE);
            }
            else
            {
                // Reached for UNKNOWN and for any enum member without its own branch.
                serializer.Serialize(writer, UNKNOWN_VERIFICATION_TYPE);
            }
        }
    }
}
