namespace com.torrolix.mobile.core.BL
{
    using System;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using SQLiteNetExtensions.Attributes;
    using SQLite.Net.Attributes;

    /// <summary>
    /// Project contract.
    /// </summary>
    public class Project : BusinessEntityBase
    {
        public Project ()
        {
        }

        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        [JsonProperty("id")]
        [Indexed]
        public string Id { get; set;}

        /// <summary>
        /// Gets or sets the comments.
        /// </summary>
        /// <value>The comments.</value>
        [JsonProperty("comments")]
        public string Comments { get; set;}

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        [JsonProperty("description")]
        public string Description { get; set;}

        /// <summary>
        /// Gets or sets the project number.
        /// </summary>
        /// <value>The project number.</value>
        [JsonProperty("projectNumber")]
        public string ProjectNumber { get; set;}

        /// <summary>
        /// Gets or sets the start date.
        /// </summary>
        /// <value>The start date.</value>
        [JsonProperty("startDate")]
        public DateTime? StartDate { get; set;}

        /// <summary>
        /// Gets or sets the end date.
        /// </summary>
        /// <value>The end date.</value>
        [JsonProperty("endDate")]
        public DateTime? EndDate { get; set;}

        /// <summary>
        /// Gets or sets the project status.
        /// </summary>
        /// <value>The project status.</value>
        [JsonProperty("projectStatus")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ProjectStatusType ProjectStatus { get; set;}

        /// <summary>
        /// Links the row to its Service in SQLite. It is excluded from JSON, so it stays 0 after
        /// deserialization unless set in code.
        /// </summary>
        [ForeignKey(typeof(Service))]
        [JsonIgnore]
        public int ServiceId { get; set; }

        /// <summary>
        /// Computed only. Ignore keeps it out of the SQLite table and JsonIgnore keeps it out of
        /// JSON.
        /// </summary>
        [JsonIgnore]
        [Ignore]
        public string Name 
        {
            get
            {
                // Shown label, for example ProjectNumber "P12" and Description "Bridge" give "P12
                // - Bridge". A null part formats as empty.
                return string.Format("{0} - {1}", this.ProjectNumber, this.Description);
            }
        }
    }
}
