namespace com.torrolix.mobile.core.BL
{
    using Newtonsoft.Json;
    using SQLiteNetExtensions.Attributes;
    using SQLite.Net.Attributes;

    /// <summary>
    /// CostCenter contract.
    /// </summary>
    public class CostCenter : BusinessEntityBase
    {
        public CostCenter ()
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
        /// Gets or sets the code.
        /// </summary>
        /// <value>The code.</value>
        [JsonProperty("code")]
        public string Code { get; set;}

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        [JsonProperty("description")]
        public string Description { get; set;}

        /// <summary>
        /// Gets or sets the note.
        /// </summary>
        /// <value>The note.</value>
        [JsonProperty("note")]
        public string Note { get; set;}

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="CostCenter"/> is active.
        /// </summary>
        /// <value><c>true</c> if active; otherwise, <c>false</c>.</value>
        [JsonProperty("active")]
        public bool Active { get; set;}

        /// <summary>
        /// Links the row to its Service in SQLite. It is excluded from JSON, so it stays 0 after
        /// deserialization unless set in code.
        /// </summary>
        [ForeignKey(typeof(Service))]
        [JsonIgnore]
        public int ServiceId { get; set; }

        [JsonIgnore]
        [Ignore]
        public string Name {
            get
            {
                // Shown label, for example Code "100" and Description "Sales" give "100 - Sales".
                // Ignore keeps it out of the SQLite table and JsonIgnore keeps it out of JSON. A
                // null part formats as empty, giving " - Sales".
                return string.Format("{0} - {1}", this.Code, this.Description);
            }
        }
    }
}
