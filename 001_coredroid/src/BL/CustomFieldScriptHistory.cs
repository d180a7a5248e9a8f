/*
 * Holds a history JSON array as raw text in HistoryData, filled by
 * CustomScriptRawJsonArrayConverter, alongside an indexed string Id.
 */
using SQLite.Net.Attributes;
using Newtonsoft.Json;

namespace com.torrolix.mobile.core.BL
{
    public class CustomFieldScriptHistory : BusinessEntityBase, SAL.IRemoteObject
    {
        [JsonProperty("id")]
        [Indexed]
        public string Id { get; set; }

        public string HistoryData { get; set; }       
    }
}
