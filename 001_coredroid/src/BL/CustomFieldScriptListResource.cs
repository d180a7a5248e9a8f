/*
 * A keyed list of values for custom field scripts, read from JSON and stored in SQLite. Its Values
 * are child rows that point back through
 * CustomFieldScriptListResourceValue.CustomFieldScriptListResourceId.
 */
using System;
using System.Collections.Generic;
using SQLiteNetExtensions.Attributes;
using Newtonsoft.Json;
using SQLite.Net.Attributes;

namespace com.torrolix.mobile.core.BL
{
	public class CustomFieldScriptListResource : BusinessEntityBase, SAL.IRemoteObject
	{
		[JsonProperty("id")]
		[Indexed]
		public string Id
		{
			get;
			set;
		}
		
		[JsonProperty("listKey")]
		public string ListKey
		{
			get;
			set;
		}
		
		/// <summary>
		/// Non-nullable, so a missing lastUpdated leaves DateTime.MinValue.
		/// </summary>
		[JsonProperty("lastUpdated")]
		public DateTime LastUpdated
		{
			get;
			set;
		}
		
		[JsonProperty("values")]
		[OneToMany]
		[JsonConverter(typeof(GenericListCreationJsonConverter<CustomFieldScriptListResourceValue>))]
		public List<CustomFieldScriptListResourceValue> Values
		{
			get;
			set;
		}
	}
}
