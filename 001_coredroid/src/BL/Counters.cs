using System.Collections.Generic;
using com.torrolix.mobile.core.DL;
using com.torrolix.mobile.core.SAL;
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace com.torrolix.mobile.core.BL
{
	/// <summary>
	/// Counter.
	/// </summary>
	public class Counter
	{
		/// <summary>
		/// Gets or sets the total.
		/// </summary>
		/// <value>The total.</value>
		[JsonProperty("total")]
		public int Total { get; set; }

		/// <summary>
		/// Gets or sets the new.
		/// </summary>
		/// <value>The new.</value>
		[JsonProperty("new")]
		public int New { get; set; }
        /// <summary>
        /// Gets or sets the organization counters.
        /// </summary>
        /// <value>The organization counters.</value>
        [JsonProperty("organizationCounters")]
	    public List<OrganizationCounter> OrganizationCounters { get; set; }
	}

    /// <summary>
    /// Counter per organization.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class OrganizationCounter : BusinessEntityBase, IRemoteObject
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        [Indexed, JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the organization identifier.
        /// </summary>
        /// <value>The organization identifier.</value>
        [JsonProperty("organizationId")]
        public string OrganizationId { get; set; }
        /// <summary>
        /// Gets or sets the counter.
        /// </summary>
        /// <value>The counter.</value>
        [JsonProperty("counter")]
        public int Counter { get; set; }

        /// <summary>
        /// Gets or sets the person identifier.
        /// </summary>
        /// <value>The person identifier.</value>
        [ForeignKey(typeof(Person)), JsonIgnore]
        public int PersonId { get; set; }
    }

	/// <summary>
	/// Counters.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class Counters : BusinessEntityBase, IRemoteObject
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="com.torrolix.mobile.core.BL.Counters"/> class.
		/// </summary>
		public Counters ()
		{
			// Each counter group gets an empty Counter with Total and New at zero, so readers can
			// use them on a fresh instance without a null check.
			Receipts = new Counter ();
			Offers = new Counter ();
			Notifications = new Counter ();
			Stores = new Counter ();
		}

		/// <summary>
		/// Gets or sets the identifier.
		/// </summary>
		/// <value>The identifier.</value>
		[Indexed, JsonProperty("id")]
		public string Id { get; set; }

		/// <summary>
		/// Gets or sets the receipts.
		/// </summary>
		/// <value>The receipts.</value>
		[JsonProperty ("Receipts")]
		public Counter Receipts { get; set; }

		/// <summary>
		/// Gets or sets the offers.
		/// </summary>
		/// <value>The offers.</value>
		[JsonProperty ("Offers")]
		public Counter Offers { get; set; }

		/// <summary>
		/// Gets or sets the notifications.
		/// </summary>
		/// <value>The notifications.</value>
		[JsonProperty ("Notifications")]
		public Counter Notifications { get; set; }

		/// <summary>
		/// Gets or sets the todos.
		/// </summary>
		/// <value>The todos.</value>
		[JsonProperty ("Todos")]
		public Counter Todos { get; set; }

		/// <summary>
		/// Gets or sets the stores.
		/// </summary>
		/// <value>The stores.</value>
		[JsonProperty("Stores")]
		public Counter Stores { get; set; }

	}
}
