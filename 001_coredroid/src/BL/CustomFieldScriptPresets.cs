/*
 * Holds a presets JSON array as raw text in PresetsData, created by
 * CustomScriptRawJsonArrayConverter, alongside an indexed string Id.
 */
using SQLite.Net.Attributes;
using Newtonsoft.Json;

namespace com.torrolix.mobile.core.BL
{
    public class CustomFieldScriptPresets : BusinessEntityBase, SAL.IRemoteObject
    {
        [JsonProperty("id")]
        [Indexed]
        public string Id { get; set; }
        public string PresetsData { get; set; }    
    }
}
