/*
 * Network callback that keeps an offline message view in step with connectivity and starts a core
 * sync when the device comes back online. The constructor records the starting state and sets the
 * view. OnAvailable and OnLost both re-check connectivity through Helpers instead of trusting the
 * event. The other overrides only call the base class.
 */
namespace com.torrolix.mobile.droid
{
	using Android.App;
	using Android.Content;
	using Android.Content.PM;
	using Android.Net;
	using Android.OS;
	using Android.Runtime;
	using Android.Views;
	using Android.Widget;


	using Utilities = com.torrolix.mobile.core.Utilities;
	using Droid = Android;

	/// <summary>
	/// Network broadcast reciever.
	/// </summary>
	public class NetworkBroadcastReciever : ConnectivityManager.NetworkCallback
	{
		#region Protected Fields

		protected Activity _context;
		protected View _messageView;
		/// <summary>
		/// Last observed connectivity. ShowNetworkStatus compares the fresh check against it to
		/// detect a change from offline to online.
		/// </summary>
		protected bool _isOnline;

		#endregion

		#region Public Properties

		public bool IsOnline { get { return _isOnline; } }

		#endregion

		#region Constructors

		public NetworkBroadcastReciever(Activity context, View messageView)
		{
			_context = context;
			_messageView = messageView;

			// Recorded before the first ShowNetworkStatus call, which passes no sync flag, so
			// constructing the callback never syncs.
			_isOnline = Helpers.HasNetworkConnection(_context);
			ShowNetworkStatus();
		}

		#endregion

		#region Overridden Methods

		public override void OnAvailable(Network network)
		{
			ShowNetworkStatus(true);

			base.OnAvailable(network);
		}

		public override void OnUnavailable()
		{

			base.OnUnavailable();

		}

		public override void OnLost(Network network)
		{

			// Re-checks instead of assuming offline, so the message stays hidden if another
			// connection is still available.
			ShowNetworkStatus(true);

			base.OnLost(network);
		}

		public override void OnLosing(Network network,
						  int maxMsToLive)
		{
			base.OnLosing(network, maxMsToLive);
		}

		public override void OnLinkPropertiesChanged(Network network,
							  LinkProperties linkProperties)
		{
			base.OnLinkPropertiesChanged(network, linkProperties);
		}

		public override void OnCapabilitiesChanged(Network network,
								NetworkCapabilities networkCapabilities)
		{
			base.OnCapabilitiesChanged(network, networkCapabilities);
		}

		#endregion
		#region Protected Methods
		protected void ShowNetworkStatus(bool doSync = false)
		{
			var hasNetwork = Helpers.HasNetworkConnection(_context);

			if (_messageView != null)
			{
				// Callbacks may arrive off the UI thread, so the visibility change is posted to
				// it. The lambda captures the hasNetwork value from this check.
				Helpers.SafeRunOnUiThread(_context, () =>
				{
					// The message is hidden when connected and shown when offline.
					_messageView.Visibility = hasNetwork ? Droid.Views.ViewStates.Gone : Droid.Views.ViewStates.Visible;
				});
			}

			// Sync runs only on a change. Example: _isOnline is false and OnAvailable finds a
			// connection, so sync runs and _isOnline becomes true. A second OnAvailable then skips
			// the sync.
			if (doSync && hasNetwork && !_isOnline)
			{
				//Invoke sync
				core.CoreFacade.Instance.Sync(2048);
			}

			_isOnline = hasNetwork;
		}
		#endregion
	}
}
