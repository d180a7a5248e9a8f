// Stand-in for Android.Locations (a location and the location manager; the position is the one the host sets).
namespace Android.Locations
{
	public class Location : Java.Lang.Object
	{
		internal Location() { }
		public double Latitude { get; set; }
		public double Longitude { get; set; }
	}

	public class LocationManager : Java.Lang.Object
	{
		public const string GpsProvider = "gps", NetworkProvider = "network";
		public bool IsProviderEnabled(string provider) => true;
	}
}
