namespace com.torrolix.mobile.core.BL
{
    using Newtonsoft.Json;
    using SQLiteNetExtensions.Attributes;
    using SQLite.Net.Attributes;

    /// <summary>
    /// PaymentType contract.
    /// </summary>
    public class PaymentType : BusinessEntityBase
    {
        public PaymentType ()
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
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        [JsonProperty("name")]
        public string Name { get; set;}


        /// <summary>
        /// Gets or sets the accounting number identifier.
        /// </summary>
        /// <value>The accounting number identifier.</value>
        [JsonProperty("accountingNumberId")]
        public string AccountingNumberId { get; set;}

        /// <summary>
        /// Links the row to its Service in SQLite. It is excluded from JSON, so it stays 0 after
        /// deserialization unless set in code.
        /// </summary>
        [ForeignKey(typeof(Service))]
        [JsonIgnore]
        public int ServiceId { get; set; }
    }
}
