/*
 * Relays each broadcast it receives, with its context and intent unchanged, to
 * MainActivity.OnReceive after logging that it was signalled. The activity comes from the
 * constructor.
 */
namespace com.torrolix.mobile.droid
{
	using Android.Content;

	using core;
	public class FragmentChangeBroadcastReceiver : BroadcastReceiver
	{
		#region Protected Fields

		protected MainActivity _parent;

		#endregion

		#region Constructors
		public FragmentChangeBroadcastReceiver(MainActivity parent)
		{
			_parent = parent;
		}
		#endregion

		#region Overridden Methods
		//Fragment change has been requested

		public override void OnReceive(Context context, Intent intent)
		{
			Utilities.WriteLine("FragmentChangeBroadcastReceiver got signalled");
			// All handling of the intent happens in the parent activity.
			_parent.OnReceive(context, intent);
		}
		#endregion
	}
}
