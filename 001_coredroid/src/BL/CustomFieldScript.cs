/*
 * Carries a custom field script package and its update checksum as JSON properties. Id and Status
 * are marked SQLite Ignore, so they are not mapped to table columns. CustomFieldScriptList wraps
 * the "scripts" array together with a total count and the server time.
 */
using System;
using Newtonsoft.Json;
using SQLiteNetExtensions.Attributes;
using System.Collections.Generic;
using SQLite.Net.Attributes;
using Newtonsoft.Json.Linq;

namespace com.torrolix.mobile.core.BL
{
    public class CustomFieldScript : BusinessEntityBase, IStatusObject, SAL.IRemoteObject
    {
        [JsonProperty("scriptPackage")]
        public string ScriptPackage
        {
            get;
            set;
        }

		[SQLite.Net.Attributes.Ignore]
		public string Id
		{
			get
			{
				return null;
			}
			set
			{
				throw new NotImplementedException();
			}
		}

		[JsonProperty("updateChecksum")]
        public string UpdateChecksum
        {
            get;
            set;
        }

		[SQLite.Net.Attributes.Ignore]
		public StatusType Status {
			get {
				throw new NotImplementedException ();
			}
			set {
				throw new NotImplementedException ();
			}
		}
    }

	public class CustomFieldScriptList
	{
		[JsonProperty("scripts")]
		public List<CustomFieldScript> CustomFieldScripts { get; set; }

		[JsonProperty("totalCount")]
		public int TotalCount { get; set; }

		[JsonProperty("serverTime")]
		public DateTime ServerTime { get; set; }
	}
}
