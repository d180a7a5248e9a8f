// Stand-in for Android.Gms.Location (the fused location provider, reporting the position the host sets).
using System.Collections.Generic;
using Android.Gms.Common.Apis;
using Android.Host;
using Android.Runtime;

namespace Android.Gms.Location
{
	public interface ILocationListener : IJavaObject { void OnLocationChanged(Android.Locations.Location location); }

	public interface IFusedLocationProviderApi : IJavaObject
	{
		Android.Locations.Location GetLastLocation(GoogleApiClient client);
		void RequestLocationUpdates(GoogleApiClient client, LocationRequest request, ILocationListener listener);
		void RemoveLocationUpdates(GoogleApiClient client, ILocationListener listener);
	}

	public class LocationRequest : Java.Lang.Object
	{
		public const int PriorityHighAccuracy = 100;
		internal long Interval { get; private set; }
		internal long FastestInterval { get; private set; }
		internal int Priority { get; private set; }
		public static LocationRequest Create() => new LocationRequest();
		public LocationRequest SetInterval(long millis) { Interval = millis; return this; }
		public LocationRequest SetFastestInterval(long millis) { FastestInterval = millis; return this; }
		public LocationRequest SetPriority(int priority) { Priority = priority; return this; }
	}

	public class LocationServices : Java.Lang.Object
	{
		public static Api API { get; } = new Api();
		public static IFusedLocationProviderApi FusedLocationApi { get; } = new Fused();
		// Listeners hear the device's position (if any) when they register.
		sealed class Fused : Java.Lang.Object, IFusedLocationProviderApi
		{
			internal readonly List<ILocationListener> Listeners = new List<ILocationListener>();
			public Android.Locations.Location GetLastLocation(GoogleApiClient client) => Device.Location;
			/// <summary>
			/// Only the current Device.Location is posted, once, at registration; the request's
			/// intervals and priority are ignored, unlike the fused provider, which keeps reporting
			/// updates.
			/// </summary>
			public void RequestLocationUpdates(GoogleApiClient client, LocationRequest request, ILocationListener listener)
			{
				Listeners.Add(listener);
				var here = Device.Location;
				if (here != null) Device.Post(() => listener.OnLocationChanged(here));
			}
			public void RemoveLocationUpdates(GoogleApiClient client, ILocationListener listener) => Listeners.Remove(listener);
		}
	}
}
