using RestSharp;
using RestSharp.Serialization;

namespace com.torrolix.mobile.core.SAL
{
	/// <summary>
	/// RestSharp 106 serializes a request's body with its client's serializer and no longer with the request's JsonSerializer:
	/// this one does what the requests' own converters do (CustomConverter for objects, CustomConverterPassThrough for JSON text).
	/// </summary>
	class RestSerializer : IRestSerializer
	{
		public string[] SupportedContentTypes { get; } = { "application/json" };
		public DataFormat DataFormat => DataFormat.Json;
		public string ContentType { get; set; } = "application/json";

		/// <summary>
		/// A string is taken to be JSON text already and sent unchanged; any other object is
		/// serialized by CustomConverter.
		/// </summary>
		public string Serialize(object obj) => obj as string ?? new CustomConverter().Serialize(obj);
		public string Serialize(Parameter parameter) => Serialize(parameter.Value);
		public T Deserialize<T>(IRestResponse response) => new CustomConverter().Deserialize<T>(response);
	}
}
