/*
 * Picks the concrete verification class for a JSON object by its classType string, so a value
 * typed only as a verification can be read back as the matching entity. It handles reading only:
 * CanWrite is false, so Json.NET writes values with its normal contract and does not call
 * WriteJson.
 */
namespace com.torrolix.mobile.core.BL
{
    using System;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class DynamicConverter : JsonConverter
    {
        /// <summary>
        /// Returns true for every type; which properties use it is set where the converter is
        /// attached.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return true;
        }

        public override bool CanRead { 
            get
            {
                return true;
            }
        }

        public override bool CanWrite {
            get
            {
                return false;
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null becomes a null reference instead of an error from loading an object.
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            JObject jObject = JObject.Load(reader);
            // A missing classType gives null here, which matches no branch, so the method returns
            // null.
            string classType = (string) jObject.Property("classType");

            if (classType == VerificationClassTypeJsonConverter.CAR_SPECIFICATION_VERIFICATION_TYPE)
            {
                // Each branch builds the instance through its own constructor and then lets
                // Populate copy the JSON onto it, so constructor defaults remain for any property
                // the JSON leaves out.
                CarSpecificationVerification retValue = new CarSpecificationVerification();
                serializer.Populate(jObject.CreateReader(), retValue);
                return retValue;
            }
            else if (classType == VerificationClassTypeJsonConverter.RECEIPT_VERIFICATION_TYPE_OLD || 
                     classType == VerificationClassTypeJsonConverter.RECEIPT_VERIFICATION_TYPE)
            {
                // Both the older and the current receipt class names give a ReceiptVerification.
                ReceiptVerification retValue = new ReceiptVerification();
                serializer.Populate(jObject.CreateReader(), retValue);
                return retValue;
            }
            else if (classType == VerificationClassTypeJsonConverter.SUBSISTENCE_ALLOWANCE_SPECIFICATION_VERIFICATION_TYPE)
            {
                TravelExpenseVerification retValue = new TravelExpenseVerification();
                serializer.Populate(jObject.CreateReader(), retValue);
                return retValue;
            }
            else if (classType == VerificationClassTypeJsonConverter.CONGESTION_SPECIFICATION_VERIFICATION_TYPE)
            {
                CongestionSpecificationVerification retValue = new CongestionSpecificationVerification();
                serializer.Populate(jObject.CreateReader(), retValue);
                return retValue;
            }
            else if (classType == VerificationClassTypeJsonConverter.FOOD_BENEFITS_SPECIFICATION_VERIFICATION_TYPE)
            {
                FoodBenefitsSpecificationVerification retValue = new FoodBenefitsSpecificationVerification();
                serializer.Populate(jObject.CreateReader(), retValue);
                return retValue;
            }
            else if (classType == VerificationClassTypeJsonConverter.FUEL_BENEFITS_SPECIFICATION_VERIFICATION_TYPE)
            {
                FuelBenefitsSpecificationVerification retValue = new FuelBenefitsSpecificationVerification();
                serializer.Populate(jObject.CreateReader(), retValue);
                return retValue;
            }

            // An unrecognised classType yields null rather than an exception.
            return null;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }
}
