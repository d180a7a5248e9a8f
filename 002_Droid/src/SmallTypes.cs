// Small own types the screens use that are missing from the first commit.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using com.torrolix.mobile.resources;

namespace com.torrolix.mobile.droid
{
	// A photo just taken (or a shared document), handed between screens through Application.CameraPicture.
	public class CameraPicture
	{
		public byte[] ImageArray { get; set; }
		public int Rotation { get; set; }
	}

	// The notification channels, by the notification ids Notifications posts under.
	public enum NotificationChannelID
	{
		/// <summary>
		/// Each value is the matching notification id, so casting between an id and its channel
		/// keeps the two in step.
		/// </summary>
		NewMessageNotification_ID = Application.Constants.NOTIFICATION_SHOW_MESSAGE_ID,
		Expense_ID = Application.Constants.NOTIFICATION_SHOW_EXPENSE_ID,
		Service_ID = Application.Constants.NOTIFICATION_FOREGROUND_SERVICE_ID
	}

	// A lock that can be awaited: using (await l.LockAsync()) { ... }
	public class AsyncLock
	{
		readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

		/// <summary>
		/// Waits until no other caller holds the lock; the returned object frees it on Dispose. The
		/// lock is not reentrant, so awaiting it again before disposing the first one waits
		/// forever.
		/// </summary>
		public async Task<IDisposable> LockAsync()
		{
			await _semaphore.WaitAsync();
			return new Releaser(_semaphore);
		}

		class Releaser : IDisposable
		{
			SemaphoreSlim _semaphore;
			public Releaser(SemaphoreSlim semaphore) { _semaphore = semaphore; }
			/// <summary>
			/// Clearing the field makes a second Dispose do nothing, so one LockAsync never
			/// releases the semaphore twice.
			/// </summary>
			public void Dispose() { _semaphore?.Release(); _semaphore = null; }
		}
	}

	// Downloaded bitmaps by URL, each kept for the time it was added with.
	public class BitmapCache
	{
		readonly Dictionary<string, (Bitmap Bitmap, DateTime Expires)> _entries = new Dictionary<string, (Bitmap, DateTime)>();

		/// <summary>
		/// Each call returns a new, empty cache kept only in memory.
		/// </summary>
		public static BitmapCache CreateCache(Context context, string name, string version) => new BitmapCache();

		public void AddOrUpdate(string key, Bitmap bitmap, TimeSpan duration)
		{
			// Adding an existing key replaces its bitmap and restarts its expiry.
			lock (_entries) _entries[key] = (bitmap, DateTime.UtcNow + duration);
		}

		public bool TryGet(string key, out Bitmap bitmap)
		{
			lock (_entries)
			{
				bitmap = null;
				if (key == null || !_entries.TryGetValue(key, out var entry)) return false;
				// Expired entries are dropped only when read, not swept otherwise.
				if (entry.Expires < DateTime.UtcNow) { _entries.Remove(key); return false; }
				bitmap = entry.Bitmap;
				return true;
			}
		}

		public void InvalidateEntry(string key)
		{
			if (key != null) lock (_entries) _entries.Remove(key);
		}

		public void ClearCache()
		{
			lock (_entries) _entries.Clear();
		}
	}

	// The process's memory as Helpers.GetMemoryInfo reads it from the Java runtime.
	public class MemoryInfo
	{
		public long MaxMemory { get; set; }
		public long FreeMemory { get; set; }
		public long TotalMemory { get; set; }
		/// <summary>
		/// Example: Total 64 MB and Free 16 MB give 48 MB used; with Max 256 MB, HeapUsage is 18.75
		/// and Usage is 75.
		/// </summary>
		public long UsedMemory => TotalMemory - FreeMemory;
		// Used memory in percent of the largest heap the runtime allows, and of the heap it has now.
		public double HeapUsage() => MaxMemory == 0 ? 0 : UsedMemory * 100.0 / MaxMemory;
		public double Usage() => TotalMemory == 0 ? 0 : UsedMemory * 100.0 / TotalMemory;
	}

	public static class GooglePlayServicesHelper
	{
		const string PlayServicesPackage = "com.google.android.gms";

		public static bool GooglePlayServicesAvailable(Context context)
		{
			try
			{
				// GetPackageInfo throws when the package is absent, so this only says whether it
				// is installed.
				return context.PackageManager.GetPackageInfo(PlayServicesPackage, 0) != null;
			}
			catch (Android.Content.PM.PackageManager.NameNotFoundException)
			{
				return false;
			}
		}

		public static void ShowErrorDialog(int errorCode, Activity activity)
		{
			new AlertDialog.Builder(activity)
				.SetTitle(StringResourceAccessor.GetString("ERROR"))
				.SetMessage("Google Play services: " + errorCode)
				.SetPositiveButton(StringResourceAccessor.GetString("OK"), (s, e) => { })
				.Show();
		}
	}
}
