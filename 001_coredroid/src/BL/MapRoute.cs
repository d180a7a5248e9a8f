/*
 * JSON shapes for a map route: start and end coordinates, distance, duration and points. All of
 * these are kept as strings, so callers must parse any numbers themselves.
 */
using Newtonsoft.Json;


namespace com.torrolix.mobile.core.BL
{
	public class Coordinate
	{
		[JsonProperty ("lat")]
		public string Lat { get; set; }

		[JsonProperty ("lng")]
		public string Lng { get; set; }
	}

	public class MapRoute
	{
		[JsonProperty ("points")]
		public string Points { get; set; }

		[JsonProperty ("distance")]
		public string Distance { get; set; }

		[JsonProperty ("duration")]
		public string Duration { get; set; }

		[JsonProperty ("start_location")]
		public Coordinate StartLocation { get; set; }

		[JsonProperty ("end_location")]
		public Coordinate EndLocation { get; set; }
	}
}
