/*
 * Envelope for the script list response. Lists deserialize normally, while the presets and history
 * arrays go through CustomScriptRawJsonArrayConverter and arrive as single entities holding the
 * raw array text.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace com.torrolix.mobile.core.BL
{
	public class CustomFieldScriptListResourceList
	{
		[JsonProperty("lists")]
		public List<CustomFieldScriptListResource> Lists
		{
			get;
			set;
		}
		
		[JsonProperty("presets")]
		[JsonConverter(typeof(CustomScriptRawJsonArrayConverter))]
		public CustomFieldScriptPresets Presets
		{
			get;
			set;
		}
		
		[JsonProperty("history")]
		[JsonConverter(typeof(CustomScriptRawJsonArrayConverter))]
		public CustomFieldScriptHistory History
		{
			get;
			set;
		}
		
		[JsonProperty("serverTime")]
		public DateTime ServerTime
		{
			get;
			set;
		}
	}
}
