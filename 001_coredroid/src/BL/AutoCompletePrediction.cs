/*
 * JSON shapes for an autocomplete response: a wrapper holding a predictions array, where each
 * prediction carries description, id and type strings.
 */
using Newtonsoft.Json;
using com.torrolix.mobile.core.SAL;
using Newtonsoft.Json;
using System.Collections.Generic;


namespace com.torrolix.mobile.core.BL
{
    public class AutoCompletePredictions
    {
        [JsonProperty ("predictions")]
        public List<AutoCompletePrediction> Predictions { get; set; }
    }

    public class AutoCompletePrediction : IRemoteObject
    {
        [JsonProperty ("description")]
        public string Description { get; set; }

        [JsonProperty ("id")]
        public string Id { get; set; }

        [JsonProperty ("type")]
        public string Type { get; set; }


        /// <summary>
        /// Returns Description, so any display that calls ToString shows the prediction text.
        /// Returns null when description was absent.
        /// </summary>
        public override string ToString ()
        {
            return Description;
        }
    }
}
