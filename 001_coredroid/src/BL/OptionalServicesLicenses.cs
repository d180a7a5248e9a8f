/*
 * Holds the active optional service license groups and categories, read from JSON as string lists
 * and stored in SQLite as text blobs through SQLiteNetExtensions. The read-only
 * OptionalServiceLicenseGroups and OptionalServicesCategories properties return the in-memory list
 * when it is set and otherwise deserialize the stored blob text.
 */
using System;
using System.Collections.Generic;
using com.torrolix.mobile.core.SAL;
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace com.torrolix.mobile.core.BL
{
    public class OptionalServicesLicenses : BusinessEntityBase, IRemoteObject
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Only remote objects stored differently
        /// </summary>
        [JsonProperty("activeOptionalServiceLicenseGroups")]
        [TextBlob("ActiveOSLGroupsBlobbed")]
        public List<string> ActiveOptionalServiceLicenseGroups { get; set; }

        /// <summary>
        /// Used to de/serialize the List<string>
        /// </summary>
        [JsonIgnore]
        public string ActiveOSLGroupsBlobbed { get; set; }

        /// <summary>
        /// Same scheme as the groups list: SQLiteNetExtensions writes and reads this list through
        /// the ActiveOSCategoriesBlobbed text column.
        /// </summary>
        [JsonProperty("activeOptionalServicesCategories")]
        [TextBlob("ActiveOSCategoriesBlobbed")]
        public List<string> ActiveOptionalServicesCategories{ get; set; }

        [JsonIgnore]
        public string ActiveOSCategoriesBlobbed { get; set; }

        /// <summary>
        /// Ignored by both JSON and SQLite, so it is neither sent nor given a column of its own.
        /// </summary>
        [JsonIgnore]
        [SQLite.Net.Attributes.Ignore]
        public List<String> OptionalServiceLicenseGroups
        {
            get
            {
                if (ActiveOptionalServiceLicenseGroups != null)
                    return ActiveOptionalServiceLicenseGroups;

                // Fallback when the list is not loaded but its blob text is; each read
                // deserializes again and returns a new list, so changes made to it are not kept.
                if (ActiveOSLGroupsBlobbed != null)
                    return JsonConvert.DeserializeObject<List<string>>(ActiveOSLGroupsBlobbed);
                
                // Null only when both the list and its blob are null.
                return null;
            }
        }

        /// <summary>
        /// Same lookup order as OptionalServiceLicenseGroups, applied to the categories.
        /// </summary>
        [JsonIgnore]
        [SQLite.Net.Attributes.Ignore]
        public List<string> OptionalServicesCategories
        {
            get
            {
                if (ActiveOptionalServicesCategories != null)
                    return ActiveOptionalServicesCategories;

                if (ActiveOSCategoriesBlobbed != null)
                    return JsonConvert.DeserializeObject<List<string>>(ActiveOSCategoriesBlobbed);

                return null;
            }
        }
    }
}
