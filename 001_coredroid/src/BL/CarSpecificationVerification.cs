/*
 * Models one car trip verification that is exchanged as JSON under the listed property names and
 * stored in SQLite as a child of an expense record. The constructor fixes the verification kind
 * and a default car type, and JSON or the database may then overwrite them. Date, AmountFormatted
 * and Description are read-only views over stored fields: their setters discard input, and both
 * JSON and SQLite skip them. The route is held as one pipe-separated string that SetWayPoints
 * builds and GetWayPoints splits back into a list.
 */
namespace com.torrolix.mobile.core.BL
{
	using System;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using System.Collections.Generic;
    using SQLiteNetExtensions.Attributes;
    using SQLite.Net.Attributes;
    using System.Text;
    using com.torrolix.mobile.core.jint;

	public class CarSpecificationVerification : BusinessEntityBase, IVerification, IJintCustomFieldValueContract
	{
		public CarSpecificationVerification ()
		{
			// DynamicConverter creates the instance with this constructor and then populates it
			// from JSON, so this kind stays unless the JSON's classType replaces it.
			ClassType = VerificationType.CAR_SPECIFICATION;
            // CarType likewise stays UNKNOWN when the JSON has no carType.
            this.CarType = MileageCarTypeEnum.UNKNOWN;
		}

        [JsonProperty("id")]
        [Indexed]
        public string Id { get; set;}

        [JsonProperty("comment")]
        public string Comment { get; set;}

        [JsonProperty("destination")]
        public string Destination { get; set;}

        [JsonProperty("amount")]
        public double? Amount { get; set;}

        [JsonProperty("currency")]
        public string Currency { get; set;}

        [JsonProperty("classType")]
        [JsonConverter(typeof(VerificationClassTypeJsonConverter))]
        public VerificationType ClassType { get; set;}

        [JsonProperty("travelDate")]
        public DateTime? TravelDate { get; set;}

        [JsonProperty("distance")]
        public double? Distance { get; set;}

        [JsonProperty("distanceInTransport")]
        public double? DistanceInTransport { get; set;}

        [JsonProperty("distanceOnGravel")]
        public double? DistanceOnGravel { get; set;}

        [JsonProperty("numberOfPassengers")]
        public int? NumberOfPassengers { get; set;}

        public enum DistanceUnitType
        {
            KM,
            MILES
        }
        [JsonProperty("distanceUnit")]
        [JsonConverter(typeof(StringEnumConverter))]
        public DistanceUnitType DistanceUnit { get; set;}

        [JsonProperty("amountPerDistanceUnit")]
        public double? AmountPerDistanceUnit { get; set;}

        [JsonIgnore]
        [Ignore]
        public DateTime? Date
        {
            get
            {
                return TravelDate;
            }
            set {}
        }

        [JsonIgnore]
        [Ignore]
        public string AmountFormatted
        {
            get
            {
                // Shows the distance, not a money amount. Distance 12.5 with DistanceUnit KM gives
                // "12.5 KM", and a null Distance gives "0 KM". The number uses the current
                // culture's format.
                double distance = this.Distance.HasValue ? this.Distance.Value : 0;
                return string.Format("{0} {1}", distance, this.DistanceUnit.ToString());
            }
            set {}
        }

        [JsonIgnore]
        [Ignore]
        public string Description {
            get
            {
                return this.Destination;
            }
            set {}
        }

        /// <summary>
        /// Links the row to its parent ExpenseRecord in SQLite only; the JSON never carries it.
        /// </summary>
        [ForeignKey(typeof(ExpenseRecord))]
        [JsonIgnore]
        public int ExpenseRecordId { get; set; }

        [JsonProperty("carType")]
        [JsonConverter(typeof(MileageCarTypeEnumJsonConverter))]
        public MileageCarTypeEnum CarType { get; set; }

        [JsonProperty("fleetManagementTripIds")]
        public string FleetManagementTripIds { get; set;}

        [JsonProperty("coordinatePoints")]
        public string CoordinatePoints { get; set;}

        [JsonProperty("latStart")]
        public string LatStart { get; set;}

        [JsonProperty("lngStart")]
        public string LngStart { get; set;}

        [JsonProperty("latEnd")]
        public string LatEnd { get; set;}

        [JsonProperty("lngEnd")]
        public string LngEnd { get; set;}

        [JsonProperty("roundTrip")]
        public bool RoundTrip { get; set;}

        [JsonProperty("wayPoints")]
        public string WayPoints { get; set;}

        /// <summary>
        /// Joins start, each way point and destination with '|'. For example, start "A", wayPoints
        /// ["B", "C"] and destination "D" store "A|B|C|D", and a null or empty list stores "A|D".
        /// It replaces any earlier WayPoints and always returns true.
        /// </summary>
        public bool SetWayPoints(string start, IList<string> wayPoints, string destination)
        {
            StringBuilder newWayPoints = new StringBuilder();
            newWayPoints.Append(start);
            newWayPoints.Append("|");

            if (wayPoints != null && wayPoints.Count > 0)
            {
                for(int i = 0; i < wayPoints.Count; i++)
                {
                    newWayPoints.Append(wayPoints[i]);
                    newWayPoints.Append("|");
                }
            }

            newWayPoints.Append(destination);
            this.WayPoints = newWayPoints.ToString();

            return true;
        }

        /// <summary>
        /// Splits WayPoints on '|' in order, so "A|B|C|D" gives four entries with the start first
        /// and the destination last. A null or empty string gives an empty list, and a point that
        /// itself contains '|' comes back as several entries.
        /// </summary>
        public IList<string> GetWayPoints()
        {
            IList<string> wayPointsAsList = new List<string>();
            if (WayPoints != null && WayPoints.Length > 0)
            {
                string[] wayPointsSplit = WayPoints.Split('|');
                if (wayPointsSplit != null)
                {
                    for(int i = 0; i < wayPointsSplit.Length; i++)
                    {
                        wayPointsAsList.Add(wayPointsSplit[i]);
                    }
                }
            }

            return wayPointsAsList;
        }

        [JsonProperty("customFields")]
        [OneToMany]
        public List<CustomFieldValue> CustomFieldValues { get; set; }
	}
}
