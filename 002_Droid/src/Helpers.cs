/*
 * Static Android UI helpers that load, cache and show images, style views and dialogs with the
 * selected organization's accent colour, and drive expense record and report screens through
 * confirmation dialogs. Bitmaps come from two caches: a process-wide Hashtable of decoded resource
 * bitmaps here, and the application's BmpCache for downloaded images, keyed by the URL without any
 * size query. The async helpers that ask the user something wrap DialogHelper callbacks in a
 * TaskCompletionSource, so their tasks finish only when the user answers. Image and contact
 * helpers copy content-provider or HTTP streams into the app's private files folder and return the
 * resulting absolute path. The colour and snackbar types give a shared look to views built in
 * code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Gms.Analytics;
using Android.Gms.Analytics.HitBuilders;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Provider;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Text;
using Android.Text.Style;
using Android.Views;
using Android.Views.InputMethods;
using Android.Webkit;
using Android.Widget;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using Java.IO;
using Java.Lang;
using Java.Net;
using Java.Util;
using Newtonsoft.Json;
using com.torrolix.mobile.resources;
using Android.Runtime;
using Core = com.torrolix.mobile.core;

namespace com.torrolix.mobile.droid
{
	/// <summary>
	/// Every member is static; the caches and colour fields below are shared by all callers in the
	/// process.
	/// </summary>
	public static class Helpers
	{
		/// <summary>
		/// Combines a Task with a CancellationToken so that it can be both cancelled and awaited.
		/// </summary>
		public static async Task<T> WithWaitCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
		{
			// The task completion source
			var tcs = new TaskCompletionSource<bool>();

			// Register with the cancellation token.
			using (cancellationToken.Register(s => ((TaskCompletionSource<bool>)s).TrySetResult(true), tcs))
			{
				// If the task waited on is the cancellation token...
				if (task != await Task.WhenAny(task, tcs.Task))
					throw new Android.OS.OperationCanceledException();
			}

			// Wait for one or the other to complete.
			return await task;
		}

		/// <summary>
		/// Serialises only the scheduling of the task chain in BeginDownloadingImageDeprecated; the
		/// download runs after the lock is released.
		/// </summary>
		private static object _imageLock = new object();

		private static readonly AsyncLock _imageDownloadLock = new AsyncLock();

		/// <summary>
		/// Start and end colours for the top-to-bottom grey gradients built by SetTitleDeprecated,
		/// SetViewBackground and SetViewToBackground.
		/// </summary>
		private static Android.Graphics.Color _colorFrom = new Android.Graphics.Color(247, 247, 247);
		private static Android.Graphics.Color _colorTo = new Android.Graphics.Color(178, 178, 178);
		private static Android.Graphics.Color _titleColor = new Android.Graphics.Color(255, 255, 255);
		private static Android.Graphics.Color _menuTitleColor = new Android.Graphics.Color(239, 239, 244);

		/// <summary>
		/// File name used by ResolveImagePath when no mime type is given, so each such copy
		/// replaces the previous one.
		/// </summary>
		private static string _photoFile = "SparaKvittot.jpg";

		/// <summary>
		/// Light grey shown in the pressed state by GetStateListDrawable, and used as its fallback
		/// default drawable.
		/// </summary>
		private static Color _selected_color = new Android.Graphics.Color(211, 211, 211);

		/// <summary>
		/// Span that forces a given Typeface object onto the paint, both when text is measured and
		/// when it is drawn, instead of resolving a font family by name.
		/// </summary>
		public class CustomTypefaceSpan : TypefaceSpan
		{
			private readonly Typeface _typeface;

			/// <summary>
			/// The only constructor that stores a typeface; spans built by the other constructors
			/// apply a null typeface to the paint.
			/// </summary>
			public CustomTypefaceSpan(Typeface typeface)
				: base(string.Empty)
			{
				_typeface = typeface;
			}

			/// <summary>
			/// Called by the Java binding layer when it wraps an existing Java span object.
			/// </summary>
			public CustomTypefaceSpan(IntPtr javaReference, JniHandleOwnership transfer)
				: base(javaReference, transfer)
			{
			}

			public CustomTypefaceSpan(Parcel src)
				: base(src)
			{
			}

			public CustomTypefaceSpan(string family)
				: base(family)
			{
			}

			/// <summary>
			/// Applying the typeface in both the draw and measure hooks keeps measured widths
			/// consistent with what is drawn.
			/// </summary>
			public override void UpdateDrawState(TextPaint ds)
			{
				ApplyTypeface(ds, _typeface);
			}

			public override void UpdateMeasureState(TextPaint paint)
			{
				ApplyTypeface(paint, _typeface);
			}

			static void ApplyTypeface(Paint paint, Typeface tf)
			{
				paint.SetTypeface(tf);
			}
		}

		/// <summary>
		/// Loads a colour state list from the field_bottomline resource through the activity's
		/// resources.
		/// </summary>
		public static ColorStateList GetColorStateList(Activity activity)
		{
			return activity.Resources.GetColorStateList(Resource.Drawable.field_bottomline);
		}

		/// <summary>
		/// Keyed by "resId-width-height" and holding decoded Bitmaps until ClearResourceBitmapCache
		/// recycles them.
		/// </summary>
		static System.Collections.Hashtable _resourceBitmapsCache = new System.Collections.Hashtable();

		/// <summary>
		/// Tests the night-yes bit of the application's current configuration UI mode, so the
		/// answer follows the system theme at call time.
		/// </summary>
		public static bool IsDarkMode()
		{
			if ((Application.TheApplication.ApplicationContext.Resources.Configuration.UiMode & UiMode.NightYes) == UiMode.NightYes)
				return true;
			return false;
		}

		/// <summary>
		/// Requires an activity that has an ActionBar; the gradient runs from _colorFrom at the top
		/// to _colorTo at the bottom.
		/// </summary>
		public static void SetTitleDeprecated(Activity activity)
		{
			GradientDrawable gradient = new GradientDrawable(GradientDrawable.Orientation.TopBottom,
																	new int[] { _colorFrom, _colorTo });
			activity.ActionBar.SetBackgroundDrawable(gradient);
		}

		/// <summary>
		/// Returns a shared, cached bitmap for a drawable resource, downsampled when both sizes are
		/// positive; callers must not recycle it because later calls return the same instance.
		/// </summary>
		public static Bitmap GetResourceBitmap(int resId, int sizeW = 0, int sizeH = 0)
		{
			// For example resource 42 requested at 100x80 is stored under "42-100-80", and
			// requested without sizes under "42-0-0", so each size gets its own entry.
			string key = string.Format("{0}-{1}-{2}", resId, sizeW, sizeH);
			if (!_resourceBitmapsCache.ContainsKey(key))
			{
				Bitmap image = null;
				if (sizeW > 0 && sizeH > 0)
				{
					Android.Graphics.BitmapFactory.Options options = new Android.Graphics.BitmapFactory.Options();
					// First pass only reads the image bounds into options; the returned bitmap is
					// empty and is disposed at once.
					options.InJustDecodeBounds = true;
					using (Android.Graphics.BitmapFactory.DecodeResource(Application.TheApplication.ApplicationContext.Resources,
																			resId,
																			options))
					{
					}
					// The sample size comes from the bounds read above and the requested size,
					// then the second pass decodes the pixels at that reduced scale.
					options.InSampleSize = ImageUtils.CalculateInSampleSize2(options, sizeW, sizeH);
					options.InJustDecodeBounds = false;
					options.InPurgeable = true;
					image = Android.Graphics.BitmapFactory.DecodeResource(Application.TheApplication.ApplicationContext.Resources,
																	  resId,
																	  options);
				}
				else
				{
					image = Android.Graphics.BitmapFactory.DecodeResource(Application.TheApplication.ApplicationContext.Resources,
																 resId);
				}
				// A null result from the decoder is stored too, so a failed resource keeps
				// returning null until the cache is cleared.
				_resourceBitmapsCache.Add(key, image);

				return image;
			}

			return _resourceBitmapsCache[key] as Bitmap;
		}

		/// <summary>
		/// Recycles every cached bitmap before emptying the table, so any view still holding one of
		/// them must get a fresh bitmap before it draws again.
		/// </summary>
		public static void ClearResourceBitmapCache()
		{
			IDictionaryEnumerator it = _resourceBitmapsCache.GetEnumerator();
			while (it.MoveNext())
			{
				Bitmap bitmap = it.Value as Bitmap;
				if (bitmap == null)
					continue;
				bitmap.Recycle();
				bitmap.Dispose();
			}
			_resourceBitmapsCache.Clear();
		}

		/// <summary>
		/// Returns null for null text, otherwise a SpannableString of the text carrying no spans.
		/// </summary>
		public static SpannableString ToSpannableString(this string text, AssetManager assetManager, string option = null)
		{
			if (text == null) return null;

			// create a new SpannableString from the text
			var spannableString = new SpannableString(text);
			// return the spannable string
			return spannableString;
		}

		/// <summary>
		/// Builds the list label for an expense: a bold type prefix chosen from the verification
		/// type, a colon, the description and the card transaction's point-of-sale name.
		/// </summary>
		public static SpannableString FormatDescription(ExpenseRecord record)
		{
			string typeText = "";
			// Read before the try block, so a record without a Verification throws to the caller
			// instead of being logged.
			string description = record.Verification.Description;
			string posName = "";
			// The POS name is appended only when the receipt has a card transaction with an event
			// type.
			if (record.ReceiptVerification != null && record.ReceiptVerification.CardTransaction != null && record.ReceiptVerification.CardTransaction.EventType != null)
			{
				posName = record.ReceiptVerification.CardTransaction.PosName;
			}
			var text = new SpannableString(description == null ? "" : description);
			try
			{
				if (record.VerificationType == Core.BL.VerificationType.CAR_SPECIFICATION)
					typeText = StringResourceAccessor.GetString("CATEGORY_TYPE_NAME_MILEAGE");
				else if (record.VerificationType == Core.BL.VerificationType.SUBSISTENCE_ALLOWANCE)
					typeText = Utilities.GetStringByBookingCountry("CATEGORY_TYPE_NAME_SUBSISTENCE_ALLOWANCE");
				else if (record.VerificationType == Core.BL.VerificationType.FOOD_BENEFIT)
					typeText = StringResourceAccessor.GetString("CATEGORY_TYPE_NAME_FOOD_BENEFIT");
				else if (record.VerificationType == Core.BL.VerificationType.FUEL_BENEFITS)
					typeText = StringResourceAccessor.GetString("CATEGORY_TYPE_NAME_FUEL_BENEFIT");
				else if (record.VerificationType == Core.BL.VerificationType.UNKNOWN)
					typeText = StringResourceAccessor.GetString("CATEGORY_TYPE_NAME_OTHER");

				// For example type "Mileage" and description "Trip" give "Mileage: Trip"; an empty
				// description or empty type text drops the colon, and the POS name is appended
				// directly with no separator.
				description = typeText + ((description != null && description.Length > 0 && typeText.Length > 0) ? ": " : "") + description + posName;
				text = new SpannableString(description);
				StyleSpan typefaceSpan = new StyleSpan(TypefaceStyle.Bold);
				// Bolds only the first typeText.Length characters; with no type text the span is
				// empty and nothing is bold.
				text.SetSpan(typefaceSpan, 0, typeText.Length, SpanTypes.ExclusiveExclusive);
				return text;
			}
			catch (System.Exception ex)
			{
				// On failure the plain description built before the try is returned, without the
				// prefix or bold span.
				Utilities.WriteLine("Exception in FormatDescription: {0}", ex.Message);
			}
			return text;
		}

		public static MemoryInfo GetMemoryInfo() {
			// Samples the Java runtime's max, free and total heap bytes; the three reads are
			// separate calls, so the values can drift slightly relative to each other.
			return new MemoryInfo { MaxMemory = Java.Lang.Runtime.GetRuntime().MaxMemory(), FreeMemory = Java.Lang.Runtime.GetRuntime().FreeMemory(), TotalMemory = Java.Lang.Runtime.GetRuntime().TotalMemory() };
		}

		public static void LogMemoryInfo()
		{
			MemoryInfo memoryInfo = Helpers.GetMemoryInfo();

			// Logs the raw figures together with the usage values that MemoryInfo derives from
			// them.
			Utilities.WriteLine("Memory  Total:{0}\tFree:{1}\tMax:{2}\tHeapUsage:{3}\tUsedMemory:{4}\tUsage:{5}", memoryInfo.TotalMemory, memoryInfo.FreeMemory, memoryInfo.MaxMemory, memoryInfo.HeapUsage(), memoryInfo.UsedMemory, memoryInfo.Usage());
		}

		/// <summary>
		/// Pressed state shows nothing, so the view becomes transparent while touched and shows
		/// drawableDefault otherwise.
		/// </summary>
		public static StateListDrawable GetTransparentStateListDrawable(Drawable drawableDefault)
		{
			StateListDrawable stateListDrawable = new StateListDrawable();

			stateListDrawable.AddState(new[] { Android.Resource.Attribute.StatePressed },
										  new ColorDrawable(Color.Transparent));
			// An empty state set matches every state, so it must be added last: StateListDrawable
			// picks the first matching entry.
			stateListDrawable.AddState(new int[] { }, drawableDefault);
			return stateListDrawable;
		}

		/// <summary>
		/// Pressed state shows selected, or the light grey _selected_color when none is given;
		/// every other state shows drawableDefault.
		/// </summary>
		public static StateListDrawable GetStateListDrawable(Drawable drawableDefault, Drawable selected = null)
		{
			StateListDrawable stateListDrawable = new StateListDrawable();

			stateListDrawable.AddState(new[] { Android.Resource.Attribute.StatePressed },
										  selected == null ? new ColorDrawable(_selected_color) : selected);

			// If adding the default drawable throws, the grey colour becomes the default instead,
			// so the list always has a catch-all entry.
			try
			{
				stateListDrawable.AddState(new int[] { }, drawableDefault);
			}
			catch
			{
				stateListDrawable.AddState(new int[] { }, new ColorDrawable(_selected_color));
			}
			return stateListDrawable;
		}

		public static void SetViewBackground(View v)
		{
			// Same light-to-dark grey gradient as SetTitleDeprecated, applied to an arbitrary
			// view.
			GradientDrawable gradient = new GradientDrawable(GradientDrawable.Orientation.TopBottom,
																	new int[] { _colorFrom, _colorTo });
			v.SetBackgroundDrawable(gradient);
		}

		public static void SetViewToBackground(View v)
		{
			// Both stops are _colorTo, so the result is a flat dark grey fill.
			GradientDrawable gradient = new GradientDrawable(GradientDrawable.Orientation.TopBottom,
																new int[] { _colorTo, _colorTo });
			v.SetBackgroundDrawable(gradient);
		}

		public static void SetMenuTitleBackground(View v)
		{
			v.SetBackgroundColor(_menuTitleColor);
		}

		/// <summary>
		/// Schedules a continuation chain and returns at once: show the progress bar, fetch the
		/// image synchronously, then hide the bar and set the bitmap.
		/// </summary>
		public static void BeginDownloadingImageDeprecated(string url, ImageView imageView, bool cache, ProgressBar progressBar, Activity activity)
		{
			// Held only while the chain is being scheduled, not while the image is fetched.
			lock (_imageLock)
			{
				try
				{
					Bitmap image = null;

					Task.Factory
								.StartNew(() =>
								{

								})
								.ContinueWith(
									t =>
									{
										SafeRunOnUiThread(activity, () =>
										{
											progressBar.Visibility = ViewStates.Visible;
										});
									},
									TaskScheduler.FromCurrentSynchronizationContext())
								.ContinueWith(
									t =>
									{
										// image is captured by the closure so the next
										// continuation can read it.
										image = Core.Utilities.GetImage<Bitmap>(url, cache, new BitmapConverter(0, 0, ""));
									})
								.ContinueWith(
									t =>
									{
										// Runs only when the fetch step completed normally, so a
										// throwing fetch leaves the progress bar visible and the
										// view unchanged.
										SafeRunOnUiThread(activity, () =>
										{
											progressBar.Visibility = ViewStates.Invisible;
											imageView.SetImageBitmap(image);
										});
									},
									CancellationToken.None,
									TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.OnlyOnRanToCompletion,
									TaskScheduler.FromCurrentSynchronizationContext()
								); ;
				}
				catch (System.Exception e)
				{
					string msg = null;
					Utilities.WriteLine("DownloadImage exception: " + e.Message + msg);
				}
			}
		}

		/// <summary>
		/// Fire-and-forget loader that downloads or reuses a cached bitmap, shows it in imageView
		/// and toggles the progress bar, label and fallback view; as async void, every error is
		/// caught and logged here.
		/// </summary>
		public static async void BeginDownloadingImageAsync(string url, ImageView imageView, bool cache = true, ProgressBar progressBar = null, TextView labelAddPic = null, int sizeW = 0, int sizeH = 0, Bitmap alternativImage = null, ImageView alternativImageView = null, bool crop = false)
		{
			Bitmap img = null;
			if (progressBar != null) progressBar.Visibility = ViewStates.Visible;

			try
			{
				try
				{
					string imageUrl = url;
					string sizeString = "";

					if (sizeW > 0 && sizeH > 0)
					{
						if (url.Contains("?"))
						{
							// crop asks for exact width/height instead of maximum bounds.
							if (crop)
								sizeString = string.Format("&width={0}&height={1}", sizeW, sizeH);
							else
								sizeString = string.Format("&maxWidth={0}&maxHeight={1}", sizeW, sizeH);
						}
						else
						{
							if (crop)
								sizeString = string.Format("?width={0}&height={1}", sizeW, sizeH);
							else
								sizeString = string.Format("?maxWidth={0}&maxHeight={1}", sizeW, sizeH);
						}
						imageUrl = url + sizeString;
					}

					// The cache key is the bare url, so a bitmap fetched at one size is reused for
					// any later request of the same url at another size.
					if (!Application.TheApplication.BmpCache.TryGet(url, out img))
					{
						img = await Core.Utilities.GetImageAsyncTask<Bitmap>(imageUrl, cache, new BitmapConverter(sizeW, sizeH, url));
						if (img != null)
						{
							if (cache)
							{
								// Cached downloads expire one hour after they are added or
								// updated.
								Application.TheApplication.BmpCache.AddOrUpdate(url, img, new TimeSpan(1, 0, 0));
								Utilities.WriteLine("Added {0} to BitmapCache {1}", imageUrl, img.ToString());
							}
						}
					}

					// Fallback order: downloaded bitmap, then alternativImage in the same view,
					// then hide imageView and show alternativImageView.
					if (img != null)
					{
						if (imageView == null)
						{
							Utilities.WriteLine("ImageView is null!!");
						}
						imageView.SetImageBitmap(img);
						imageView.SetAdjustViewBounds(true);

						if (labelAddPic != null)
							labelAddPic.Visibility = ViewStates.Invisible;

						if (alternativImageView != null)
							alternativImageView.Visibility = ViewStates.Invisible;
					}
					else if (alternativImage != null)
					{
						imageView.SetImageBitmap(alternativImage);
						if (labelAddPic != null)
							labelAddPic.Visibility = ViewStates.Invisible;
					}
					else if (alternativImageView != null)
					{
						imageView.Visibility = ViewStates.Invisible;
						alternativImageView.Visibility = ViewStates.Visible;
					}
				}
				catch (System.Exception e)
				{
					// On a download or display error only alternativImage is applied; the fallback
					// view is not switched.
					Utilities.WriteLine(e.Message + @" error for url: " + url);
					if (alternativImage != null)
						imageView.SetImageBitmap(alternativImage);

					if (labelAddPic != null)
						labelAddPic.Visibility = ViewStates.Invisible;
				}

				// The progress bar is hidden whether or not the load succeeded; without a progress
				// bar, a loaded image makes imageView visible.
				if (progressBar != null)
					progressBar.Visibility = ViewStates.Invisible;
				else if (img != null)
					imageView.Visibility = ViewStates.Visible;
				// clear bitmap if not cached
				if (!cache && img != null)
					img.Dispose();
			}
			catch (System.Exception e)
			{

				// Catches anything thrown from the finishing steps so the async void method never
				// raises.
				Utilities.WriteLine(@"!!!!!!!!!!!!!!!!!! BeginDownloadImage exception !!!!!!!!!!: " + e.Message + @" error for url: " + url);
			}
		}

		/// <summary>
		/// Awaitable variant that only fetches: same url-sized query and one-hour cache as above
		/// but always using maxWidth/maxHeight, and returning null on any failure.
		/// </summary>
		public static async Task<Bitmap> BeginDownloadingImageAsync(string url, bool cache, int sizeW, int sizeH)
		{
			Bitmap img = null;
			try
			{
				try
				{
					string imageUrl = url;
					string sizeString = "";
					if (sizeW > 0 && sizeH > 0)
					{
						if (url.Contains("?"))
							sizeString = string.Format("&maxWidth={0}&maxHeight={1}", sizeW, sizeH);
						else
							sizeString = string.Format("?maxWidth={0}&maxHeight={1}", sizeW, sizeH);
						imageUrl = url + sizeString;
					}

					// A cache hit skips the network; the cache key ignores the size query.
					if (!Application.TheApplication.BmpCache.TryGet(url, out img))
					{
						img = await Core.Utilities.GetImageAsync<Bitmap>(imageUrl, cache, new BitmapConverter(sizeW, sizeH, ""));
						if (img != null)
						{
							if (cache)
							{
								Application.TheApplication.BmpCache.AddOrUpdate(url, img, new TimeSpan(1, 0, 0));

								Core.Utilities.WriteLine("Added {0} to BitmapCache", imageUrl);
							}
						}
					}
				}
				catch (System.Exception e)
				{
					Core.Utilities.WriteLine(e.Message + @" error for url: " + url);
				}

			}
			catch (System.Exception e)
			{

				Core.Utilities.WriteLine(@"!!!!!!!!!!!!!!!!!! BeginDownloadImage exception !!!!!!!!!!: " + e.Message + @" error for url: " + url);
			}

			// null means the download failed or returned nothing; errors are logged, not rethrown.
			return img;
		}

		/// <summary>
		/// Synchronous variant of the fetch above, returning a cached or freshly fetched bitmap or
		/// null on error.
		/// </summary>
		public static Bitmap BeginDownloadingImage(string url, bool cache, int sizeW = 0, int sizeH = 0)
		{
			Bitmap img = null;
			try
			{
				try
				{
					string imageUrl = url;
					string sizeString = "";
					if (sizeW > 0 && sizeH > 0)
					{
						if (url.Contains("?"))
							sizeString = string.Format("&maxWidth={0}&maxHeight={1}", sizeW, sizeH);
						else
							sizeString = string.Format("?maxWidth={0}&maxHeight={1}", sizeW, sizeH);
						imageUrl = url + sizeString;
					}

					if (!Application.TheApplication.BmpCache.TryGet(url, out img))
					{
						// Blocks the calling thread until the fetch returns.
						img = Core.Utilities.GetImage<Bitmap>(imageUrl, cache, new BitmapConverter(sizeW, sizeH, ""));
						if (img != null)
						{
							if (cache)
							{
								Application.TheApplication.BmpCache.AddOrUpdate(url, img, new TimeSpan(1, 0, 0));

								Core.Utilities.WriteLine("Added {0} to BitmapCache", imageUrl);
							}
						}
					}

				}
				catch (System.Exception e)
				{
					Core.Utilities.WriteLine(e.Message + @" error for url: " + url);
				}

			}
			catch (System.Exception e)
			{

				Core.Utilities.WriteLine(@"!!!!!!!!!!!!!!!!!! BeginDownloadImage exception !!!!!!!!!!: " + e.Message + @" error for url: " + url);
			}

			return img;
		}

		/// <summary>
		/// Null trackers are ignored, so callers can pass one that was never created.
		/// </summary>
		public static void CreateGAScreenView(Tracker tracker, string screenName)
		{
			if (tracker != null)
			{
				// The screen name stays set on the tracker, so hits sent afterwards through it
				// also carry this name.
				tracker.SetScreenName(screenName);
				tracker.Send(new ScreenViewBuilder().Build());
			}
		}

		/// <summary>
		/// Sends one event hit with category, action and label; does nothing without a tracker.
		/// </summary>
		public static void CreateGAEvent(Tracker tracker, string category, string action, string label)
		{
			if (tracker != null)
			{
				tracker.Send(new EventBuilder()
						.SetCategory(category)
						.SetAction(action)
						.SetLabel(label)
						.Build());
			}
		}

		/// <summary>
		/// Builds a chooser listing every other app that can view or receive the uri, excluding
		/// myPackageName, or returns null when no such app exists.
		/// </summary>
		public static Intent CreateChooserIntent(string url, string mimeType, string action, string category, string myPackageName, Context ctx)
		{
			var targetedIntents = new List<Intent>();
			Android.Net.Uri uri = Android.Net.Uri.Parse(url);
			// This intent is only used to query matching activities; each chooser entry gets its
			// own intent below.
			Intent intent = new Android.Content.Intent(action);
			intent.AddCategory(category);

			// ActionView carries the uri as data with its type; any other action, such as send,
			// carries it as the ExtraStream extra.
			if (action == Intent.ActionView)
			{
				intent.SetDataAndType(uri, mimeType);
			}
			else
			{
				intent.SetType(mimeType);
				intent.PutExtra(Intent.ExtraStream, uri);
			}

			// NoHistory and the category are set on the probe intent only, not on the per-app
			// intents.
			intent.SetFlags(ActivityFlags.NoHistory);

			var activities = ctx.PackageManager.QueryIntentActivities(intent, 0);

			foreach (var resolveInfo in activities)
			{
				// Skips activities of this app so it cannot be chosen as its own target.
				if (resolveInfo.ActivityInfo.PackageName != myPackageName)
				{
					// this workaround fix crash in action_send
					var targetIntent = new Intent(action);

					if (action == Intent.ActionView)
					{
						targetIntent.SetDataAndType(uri, mimeType);
					}
					else
					{
						targetIntent.SetType(mimeType);
						targetIntent.PutExtra(Intent.ExtraStream, uri);
					}

					// Pins each intent to one package, so the chooser shows exactly the apps found
					// by the query.
					targetIntent.SetPackage(resolveInfo.ActivityInfo.PackageName);
					targetedIntents.Add(targetIntent);
				}
			}

			if (targetedIntents.Count > 0)
			{
				// The first target becomes the chooser's main intent and the rest are passed as
				// initial intents, so no target appears twice.
				Intent chooserIntent = Intent.CreateChooser(targetedIntents[0],
															StringResourceAccessor.GetString("SELECT_APPLICATION"));
				targetedIntents.RemoveAt(0);

				// Add remaining Intents
				chooserIntent.PutExtra(Intent.ExtraInitialIntents, targetedIntents.ToArray());

				return chooserIntent;
			}

			// No other app can handle the request; callers have to check for null before starting
			// it.
			return null;
		}

		/// <summary>
		/// Opens the receipt screen for the record from an activity; its result returns to that
		/// activity's OnActivityResult with REQUEST_SHOW_RECEIPT.
		/// </summary>
		public static async void ShowExpense(ExpenseRecord record, Activity activity, bool stayReadonly)
		{
			var intent = await ShowExpensePrepareIntent(record, activity, stayReadonly);
			if (intent != null)
			{
				StartActivity(activity, intent);
			}
		}

		/// <summary>
		/// Same as above, but the result returns to the fragment.
		/// </summary>
		public static async void ShowExpense(ExpenseRecord record, Activity activity, Android.App.Fragment fragment, bool stayReadonly)
		{
			var intent = await ShowExpensePrepareIntent(record, activity, stayReadonly);
			if (intent != null)
			{
				StartActivity(fragment, intent);
			}
		}

		/// <summary>
		/// Builds the intent that opens ReceiptActivity in read-only mode for an existing record;
		/// the task is already completed when returned.
		/// </summary>
		static async Task<Intent> ShowExpensePrepareIntent(ExpenseRecord record, Activity activity, bool stayReadonly)
		{
			var tcs = new TaskCompletionSource<Intent>();

			// Asks the core for the record's expense report before the intent is built; the return
			// value is not used here.
			CoreFacade.Instance.GetExpenseReport(record.ExpenseReportId);

			// Send the expense record id so the select field adapters knows what organization we are under
			Intent intent = new Intent(activity, typeof(ReceiptActivity));
			intent.PutExtra("param_receipt_new", false);
			intent.PutExtra("param_readonly", true);
			intent.PutExtra("param_stay_readonly", stayReadonly);
			intent.PutExtra("param_expense_record_id", record.Id);
			// Completed synchronously, so the await below finishes without yielding.
			tcs.SetResult(intent);

			return await tcs.Task;
		}

		/// <summary>
		/// Both overloads use REQUEST_SHOW_RECEIPT so callers can tell this result apart from other
		/// requests.
		/// </summary>
		static void StartActivity(Activity activity, Intent data)
		{
			activity.StartActivityForResult(data, Application.Constants.REQUEST_SHOW_RECEIPT);
		}

		static void StartActivity(Android.App.Fragment fragment, Intent data)
		{
			fragment.StartActivityForResult(data, Application.Constants.REQUEST_SHOW_RECEIPT);
		}

		/// <summary>
		/// Recolours the floating label of a TextInputLayout with the organization's accent colour
		/// by writing a private field through reflection; any reflection or colour-parse error is
		/// swallowed, leaving default colours.
		/// </summary>
		public static void SetupBranding(TextInputLayout til, Core.BL.Organization organization, View.IOnFocusChangeListener listener)
		{
			if (organization != null && organization.AccentColor != null)
			{
				try
				{
					// fix for backwards compatibility
					string hintColorFieldName = "mDefaultTextColor";
					string focusColorFieldName = "mFocusedTextColor";
					// Above API 27 the private fields carry different names, so the names are
					// switched before the lookup.
					if ((int)Build.VERSION.SdkInt > 27)
					{
						hintColorFieldName = "defaultHintTextColor";
						focusColorFieldName = "focusedTextColor";
					}
					// end fix

					//mDefaultTextColor
					Java.Lang.Reflect.Field fDefaultTextColor = Class.FromType(typeof(Android.Support.Design.Widget.TextInputLayout)).GetDeclaredField(hintColorFieldName);
					fDefaultTextColor.Accessible = true;
					int[][] states = new int[][]{
											new int[]{ 0 }
										};
					// mFocusedTextColor
					Java.Lang.Reflect.Field fFocusedTextColor = Class.FromType(typeof(Android.Support.Design.Widget.TextInputLayout)).GetDeclaredField(focusColorFieldName);
					fFocusedTextColor.Accessible = true;
					// Only the focused-label colour is replaced, with a colour state list holding
					// one state and the accent colour.
					fFocusedTextColor.Set(til, new Android.Content.Res.ColorStateList(states, new int[] { Color.ParseColor(organization.AccentColor) }));
					// The listener is attached only when branding succeeds and is skipped for
					// organizations without an accent colour.
					til.EditText.OnFocusChangeListener = listener;
				}
				catch
				{
				}
			}

		}

		/// <summary>
		/// Tints the image view's background with the accent colour, or black without one; the same
		/// colour is used for checked and unchecked.
		/// </summary>
		public static void SetupBranding(ImageView iv, Core.BL.Organization organization)
		{
			if (organization != null)
			{
				// BackgroundTintList exists from API 21, so older devices keep their look.
				if ((int)Build.VERSION.SdkInt >= 21)
				{
					try
					{
						// A negated attribute id means "state not set", so the second entry
						// matches unchecked views.
						int[][] states = new int[][]{
													new int[]{
														Android.Resource.Attribute.StateChecked // checked state
													},
													new int[]{  Android.Resource.Attribute.StateChecked * -1 // not checked state
													}
												};

						int[] colors = null;
						if (organization.AccentColor != null)
						{
							colors = new int[]{
										Color.ParseColor(organization.AccentColor), // default checked color for light backgrounds
										Color.ParseColor(organization.AccentColor) // default unchecked color for light backgrounds
										};
						}
						else
						{
							colors = new int[]{
										Color.Black, // default checked color for light backgrounds
										Color.Black // default unchecked color for light backgrounds
										};
						}

						// An unparsable accent colour throws before this line and is swallowed,
						// leaving the tint unchanged.
						iv.BackgroundTintList = new ColorStateList(states, colors);
					}
					catch
					{
					}
				}
			}
		}

		/// <summary>
		/// Sets the text colour from the currently selected organization, black when it has no
		/// accent colour; nothing happens when no organization is selected.
		/// </summary>
		public static void SetupBranding(EditText et)
		{
			if (Core.CoreFacade.Instance.CurrentlySelectedOrganization != null)
			{
				try
				{
					if (Core.CoreFacade.Instance.CurrentlySelectedOrganization.AccentColor != null)
					{
						et.SetTextColor(Color.ParseColor(Core.CoreFacade.Instance.CurrentlySelectedOrganization.AccentColor));
					}
					else
					{
						et.SetTextColor(Color.Black);
					}
				}
				catch
				{
				}

			}
		}

		/// <summary>
		/// Returns true when the record is current; otherwise, after the user taps OK, finishes the
		/// activity with Canceled and the record id so the caller can reload it, and returns false.
		/// </summary>
		public static async Task<bool> CheckExpenseLastUpdate(Android.Support.V4.App.FragmentManager fragmentManager, Activity activity, string recordId)
		{
			var tcs = new TaskCompletionSource<bool>();

			// When this is true the task stays pending until the dialog callback completes it.
			if (await CoreFacade.Instance.IsRecordOld(recordId))
			{
				new DialogHelper(fragmentManager, activity, null)
										.AskForConfirmation(StringResourceAccessor.GetString("INFORMATION"),
												StringResourceAccessor.GetString("SYNC_ERROR_MESSAGE_RECORD"),
												StringResourceAccessor.GetString("OK"),
												(res) =>
												{
													var intent = new Intent();
													// The caller receiving the Canceled result reads
													// this extra to know which record to fetch again.
													intent.PutExtra("param_reload_expenseid_after_download", recordId);
													activity.SetResult(Result.Canceled, intent);
													activity.Finish();
													tcs.SetResult(false);
												});
			}
			else
			{
				tcs.SetResult(true);
			}

			// The task is already complete after the await, so reading Result does not block.
			await tcs.Task;
			return tcs.Task.Result;
		}


		/// <summary>
		/// Loads a record and returns it when its sync status is NORMAL or UPDATED; any other
		/// status shows the status message and yields null once the user dismisses it.
		/// </summary>
		public static async Task<ExpenseRecord> GetExpenseRecordAsync(Android.Support.V4.App.FragmentManager fragmentManager, Activity activity, string recordId)
		{
			var tcs = new TaskCompletionSource<ExpenseRecord>();

			RecordAndSyncStatus recordAndSyncStatus = await Core.CoreFacade.Instance.GetExpenseRecordAsync(recordId);
			// Only statuses other than NORMAL and UPDATED open the dialog.
			if (recordAndSyncStatus.SyncStatus != RecordSyncStatus.NORMAL && recordAndSyncStatus.SyncStatus != RecordSyncStatus.UPDATED)
			{
				new DialogHelper(fragmentManager, activity, null)
										.AskForConfirmation(StringResourceAccessor.GetString("INFORMATION"),
												recordAndSyncStatus.GetSyncStatusMessage(),
												StringResourceAccessor.GetString("OK"),
												(res) =>
												{
													if (recordAndSyncStatus.SyncStatus == RecordSyncStatus.UPDATED)
														tcs.SetResult(recordAndSyncStatus.Record);
													else
														tcs.SetResult(null);
												});
			}
			else
			{
				tcs.SetResult(recordAndSyncStatus.Record);
			}

			return await tcs.Task;
		}

		/// <summary>
		/// Saves the record through the core and returns the stored version, or null after an
		/// out-of-sync message when the resulting status is neither NORMAL nor UPDATED.
		/// </summary>
		public static async Task<ExpenseRecord> UpdateExpenseRecordAsync(Android.Support.V4.App.FragmentManager fragmentManager, Activity activity, ExpenseRecord record)
		{
			var tcs = new TaskCompletionSource<ExpenseRecord>();

			RecordAndSyncStatus recordAndSyncStatus = await Core.CoreFacade.Instance.UpdateExpenseRecordAsync(record, true, true);
			if (recordAndSyncStatus.SyncStatus != RecordSyncStatus.NORMAL && recordAndSyncStatus.SyncStatus != RecordSyncStatus.UPDATED)
			{
				new DialogHelper(fragmentManager, activity, null)
										.AskForConfirmation(StringResourceAccessor.GetString("INFORMATION"),
												StringResourceAccessor.GetString("SYNC_ERROR_MESSAGE_RECORD_OUT_OF_SYNC"),
												StringResourceAccessor.GetString("OK"),
												(res) =>
												{
													tcs.SetResult(null);
												});
			}
			else
			{
				tcs.SetResult(recordAndSyncStatus.Record);
			}

			return await tcs.Task;
		}

		/// <summary>
		/// Report counterpart of GetExpenseRecordAsync: same status check and same dialog-then-null
		/// path.
		/// </summary>
		public static async Task<ExpenseReport> GetExpenseReportAsync(Android.Support.V4.App.FragmentManager fragmentManager, Activity activity, string reportId)
		{
			var tcs = new TaskCompletionSource<ExpenseReport>();

			ReportAndSyncStatus reportAndSyncStatus = await Core.CoreFacade.Instance.GetExpenseReportAsync(reportId);
			if (reportAndSyncStatus.SyncStatus != ReportSyncStatus.NORMAL && reportAndSyncStatus.SyncStatus != ReportSyncStatus.UPDATED)
			{
				new DialogHelper(fragmentManager, activity, null)
										.AskForConfirmation(StringResourceAccessor.GetString("INFORMATION"),
												reportAndSyncStatus.GetSyncStatusMessage(),
												StringResourceAccessor.GetString("OK"),
												(res) =>
												{
													if (reportAndSyncStatus.SyncStatus == ReportSyncStatus.UPDATED)
														tcs.SetResult(reportAndSyncStatus.Report);
													else
														tcs.SetResult(null);
												});
			}
			else
			{
				tcs.SetResult(reportAndSyncStatus.Report);
			}

			return await tcs.Task;
		}

		/// <summary>
		/// Shows the dialog with a syncing message and returns the core's loading result; the
		/// dialog is not dismissed here, so the caller must dismiss it.
		/// </summary>
		public static async Task<int> WaitForSyncToBeDone(ProgressDialog dialog)
		{
			dialog.SetMessage(StringResourceAccessor.GetString("SYNCHRONIZING"));
			dialog.Show();

			return await CoreFacade.Instance.LoadingExpenseReportsAsync();
		}

		/// <summary>
		/// True only when there is an active network that reports itself connected; no active
		/// network counts as offline.
		/// </summary>
		public static bool HasNetworkConnection(Context ctx)
		{
			var connectivityManager = (Android.Net.ConnectivityManager)ctx.GetSystemService(Context.ConnectivityService);
			var activeConnection = connectivityManager.ActiveNetworkInfo;
			if ((activeConnection != null) && activeConnection.IsConnected)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Returns true only when every permission is already granted; grantResults always receives
		/// the per-permission check results in input order.
		/// </summary>
		public static bool CheckAndGetPermissions(Android.App.Activity activity, Android.Content.Context ctx, View view, string[] permissions, string rationaleMessage, int requestCode, out Permission[] grantResults)
		{
			bool missingPermission = false;
			Permission[] arrAllowed = new Permission[permissions.Length];

			for (int i = 0; i < permissions.Length; i++)
			{
				arrAllowed[i] = ContextCompat.CheckSelfPermission(ctx, permissions[i]);
				// A single missing permission makes the whole check fail.
				if ((int)arrAllowed[i] != (int)Permission.Granted)
				{
					missingPermission = true;
				}
			}

			grantResults = arrAllowed;


			if (missingPermission)
			{
				// Provide an additional rationale to the user if the permission was not granted
				// and the user would benefit from additional context for the use of the permission.
				// For example if the user has previously denied the permission.
				for (int j = 0; j < arrAllowed.Length; j++)
				{
					// The first denied permission whose rationale should be shown triggers a
					// snackbar whose OK action requests the full permission list again.
					if (arrAllowed[j] == Permission.Denied && activity.ShouldShowRequestPermissionRationale(permissions[j]))
					{
						new SKSnackBar(
							view,
							rationaleMessage,
							"OK", _listView =>
						{
							activity.RequestPermissions(permissions, requestCode);
						});
						// The request happens later, only if the user taps OK on the snackbar.
						return false;
					}
				}
			}
			// Missing permissions with no rationale to show also return false, and nothing is
			// requested here.
			return !missingPermission;
		}

		/// <summary>
		/// Explains missing permissions; the CANCEL result opens this app's system settings page,
		/// the other result can finish the activity with Canceled.
		/// </summary>
		public static void ShowLackOfPermissionsDialog(FragmentActivity activity, string message, bool finishActivityOnFail = false)
		{
			new DialogHelper(activity.SupportFragmentManager, activity, null)
									.AskForConfirmation(StringResourceAccessor.GetString(""),
												message,
												StringResourceAccessor.GetString("OK"),
												StringResourceAccessor.GetString("PERMISSIONS"),
												(result) =>
												{
													if (result.Result == DialogHelper.DialogResult.CANCEL)
													{
														var intent = new Intent(Android.Provider.Settings.ActionApplicationDetailsSettings);
														// The "package" scheme with the app's package name
														// targets this app's details page.
														Android.Net.Uri uri = Android.Net.Uri.FromParts("package", activity.PackageName, null);
														intent.SetData(uri);
														// REQUEST_PERMISSION_SETTING lets the activity
														// recheck permissions when the user returns from
														// settings.
														activity.StartActivityForResult(intent, Application.Constants.REQUEST_PERMISSION_SETTING);
													}
													else
													{
														if (finishActivityOnFail == true)
														{
															activity.SetResult(Result.Canceled);
															activity.Finish();
														}
													}
												});
		}

		/// <summary>
		/// Maps a ranking name to its drawable by exact, case-sensitive match.
		/// </summary>
		public static int GetRankingImage(string ranking)
		{
			switch (ranking)
			{
				case "Newborn":
					return Resource.Drawable.newborn;
				case "Newbie":
					return Resource.Drawable.newbie;
				case "Junior":
					return Resource.Drawable.junior;
				case "Ambassadeur":
					return Resource.Drawable.ambassadeur;
				case "Elite":
					return Resource.Drawable.elite;
				case "Senior":
					return Resource.Drawable.senior;
				case "Master":
					return Resource.Drawable.master;
				case "V.I.P Master":
					return Resource.Drawable.vipmaster;
				// Unknown names, and null, fall back to the newborn image.
				default:
					return Resource.Drawable.newborn;
			}
		}

		/// <summary>
		/// Keeps only the login-site cookie: reads it, clears every WebView cookie, writes that one
		/// back and stores it in preferences.
		/// </summary>
		public static void RemoveCookies(Context ctx)
		{
			string url = Core.AppTargetSelector.Instance.CurrentTarget.NewLoginURL; // returns with trailing "/"
			// Cuts the URL just after "login", e.g. ".../app/login/" becomes ".../app/login", so
			// the cookie is looked up for that path.
			url = url.Substring(0, url.IndexOf("login/") + "login".Length);

			var cookie = Android.Webkit.CookieManager.Instance.GetCookie(url);

			// Removes all cookies, including the one just read, which is why it is captured first.
			Android.Webkit.CookieManager.Instance.RemoveAllCookie();

			if (!string.IsNullOrEmpty(cookie))
			{
				Android.Webkit.CookieManager.Instance.SetCookie(url, cookie);

				// Stored as "regionCookie" only when a cookie existed; otherwise the stored value
				// is left untouched.
				ApplicationPreferencesFactory.Preferences(ctx)
												.PutString("regionCookie", cookie)
												.Apply();
			}

		}

		/// <summary>
		/// Shows a popup menu of "new item" actions, each made visible by its flag, and routes
		/// clicks to callback.
		/// </summary>
		public static void SetupFABMenu(Context context,
										View anchorView,
										Core.BL.Organization organization,
										bool useNewExpenseReportOption,
										bool showItemMileage,
										bool showItemAllowance,
										bool showNewExpense,
										bool showNewFoodBenefit,
										bool showNewFuelBenefit,
										bool showAddExpenseFromPurchase,
										bool initFromFuelBenefitView,
										string menuHeaderText,
										EventHandler<PopupMenu.MenuItemClickEventArgs> callback
										)
		{
			var popup = new PopupMenu(context, anchorView, GravityFlags.Center);
			popup.Inflate(Resource.Menu.newExpenseMenu);

			// The header is always disabled so it reads as a title and cannot be tapped; with no
			// text it is also hidden.
			var menu_header = popup.Menu.FindItem(Resource.Id.new_expense_menu_header);

			if (string.IsNullOrEmpty(menuHeaderText))
			{
				menu_header.SetTitle("");
				menu_header.SetVisible(false);
				menu_header.SetEnabled(false);
			}
			else
			{
				menu_header.SetTitle(menuHeaderText);
				menu_header.SetVisible(true);
				menu_header.SetEnabled(false);
			}

			var item_expense = popup.Menu.FindItem(Resource.Id.item_expense);
			item_expense.SetTitle(StringResourceAccessor.GetString("NEW_EXPENSE"));
			item_expense.SetVisible(showNewExpense);

			var item_expense_from_purchase = popup.Menu.FindItem(Resource.Id.item_expense_from_purchase);
			item_expense_from_purchase.SetTitle(StringResourceAccessor.GetString("ADD_EXPENSE_FROM_PURCHASE"));
			item_expense_from_purchase.SetVisible(showAddExpenseFromPurchase);

			var item_expensereport = popup.Menu.FindItem(Resource.Id.item_expensereport);
			// Title is built from two strings, e.g. "Create" and "EXPENSE REPORT" lowered to
			// "Create expense report".
			item_expensereport.SetTitle(StringResourceAccessor.GetString("CREATE") + " " + StringResourceAccessor.GetString("EXPENSE_REPORT").ToLower());
			item_expensereport.SetVisible(useNewExpenseReportOption);

			var item_mileage = popup.Menu.FindItem(Resource.Id.item_mileage);
			var item_mealallowance = popup.Menu.FindItem(Resource.Id.item_mealallowance);
			item_mileage.SetVisible(showItemMileage);
			item_mealallowance.SetVisible(showItemAllowance);

			// change menu label depening on locale
			item_mealallowance.SetTitle(Core.Utilities.GetStringByBookingCountry("NEW_SUBSISTENCE_ALLOWANCE"));

			// if launched from fuelbenefit view, display New Business Trip instead of New Mileage Allowance
			item_mileage.SetTitle(initFromFuelBenefitView ? StringResourceAccessor.GetString("NEW_BUSINESS_TRIP") : StringResourceAccessor.GetString("NEW_MILEAGE_ALLOWANCE"));

			var item_foodbenefit = popup.Menu.FindItem(Resource.Id.item_foodbenefit);
			item_foodbenefit.SetTitle(StringResourceAccessor.GetString("NEW_FOOD_BENEFIT"));
			item_foodbenefit.SetVisible(showNewFoodBenefit);

			// The handler is attached to this popup only, so a new popup is built for each call.
			popup.MenuItemClick += callback;
			popup.Show();
		}

		/// <summary>
		/// Shows the three card-transaction actions with localised titles; all of them are always
		/// visible.
		/// </summary>
		public static void SetupCardTransactionMenu(Context context,
													View anchorView,
													EventHandler<PopupMenu.MenuItemClickEventArgs> callback)
		{
			var popup = new PopupMenu(context, anchorView, GravityFlags.CenterHorizontal);
			popup.Inflate(Resource.Menu.card_transaction_menu);

			var item_connect_to_existing_expense = popup.Menu.FindItem(Resource.Id.item_connect_to_existing_expense);
			item_connect_to_existing_expense.SetTitle(StringResourceAccessor.GetString("CONNECT_TO_EXISTING_EXPENSE"));

			var item_create_expense = popup.Menu.FindItem(Resource.Id.item_create_expense);
			item_create_expense.SetTitle(StringResourceAccessor.GetString("CREATE_EXPENSE_FOR_CARD_TRANSACTION"));

			var item_mark_as_private = popup.Menu.FindItem(Resource.Id.item_mark_as_private);
			item_mark_as_private.SetTitle(StringResourceAccessor.GetString("MARK_AS_PRIVATE"));

			popup.MenuItemClick += callback;
			popup.Show();
		}

		/// <summary>
		/// A null preferences object or the TIME_AGO setting gives relative text; otherwise the
		/// local time is formatted with the short date-time pattern.
		/// </summary>
		public static string FormatDateTime(DateTime date, Preferences preferences)
		{
			if (preferences == null || preferences.DateDisplayType == DateDisplayType.TIME_AGO)
				return Utilities.GetTimeAgo(date.ToLocalTime());
			// Invariant culture fixes month names and separators regardless of the device locale.
			return date.ToLocalTime().ToString(Utilities.GetShortFormatDateTime(), CultureInfo.InvariantCulture);

		}

		/// <summary>
		/// Needs a focused view to obtain a window token; with no focus the keyboard is left as it
		/// is.
		/// </summary>
		public static void HideSoftKeyboard(Activity activity)
		{
			var imm = (InputMethodManager)activity.GetSystemService(Context.InputMethodService);
			if (activity.CurrentFocus != null && imm != null)
			{
				try
				{
					imm.HideSoftInputFromWindow(activity.CurrentFocus.WindowToken, 0);
				}
				catch
				{

				}
			}
		}

		/// <summary>
		/// Also requires a focused view; the forced toggle opens the keyboard even when the system
		/// would not show it on its own.
		/// </summary>
		public static void ShowSoftKeyboard(Activity activity)
		{
			var imm = (InputMethodManager)activity.GetSystemService(Context.InputMethodService);
			if (activity.CurrentFocus != null && imm != null)
			{
				try
				{
					imm.ToggleSoftInputFromWindow(activity.CurrentFocus.WindowToken, ShowSoftInputFlags.Forced, HideSoftInputFlags.None);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Makes imagePath point at a readable local file: relative, empty or http paths are copied
		/// from the uri or the web into the private pictures folder, and true means imagePath now
		/// names that file.
		/// </summary>
		public static bool ResolveImagePath(Activity context, Android.Net.Uri uri, ref string imagePath, string mimeType = null)
		{
			// Anything other than an absolute path starting with '/' is copied.
			if (string.IsNullOrEmpty(imagePath) || (!string.IsNullOrEmpty(imagePath) && imagePath[0] != '/'))
			{
				Stream inputStream = null;

				// Web paths are fetched directly; every other case reads from the content uri.
				if (!string.IsNullOrEmpty(imagePath) && (imagePath.Contains("http") || imagePath.Contains("https")))
				{
					inputStream = GetHttpStream(imagePath); // http path from picasa etc
				}
				else
				{
					try
					{
						// create a new input stream
						inputStream = context.ContentResolver.OpenInputStream(uri); // works for gmail content
					}
					catch { }

				}

				// Failures are reported with an alert posted to the UI thread, because this method
				// may run on another thread.
				if (inputStream == null)
				{
					SafeRunOnUiThread(context, () =>
					{
						new Alert(string.Format("REQUEST_SELECT_IMAGE: Unable to open input stream {0}", uri), "Prepare image", context, null);
					});

					return false;
				}

				// create a new file
				Java.IO.File dir = new Java.IO.File(context.ApplicationContext.FilesDir, "SparaKvittotPictures");
				// Mkdirs creates the pictures folder and any missing parents on first use.
				if (!dir.Exists())
				{
					dir.Mkdirs();
				}

				// A known mime type gets a unique name, e.g. image/png gives "Image" plus a new
				// GUID plus ".png"; otherwise the shared fixed name is reused.
				Java.IO.File photoFile = new Java.IO.File(dir, mimeType == null ? _photoFile : "Image" + Guid.NewGuid() + MimeToFileExtension(mimeType));
				if (photoFile.Exists())
				{
					photoFile.Delete();
				}

				// imagePath is replaced before the copy, so after a later failure it still holds
				// the new path even though false is returned.
				imagePath = photoFile.AbsolutePath;

				// create an output stream
				System.IO.FileStream outputStream = null;

				try
				{
					outputStream = System.IO.File.OpenWrite(imagePath);
				}
				catch
				{
				}

				if (outputStream == null)
				{
					SafeRunOnUiThread(context, () =>
					{
						new Alert(string.Format("REQUEST_SELECT_IMAGE: Unable to open output stream {0}", photoFile.AbsolutePath), "Prepare image", context, null);
					});

					return false;
				}

				// create a buffered output stream wrapping the file output
				Java.IO.BufferedOutputStream bufferedOutputStream = null;
				try
				{
					bufferedOutputStream = new BufferedOutputStream(outputStream);
				}
				catch
				{
				}

				if (bufferedOutputStream == null)
				{
					SafeRunOnUiThread(context, () =>
					{
						new Alert(string.Format("REQUEST_SELECT_IMAGE: Unable to open buffered output stream {0}", photoFile.AbsolutePath), "Prepare image", context, null);
					});

					return false;
				}

				// write the inputStream to the outputStream
				byte[] buffer = new byte[1024];
				int bytesRead = 0;
				int totalbyteRead = 0;
				// Copies in 1024-byte chunks until Read returns 0.
				while ((bytesRead = inputStream.Read(buffer, 0, 1024)) > 0)
				{
					totalbyteRead = totalbyteRead + bytesRead;
					bufferedOutputStream.Write(buffer, 0, bytesRead);
				}

				// Flushed before closing so the last buffered chunk reaches the file.
				bufferedOutputStream.Flush();

				// close the stream
				bufferedOutputStream.Close();
				bufferedOutputStream.Dispose();


				// The source stream is closed only after a successful copy.
				inputStream.Close();
				inputStream.Dispose();

				return true;
			}

			if (string.IsNullOrEmpty(imagePath) && uri.Scheme=="file")
			{
				imagePath = uri.Path;
				return true;
			}

			// An absolute path starting with '/' is accepted as an existing local file without
			// being checked.
			if (!string.IsNullOrEmpty(imagePath) && imagePath[0] == '/')
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Only gif, jpeg and png are recognised; any other type, including null, gets ".jpg".
		/// </summary>
		public static string MimeToFileExtension(string mimeType)
		{
			if (mimeType == "image/gif") return ".gif";
			if (mimeType == "image/jpeg") return ".jpg";
			if (mimeType == "image/png") return ".png";
			return ".jpg";
		}

		/// <summary>
		/// Writes the bytes to filename in the private pictures folder, replacing an existing file,
		/// and sets absPath only when the write succeeds.
		/// </summary>
		public static bool SaveImageToFile(byte[] image, string filename, ref string absPath, Android.Content.Context context)
		{
			bool success = false;

			Java.IO.File dir = new Java.IO.File(context.ApplicationContext.FilesDir, "SparaKvittotPictures");
			if (!dir.Exists())
			{
				dir.Mkdirs();
			}

			Java.IO.File photoFile = new Java.IO.File(dir, filename);
			if (photoFile.Exists())
			{
				photoFile.Delete();
			}

			// Opening the file is outside the try, so an open failure throws to the caller instead
			// of returning false.
			using (System.IO.FileStream outputStream = System.IO.File.OpenWrite(photoFile.AbsolutePath))
			{
				// create a buffered output stream wrapping the file output
				using (Java.IO.BufferedOutputStream bufferedOutputStream = new BufferedOutputStream(outputStream))
				{
					try
					{
						bufferedOutputStream.Write(image, 0, image.Length);

						// Set inside the try, so a failed write leaves the caller's absPath
						// unchanged.
						absPath = photoFile.AbsolutePath;
						success = true;
					}
					catch (System.Exception)
					{
						success = false;
					}
				}
			}

			return success;
		}

		/// <summary>
		/// Opens an HTTP GET and returns the response stream for status 200, or null for any other
		/// status or error; the caller owns and must close the stream.
		/// </summary>
		static Stream GetHttpStream(string url)
		{
			Stream inputStream = null;
			try
			{

				HttpURLConnection urlConnection = (HttpURLConnection)new URL(url).OpenConnection();
				// Both connect and read time out after 15 seconds.
				urlConnection.ReadTimeout = 15000 /* milliseconds */ ;
				urlConnection.ConnectTimeout = 15000 /* milliseconds */ ;

				// Sends the device language so the server can localise the response.
				urlConnection.SetRequestProperty("Accept-Language", Core.Constants.DEVICE_LANG);

				int code = (int)urlConnection.ResponseCode;
				// Reading ResponseCode performs the request; redirects and errors yield null here.
				if (code == (int)HttpStatus.Ok)
				{

					try
					{
						string mimeType = urlConnection.ContentType;
					}
					catch (System.Exception e)
					{
						Utilities.WriteLine("Exception: {0}", e.Message);
					}

					Utilities.WriteLine(@"--------------------------- Have a connection");
					try
					{
						inputStream = urlConnection.InputStream;
					}
					catch (System.Exception e)
					{
						Utilities.WriteLine("Exception: {0}", e.Message);
					}
				}

			}
			catch (System.Exception e)
			{
				Utilities.WriteLine("Exception: {0}", e.Message);
			}
			return inputStream;
		}

		/// <summary>
		/// Reads the whole stream into memory on a thread-pool thread and then calls action with
		/// the bytes; the method returns immediately and the callback does not run on the UI
		/// thread.
		/// </summary>
		public static void ReadStream(Stream input, Action<byte[]> action)
		{
			Task.Run(() =>
			{
				byte[] buffer = new byte[4096];

				using (MemoryStream ms = new MemoryStream())
				{
					int bytesRead;
					while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
						ms.Write(buffer, 0, bytesRead);

					// The action receives a copy of the buffered bytes, e.g. a 10,000-byte stream
					// is read in three passes (4096, 4096, 1808) into one 10,000-byte array.
					var content = ms.ToArray();

					// Exceptions from reading or from action stay inside the task and are not seen
					// by the caller; the input stream is not closed here.
					action(content);
				}
			});
		}

		/// <summary>
		/// uri is a package name; true when the package manager knows it.
		/// </summary>
		public static bool AppInstalledOrNot(string uri, Context context)
		{
			PackageManager pm = context.PackageManager;
			bool app_installed = false;
			try
			{
				// Throws NameNotFoundException for packages that are not installed, which maps to
				// false.
				pm.GetPackageInfo(uri, PackageInfoFlags.Activities);
				app_installed = true;
			}
			catch (Android.Content.PM.PackageManager.NameNotFoundException)
			{
				app_installed = false;
			}
			return app_installed;
		}

		/// <summary>
		/// True when some activity can pick a contact's email address.
		/// </summary>
		public static bool HasEmailActivity(Context context)
		{
			var contactPickerIntent = new Intent(Intent.ActionPick, ContactsContract.Contacts.ContentUri);
			contactPickerIntent.SetType(ContactsContract.CommonDataKinds.Email.ContentType);

			var resultsList = context.PackageManager.QueryIntentActivities(contactPickerIntent, PackageInfoFlags.Activities);

			if (resultsList.Count > 0)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns the email address for a picked contact, or an empty string after showing an
		/// error alert; alerts are shown directly, so call this on the UI thread.
		/// </summary>
		public static string ResolveEmail(Android.Net.Uri uri, Context context)
		{
			string email = "";

			// With an email picker available, uri is expected to point at an email row and is read
			// directly.
			if (HasEmailActivity(context))
			{
				Android.Database.ICursor emailCur = context.ContentResolver.Query(uri, null, null, null, null);
				if (emailCur != null && emailCur.MoveToFirst())
				{
					// The Data1 column of the row holds the email address.
					int emailColumn = emailCur.GetColumnIndex(ContactsContract.CommonDataKinds.Phone.InterfaceConsts.Data1);
					if (emailColumn >= 0)
					{
						email = emailCur.GetString(emailColumn);
					}
					else
					{
						new Alert(StringResourceAccessor.GetString("CONTACT_EMAIL_MISSING"), StringResourceAccessor.GetString("ERROR"), context, null);
					}
				}
				else
				{
					new Alert(StringResourceAccessor.GetString("CONTACT_EMAIL_MISSING"), StringResourceAccessor.GetString("ERROR"), context, null);
				}
			}
			else
			{
				// Without an email picker, uri is a whole contact; its id is looked up and then
				// its first email row is used.
				string contactId = uri.LastPathSegment;

				Android.Database.ICursor contactCur = context.ContentResolver.Query(uri, null, null, null, null);

				if (contactCur.MoveToFirst())
				{
					// The cursor's _id overrides the id taken from the last path segment.
					contactId = contactCur.GetString(contactCur.GetColumnIndex("_id"));

					// Filters the email table by contact_id with a bound parameter.
					Android.Database.ICursor emailCur = context.ContentResolver.Query(ContactsContract.CommonDataKinds.Email.ContentUri, null, "contact_id = ?", new[] { contactId }, null);
					if (emailCur != null && emailCur.MoveToFirst())
					{
						int emailColumn = emailCur.GetColumnIndex(ContactsContract.CommonDataKinds.Phone.InterfaceConsts.Data1);
						if (emailColumn >= 0)
						{
							string email1 = emailCur.GetString(emailColumn);
							if (!string.IsNullOrEmpty(email1))
								email = email1;
							else
							{
								new Alert(StringResourceAccessor.GetString("CONTACT_EMAIL_MISSING"), StringResourceAccessor.GetString("ERROR"), context, null);
							}
						}
						else
						{
							new Alert(StringResourceAccessor.GetString("CONTACT_EMAIL_MISSING"), StringResourceAccessor.GetString("ERROR"), context, null);
						}
					}
					else
					{
						new Alert(StringResourceAccessor.GetString("CONTACT_EMAIL_MISSING"), StringResourceAccessor.GetString("ERROR"), context, null);
					}

					// Closes the email cursor before the contact cursor.
					if (emailCur.IsClosed == false)
					{
						emailCur.Close();
					}
				}
				else
				{
					new Alert(StringResourceAccessor.GetString("CONTACT_EMAIL_MISSING"), StringResourceAccessor.GetString("ERROR"), context, null);
				}

				if (contactCur.IsClosed == false)
				{
					contactCur.Close();
				}
			}

			return email;
		}

		/// <summary>
		/// Parses with either comma or dot as decimal mark, e.g. "12,5" gives 12.5; null, empty or
		/// unparsable text gives 0.
		/// </summary>
		public static double StringToDouble(string value)
		{
			double d = 0;
			// Commas all become dots, so "1.234,5" turns into "1.234.5", fails to parse and
			// returns 0.
			if (!string.IsNullOrEmpty(value))
				double.TryParse((value.Replace(",", ".")), NumberStyles.Any, CultureInfo.InvariantCulture, out d);

			return d;
		}

		/// <summary>
		/// Fire-and-forget wrapper: returns at once and runs action after the delay.
		/// </summary>
		public static void DelayActionAsync(int delayMilliSec, System.Action action)
		{
			 // The returned task is not awaited, so exceptions thrown by action are never seen by
			 // the caller.
			 InternalDelayActionAsync(delayMilliSec, action);
		}

		static async Task InternalDelayActionAsync(int delayMilliSec, System.Action action)
		{
			// After the delay, execution resumes on the caller's synchronization context when one
			// exists, so a call from the UI thread runs action on the UI thread.
			await Task.Delay(delayMilliSec);
			action();
		}

		/// <summary>
		/// Posts action to the activity's UI thread, or logs and returns false when the activity is
		/// null.
		/// </summary>
		public static bool SafeRunOnUiThread(Activity act, System.Action action)
		{
			if(act != null)
            {
                act.RunOnUiThread(() => 
                {
                    action();
                });
                // True means the action was queued or, on the UI thread, run immediately; it says
                // nothing about whether action succeeded.
                return true;
            }
            Utilities.WriteLine("Helpers.SafeRunOnUiThread could not run due to activity being null!");
			return false;
		}

		/// <summary>
		/// Shows a one-button dialog as soon as it is constructed; when a parent is given, pressing
		/// OK also finishes that activity.
		/// </summary>
		public class Alert
		{
			/// <summary>
			/// Activity to finish when the alert is acknowledged; null keeps the current screen
			/// open.
			/// </summary>
			protected FragmentActivity _parent;

			public Alert(string message, string title, Context context, FragmentActivity parent = null)
			{
				_parent = parent;
				Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(context);
				builder.SetTitle(title);
				builder.SetMessage(message);
				builder.SetPositiveButton(StringResourceAccessor.GetString("OK"), AlertResponse);
				Android.App.AlertDialog dialog = builder.Create();
				// Shown before the button is recoloured, because the dialog's buttons exist only
				// after Show.
				dialog.Show();

				// An accent colour that fails to parse is ignored and the default button colour
				// stays.
				if (Core.CoreFacade.Instance.CurrentlySelectedOrganization != null && Core.CoreFacade.Instance.CurrentlySelectedOrganization.AccentColor != null)
				{
					try
					{
						dialog.GetButton((int)DialogButtonType.Positive).SetTextColor(Color.ParseColor(Core.CoreFacade.Instance.CurrentlySelectedOrganization.AccentColor));
					}
					catch
					{
					}
				}
			}

			/// <summary>
			/// Turns a Yes/No dialog into a task that yields true only for the OK result;
			/// TrySetResult ignores any second callback.
			/// </summary>
			public static Task<bool> Confirm(string message, FragmentActivity activity)
			{
				var tcs = new TaskCompletionSource<bool>();
				new DialogHelper(activity.SupportFragmentManager, activity).AskForConfirmation(StringResourceAccessor.GetString("CONFIRM"), message, StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"), result => tcs.TrySetResult(result.Result == DialogHelper.DialogResult.OK));
				return tcs.Task;
			}

			/// <summary>
			/// Finishes the parent first, then dismisses the dialog.
			/// </summary>
			void AlertResponse(object sender, DialogClickEventArgs args)
			{
				var dialog = sender as Android.App.AlertDialog;
				if (_parent != null)
				{
					_parent.Finish();
				}
				dialog.Dismiss();
			}
		}

		public class SKSnackBar
		{
			/// <summary>
			/// Values match Snackbar's duration constants, so the cast to int passes them straight
			/// through.
			/// </summary>
			public enum Length
			{
				SHORT = -1,
				LONG = 0,
				INDEFINITE = -2,
			}

			/// <summary>
			/// The wrapped bar, created and shown by each constructor; Show, Dismiss and IsShown
			/// act on it.
			/// </summary>
			private Snackbar _bar;

			/// <summary>
			/// Bar whose action only dismisses it; top moves it to the top of its frame-layout
			/// parent.
			/// </summary>
			public SKSnackBar(View parent, string message, string dismissMessage, Length length = Length.INDEFINITE, bool top = false, bool centeredText = false)
			{
				// The empty handler still gives an action button, and tapping it dismisses the
				// bar.
				_bar = Snackbar.Make(parent, message, (int)length).SetAction(dismissMessage, obj => { });

				if (top)
				{
					var layoutParams = (FrameLayout.LayoutParams)_bar.View.LayoutParameters;
					layoutParams.Gravity = GravityFlags.Top;
					_bar.View.LayoutParameters = layoutParams;
				}

				// The action text is always white, whatever the theme colour.
				_bar.View.FindViewById<TextView>(Resource.Id.snackbar_action).SetTextColor(Color.White);

				if (centeredText)
				{
					_bar.View.FindViewById<TextView>(Resource.Id.snackbar_text).Gravity = GravityFlags.Center;
				}

				_bar.Show();
			}

			/// <summary>
			/// Takes a styled char sequence for the message and calls action on tap when one is
			/// given.
			/// </summary>
			public SKSnackBar(View parent, ICharSequence message, string dismissMessage, Action<View> action = null, Length length = Length.INDEFINITE, bool top = false, bool centeredText = false)
			{
				_bar = Snackbar.Make(parent, message, (int)length).SetAction(dismissMessage, obj =>
				{
					if (action != null)
						action(obj);
				});

				if (top)
				{
					View barView = _bar.View;
					var layoutParams = (FrameLayout.LayoutParams)barView.LayoutParameters;
					// This overload also centres the bar horizontally when it is moved to the top.
					layoutParams.Gravity = GravityFlags.Top | GravityFlags.CenterHorizontal;
					barView.LayoutParameters = layoutParams;
				}

				_bar.View.FindViewById<TextView>(Resource.Id.snackbar_action).SetTextColor(Color.White);

				if (centeredText)
				{
					_bar.View.FindViewById<TextView>(Resource.Id.snackbar_text).Gravity = GravityFlags.Center;
				}

				_bar.Show();
			}

			/// <summary>
			/// Overload used by CheckAndGetPermissions: allows up to four message lines and sets
			/// the action last, just before showing.
			/// </summary>
			public SKSnackBar(View parent, string message, string dismissMessage, Action<View> handler, Length length = Length.INDEFINITE, bool top = false, bool centeredText = false)
			{
				_bar = Snackbar.Make(parent, message, (int)length);
				View barView = _bar.View;
				TextView textView;

				if (top)
				{
					var layoutParams = (FrameLayout.LayoutParams)barView.LayoutParameters;
					layoutParams.Gravity = GravityFlags.Top;
					barView.LayoutParameters = layoutParams;
				}

				_bar.View.FindViewById<TextView>(Resource.Id.snackbar_action).SetTextColor(Color.White);

				textView = barView.FindViewById<TextView>(Resource.Id.snackbar_text);
				// Longer messages wrap to at most four lines.
				textView.SetMaxLines(4);

				if (centeredText)
				{
					textView.Gravity = GravityFlags.Center;
				}

				_bar.SetAction(dismissMessage, handler).Show();
			}

			/// <summary>
			/// Reports the bar's current visibility; the constructors have already shown it once.
			/// </summary>
			public bool IsShown()
			{
				return _bar.IsShown;
			}

			public void Show()
			{
				_bar.Show();
			}

			public void Dismiss()
			{
				_bar.Dismiss();
			}
		}
	}
}
