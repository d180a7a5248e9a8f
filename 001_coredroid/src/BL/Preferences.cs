using System.ComponentModel;
using System.Runtime.CompilerServices;
using com.torrolix.mobile.core.DAL;
using com.torrolix.mobile.core.SAL;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace com.torrolix.mobile.core.BL
{
	/// <summary>
	/// Preferences.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class Preferences : BusinessEntityBase, IRemoteObject
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="com.torrolix.mobile.core.BL.Preferences"/> class.
		/// </summary>
		public Preferences ()
		{
            // The DefaultValue attributes below do not set the property; only this constructor
            // does.
            this.DateDisplayType = DateDisplayType.TIME_AGO;
            // This keeps CalculateTaxAmount in line with its DefaultValue(true). UseOCR is not set
            // here, so a new instance holds false although its attribute says true.
            CalculateTaxAmount = true;
		}

		/// <summary>
		/// Gets or sets the identifier.
		/// </summary>
		/// <value>The identifier.</value>
		[Indexed, JsonProperty("id")]
		public string Id { get; set; }

		/// <summary>
		/// Gets or sets the type of the date display.
		/// </summary>
		/// <value>The type of the date display.</value>
		[JsonProperty ("dateDisplayType")]
		[JsonConverter (typeof(StringEnumConverter))]
        public DateDisplayType DateDisplayType { get;  set; }

		/// <summary>
		/// Gets or sets a value indicating whether calculate tax amount.
		/// </summary>
		/// <value><c>true</c> if calculate tax amount; otherwise, <c>false</c>.</value>
		[JsonProperty ("calculateTaxAmount")]
		[DefaultValue (true)]
		public bool CalculateTaxAmount { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether use OCR.
		/// </summary>
		/// <value><c>true</c> if use OCR; otherwise, <c>false</c>.</value>
		[JsonProperty ("useOCR")]
		[DefaultValue (true)]
		public bool UseOCR { get; set; }

		/// <summary>
		/// Gets or sets the person identifier.
		/// </summary>
		/// <value>The person identifier.</value>
		[ForeignKey (typeof(Person)), JsonIgnore]
		public int PersonId { get; set; }
	}
}
