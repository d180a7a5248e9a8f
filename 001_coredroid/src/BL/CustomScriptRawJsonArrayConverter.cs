/*
 * Turns a JSON array into a CustomFieldScriptPresets or a CustomFieldScriptHistory whose data
 * property holds the array's text. CustomFieldScriptListResourceList uses it for its presets and
 * history properties. Only reading is supported, and WriteJson throws.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace com.torrolix.mobile.core.BL
{
	class CustomScriptRawJsonArrayConverter : JsonConverter
	{
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // JArray.Load throws a JsonReaderException if the current token is not an array. For
            // any target type other than the two below, null is returned.
            JArray jsonArray = JArray.Load(reader);
            if (objectType == typeof(CustomFieldScriptPresets))
            {
                return new CustomFieldScriptPresets() { PresetsData = jsonArray.ToString() };
            }
            if (objectType == typeof(CustomFieldScriptHistory))
            {
                return new CustomFieldScriptHistory() { HistoryData = jsonArray.ToString() };
            }
            return null;
        }
		
		public override bool CanConvert(Type objectType)
		{
			return true;
		}
	}
}
