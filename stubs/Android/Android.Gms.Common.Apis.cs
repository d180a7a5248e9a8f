// Stand-in for Android.Gms.Common.Apis (GoogleApiClient: connects at once through the UI queue).
using System.Collections.Generic;
using Android.Content;
using Android.Host;
using Android.OS;
using Android.Runtime;

namespace Android.Gms.Common.Apis
{
	public class Api : Java.Lang.Object { }

	public abstract class GoogleApiClient : Java.Lang.Object
	{
		public abstract bool IsConnected { get; }
		public abstract void Connect();
		public abstract void Disconnect();
		public interface IConnectionCallbacks : IJavaObject
		{
			void OnConnected(Bundle connectionHint);
			void OnConnectionSuspended(int cause);
		}
		public interface IOnConnectionFailedListener : IJavaObject { void OnConnectionFailed(ConnectionResult result); }

		public sealed class Builder : Java.Lang.Object
		{
			readonly IConnectionCallbacks callbacks;
			readonly List<Api> apis = new List<Api>();
			public Builder(Context context, IConnectionCallbacks connectedListener, IOnConnectionFailedListener connectionFailedListener) { callbacks = connectedListener; }
			public Builder AddApi(Api api) { apis.Add(api); return this; }
			public GoogleApiClient Build() => new Client(callbacks);
		}

		sealed class Client : GoogleApiClient
		{
			readonly IConnectionCallbacks callbacks;
			bool connected;
			public Client(IConnectionCallbacks callbacks) { this.callbacks = callbacks; }
			public override bool IsConnected => connected;
			/// <summary>
			/// Connecting always succeeds and posts OnConnected with a null hint; the builder never
			/// keeps or calls the failure listener.
			/// </summary>
			public override void Connect() { if (connected) return; connected = true; Device.Post(() => callbacks?.OnConnected(null)); }
			public override void Disconnect() => connected = false;
		}
	}
}
