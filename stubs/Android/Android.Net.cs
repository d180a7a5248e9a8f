// Stand-in for Android.Net (Uri, connectivity manager reporting the device's network, network requests and callbacks).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Host;

namespace Android.Net
{
	public abstract class Uri : Java.Lang.Object, OS.IParcelable
	{
		public int DescribeContents() => 0;
		public void WriteToParcel(OS.Parcel dest, OS.ParcelableWriteFlags flags) => dest.WriteString(ToString());
		public abstract string Scheme { get; }
		public abstract string Path { get; }
		public string LastPathSegment => Path?.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
		public static Uri Parse(string uriString) => new StringUri(uriString);
		public static Uri FromFile(Java.IO.File file) => new StringUri("file://" + file.AbsolutePath);
		public static Uri FromParts(string scheme, string ssp, string fragment) => new StringUri(scheme + ":" + ssp + (fragment != null ? "#" + fragment : ""));

		sealed class StringUri : Uri
		{
			readonly string text;
			public StringUri(string text) { this.text = text; }
			public override string Scheme { get { var i = text.IndexOf(':'); return i > 0 ? text.Substring(0, i) : null; } }
			public override string Path
			{
				get
				{
					if (System.Uri.TryCreate(text, UriKind.Absolute, out var u) && !u.IsFile) return System.Uri.UnescapeDataString(u.AbsolutePath);
					var s = text.StartsWith("file://") ? text.Substring(7) : text;
					return Scheme != null && !text.StartsWith("file:") ? null : s.Split('?', '#')[0];
				}
			}
			public override string ToString() => text;
			public override bool Equals(object o) => o is StringUri u && u.text == text;
			public override int GetHashCode() => text.GetHashCode();
		}
	}

	public class ConnectivityManager : Java.Lang.Object
	{
		readonly List<NetworkCallback> callbacks = new List<NetworkCallback>();
		public NetworkInfo ActiveNetworkInfo => Device.Connected ? new NetworkInfo() : null;
		public void RegisterNetworkCallback(NetworkRequest request, NetworkCallback networkCallback)
		{
			lock (callbacks) callbacks.Add(networkCallback);
			// Android delivers network callbacks asynchronously on its own thread, but this stub
			// calls OnAvailable at once on the calling thread.
			if (Device.Connected) networkCallback.OnAvailable(new Network());
		}
		public void UnregisterNetworkCallback(NetworkCallback networkCallback) { lock (callbacks) callbacks.Remove(networkCallback); }
		// The network going away or coming back: the registered callbacks hear of it.
		internal void SetConnected(bool connected)
		{
			if (Device.Connected == connected) return;
			Device.Connected = connected;
			List<NetworkCallback> all;
			lock (callbacks) all = callbacks.ToList();
			foreach (var c in all) if (connected) c.OnAvailable(new Network()); else c.OnLost(new Network());
		}

		public class NetworkCallback : Java.Lang.Object
		{
			public virtual void OnAvailable(Network network) { }
			public virtual void OnUnavailable() { }
			public virtual void OnLost(Network network) { }
			public virtual void OnLosing(Network network, int maxMsToLive) { }
			public virtual void OnLinkPropertiesChanged(Network network, LinkProperties linkProperties) { }
			public virtual void OnCapabilitiesChanged(Network network, NetworkCapabilities networkCapabilities) { }
		}
	}

	public class NetworkInfo : Java.Lang.Object { public bool IsConnected => Device.Connected; }
	public class Network : Java.Lang.Object { }
	public class LinkProperties : Java.Lang.Object { }
	public class NetworkCapabilities : Java.Lang.Object { }
	public enum TransportType { Cellular = 0, Wifi = 1 }
	public class NetworkRequest : Java.Lang.Object
	{
		public class Builder : Java.Lang.Object
		{
			/// <summary>
			/// The transport type is ignored in this stub, so a built request matches every
			/// network.
			/// </summary>
			public Builder AddTransportType(TransportType transportType) => this;
			public NetworkRequest Build() => new NetworkRequest();
		}
	}
}
