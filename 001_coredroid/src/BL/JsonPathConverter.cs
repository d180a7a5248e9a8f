namespace com.torrolix.mobile.core.BL
{
    using System;
    using System.Linq;
    using System.Reflection;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using SQLiteNetExtensions.Attributes;

    /// <summary>
    /// Class JsonPathConverter.
    /// </summary>
    internal class JsonPathConverter : JsonConverter
    {
        /// <summary>
        /// Reads the json.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="objectType">Type of the object.</param>
        /// <param name="existingValue">The existing value.</param>
        /// <param name="serializer">The serializer.</param>
        /// <returns>System.Object.</returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JObject jo = JObject.Load(reader);
            // Requires a public parameterless constructor on the target type.
            object obj = Activator.CreateInstance(objectType);

            // Only properties with both a getter and a setter are filled. Read-only computed
            // properties are left alone.
            foreach (PropertyInfo propertyInfo in objectType.GetProperties().Where(p => p.CanRead && p.CanWrite))
            {
                var jsonProperty = propertyInfo.GetCustomAttributes(true).OfType<JsonPropertyAttribute>().FirstOrDefault();
                // Uses the JsonProperty name when present, otherwise the CLR property name.
                var name = jsonProperty != null ? jsonProperty.PropertyName : propertyInfo.Name;
                // SelectToken treats the name as a path, so a dotted name such as "a.b" reads a
                // nested value rather than a top-level key.
                JToken token = jo.SelectToken(name);
                // Missing or explicit-null tokens are skipped, so the property keeps whatever the
                // default constructor set.
                if (token != null && token.Type != JTokenType.Null)
                {
                    object val = token.ToObject(propertyInfo.PropertyType, serializer);
                    propertyInfo.SetValue(obj, val, null);
                }
            }

            return obj;
        }


        /// <summary>
        /// Determines whether this instance can convert the specified object type.
        /// </summary>
        /// <param name="objectType">Type of the object.</param>
        /// <returns><c>true</c> if this instance can convert the specified object type; otherwise, <c>false</c>.</returns>
        public override bool CanConvert(Type objectType)
        {
            // Returning false keeps this converter from being picked up globally. It still applies
            // where attached with a JsonConverter attribute.
            return false;
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="JsonPathConverter"/> can write.
        /// </summary>
        /// <value><c>true</c> if this instance can write; otherwise, <c>false</c>.</value>
        public override bool CanWrite
        {
            get { return false; }
        }

        /// <summary>
        /// Writes the json.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="value">The value.</param>
        /// <param name="serializer">The serializer.</param>
        /// <exception cref="System.NotSupportedException"></exception>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
