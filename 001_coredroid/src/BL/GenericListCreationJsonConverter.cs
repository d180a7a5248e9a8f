/*
 * Lets a JSON field that holds either an array or a single object be read as a List<T>. An array
 * is deserialized directly, and any other token is read as one T and wrapped, so {"a":1} becomes a
 * one-item list.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace com.torrolix.mobile.core.BL
{
	public class GenericListCreationJsonConverter<T> : JsonConverter
	{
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

		public override bool CanWrite
		{
			get
			{
				// Because CanWrite is false, Json.NET writes the value with its default handling
				// and never calls WriteJson.
				return false;
			}
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.StartArray)
			{
				return serializer.Deserialize<List<T>>(reader);
			}
			else
			{
				T t = serializer.Deserialize<T>(reader);
				List<T> list = new List<T> { t };
				return list;
			}
		}


		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			throw new NotImplementedException();
		}
	}
}
