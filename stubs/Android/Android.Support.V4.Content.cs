// Stand-in for Android.Support.V4.Content (ContextCompat, LocalBroadcastManager delivering in-process broadcasts by action).
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Host;

namespace Android.Support.V4.Content
{
	public class ContextCompat : Java.Lang.Object
	{
		public static int GetColor(Context context, int id) => context.Resources.GetColor(id);
		/// <summary>
		/// Always Granted here, whatever the permission; Android checks whether the app actually
		/// holds it.
		/// </summary>
		public static Permission CheckSelfPermission(Context context, string permission) => Permission.Granted;
	}

	public sealed class LocalBroadcastManager : Java.Lang.Object
	{
		static readonly LocalBroadcastManager instance = new LocalBroadcastManager();
		readonly List<(BroadcastReceiver receiver, IntentFilter filter)> receivers = new List<(BroadcastReceiver, IntentFilter)>();
		Context context;
		public static LocalBroadcastManager GetInstance(Context context) { instance.context ??= context.ApplicationContext; return instance; }
		public void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) { lock (receivers) receivers.Add((receiver, filter)); }
		public void UnregisterReceiver(BroadcastReceiver receiver) { lock (receivers) receivers.RemoveAll(r => r.receiver == receiver); }
		List<BroadcastReceiver> For(Intent intent) { lock (receivers) return receivers.Where(r => r.filter.HasAction(intent.Action)).Select(r => r.receiver).ToList(); }
		// Delivered on the UI queue, as Android's handler does.
		public bool SendBroadcast(Intent intent)
		{
			var rs = For(intent);
			foreach (var r in rs) Device.Post(() => r.OnReceive(context, intent));
			return rs.Count > 0;
		}
		public void SendBroadcastSync(Intent intent) { foreach (var r in For(intent)) r.OnReceive(context, intent); }
	}
}
