/*
 * A single entry of a custom field script list, linked to its parent CustomFieldScriptListResource
 * by a foreign key. It carries text, a sort order and an identifier whose getter depends on the
 * inherited Identifier.
 */
using System;
using Newtonsoft.Json;
using SQLiteNetExtensions.Attributes;
using SQLite.Net.Attributes;

namespace com.torrolix.mobile.core.BL
{
	public class CustomFieldScriptListResourceValue : BusinessEntityBase, SAL.IRemoteObject
	{
		public string InternalId
		{
			get;
			set;
		}

		[JsonProperty("id")]
		[Indexed]
		public string Id
		{
			get
			{
				// While Identifier is 0 the getter returns a GUID generated for this instance. A
				// value assigned through Id is returned only once Identifier is non-zero.
				if (this.Identifier != 0)
				{
					return this.InternalId;
				}
				return this._id;
			}
			set
			{
				this.InternalId = value;
			}
		}
		
		[JsonProperty("value")]
		public string Value
		{
			get;
			set;
		}
		
		[JsonProperty("sortOrder")]
		public int SortOrder
		{
			get;
			set;
		}

		[ForeignKey(typeof(CustomFieldScriptListResource))]
		[JsonIgnore]
		public int CustomFieldScriptListResourceId
		{
			get;
			set;
		}

		private string _id = Guid.NewGuid().ToString();
	}
}
