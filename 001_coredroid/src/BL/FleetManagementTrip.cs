/*
 * Describes one trip with distance, unit, start and end dates and addresses, car type and a trip
 * id, read from JSON and kept as an SQLite entity. FleetManagementTripList wraps the "trips"
 * array.
 */
using System;
using SQLite.Net.Attributes;
using Newtonsoft.Json;
using com.torrolix.mobile.core;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace com.torrolix.mobile.core.BL
{
    public class FleetManagementTrip : BusinessEntityBase, SAL.IRemoteObject
    {
        [JsonProperty("id")]
        [Indexed]
        public string Id { get; set; }

        /// <summary>
        /// Nullable, so a trip without a distance stays null rather than becoming 0.
        /// </summary>
        [JsonProperty("distance")]
        public double? Distance { get; set; }

        /// <summary>
        /// StringEnumConverter maps the unit by enum member name, reusing
        /// CarSpecificationVerification's DistanceUnitType.
        /// </summary>
        [JsonProperty("distanceUnit")]
        [JsonConverter(typeof(StringEnumConverter))]
        public CarSpecificationVerification.DistanceUnitType DistanceUnit { get; set; }

        [JsonProperty("startDate")]
        public DateTime? StartDate { get; set; }

        [JsonProperty("endDate")]
        public DateTime? EndDate { get; set; }

        [JsonProperty("startAddress")]
        public string StartAddress { get; set; }

        [JsonProperty("endAddress")]
        public string EndAddress { get; set; }

        [JsonProperty("carType")]
        [JsonConverter(typeof(MileageCarTypeEnumJsonConverter))]
        public MileageCarTypeEnum CarType { get; set; }

        [JsonProperty("tripId")]
        public string TripId { get; set; }
    }

    public class FleetManagementTripList
    {
        [JsonProperty("trips")]
        public List<FleetManagementTrip> Trips { get; set; }
    }
}
