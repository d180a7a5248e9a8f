/*
 * Adapts Newtonsoft.Json to RestSharp's serializer and deserializer interfaces, and adds a second
 * adapter that sends a request body as the object's own text. The JSON adapter keeps one static
 * settings object for both directions.
 */
using System;
using RestSharp;
using RestSharp.Deserializers;
using System.Web;
using Newtonsoft.Json;

namespace com.torrolix.mobile.core
{
	class CustomConverter : RestSharp.Serializers.ISerializer, RestSharp.Deserializers.IDeserializer
	{

		/// <summary>
		/// Used for both Serialize and Deserialize, so nulls are written explicitly and dates use
		/// ISO format in UTC.
		/// </summary>
		private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
		{
			NullValueHandling = NullValueHandling.Include,
			DateFormatHandling = DateFormatHandling.IsoDateFormat,
			DateTimeZoneHandling = DateTimeZoneHandling.Utc
		};
		public string Serialize (object obj)
		{
			return JsonConvert.SerializeObject (obj, Newtonsoft.Json.Formatting.None, SerializerSettings);
		}

		public T Deserialize<T> (IRestResponse response)
		{
			var type = typeof(T);

			// Reads the raw response body as T; a body that does not fit T makes Json.NET throw.
			return (T)JsonConvert.DeserializeObject (response.Content, type, SerializerSettings);


		}







		public string ContentType { get; set; }
	}

	class CustomConverterPassThrough : RestSharp.Serializers.ISerializer, RestSharp.Deserializers.IDeserializer
	{
		public string Serialize (object obj)
		{
			// Sends the object's text unchanged, so a prebuilt JSON string passes through as-is.
			return obj.ToString();
		}
		public T Deserialize<T> (IRestResponse response)
		{
			throw new NotImplementedException();
		}






		public string ContentType { get; set; }
	}
}
