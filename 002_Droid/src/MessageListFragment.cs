/*
 * Shows the user's notifications in a ListFragment with pull-to-refresh, multi-select deletion and
 * paging as the user scrolls. The list in _messages comes from CoreFacade.Instance.Notifications
 * and is shared by reference with MessageListAdapter, together with the _selectedPositions set.
 * CoreFacade's Synchronized event goes through SynchronizedHelper, which routes it to the update,
 * upload or person handler; each handler refreshes the adapter and the "loaded/total" status text
 * on the UI thread. OnCreateView must run before OnActivityCreated, because it creates the swipe
 * container and the helper. The flags _isRefreshing, _loading_new_messages, _uploadInProgress and
 * _synchronizedFirstTime keep refreshes, deletes and paging from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Support.V4.Widget;
using Android.Views;
using Android.Widget;

using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.resources;

using Fragment = Android.Support.V4.App.Fragment;
using ListFragment = Android.Support.V4.App.ListFragment;
using ActionBar = Android.Support.V7.App.ActionBar;
using AppCompatActivity = Android.Support.V7.App.AppCompatActivity;
using Notification = com.torrolix.mobile.core.BL.Notification;

namespace com.torrolix.mobile.droid {
	public class MessageListFragment : ListFragment, AbsListView.IMultiChoiceModeListener, ActionMode.ICallback, AbsListView.IOnScrollListener {
		protected MessageListAdapter _adapter;
		protected View _baseView;

		protected ActionMode _actionMode;
		/// <summary>
		/// The adapter receives this same set instance, so it can draw checked rows. The set is
		/// cleared when action mode ends, after a delete, and when a sync replaces the list.
		/// </summary>
		protected HashSet<int> _selectedPositions = new HashSet<int>();
		protected Application _app;
		protected TextView _statusText;
		/// <summary>
		/// Blocks OnScroll from starting a second LoadMoreNotifications call while one is still
		/// being awaited.
		/// </summary>
		protected bool _loading_new_messages = false;
		protected bool _initiatedByNotification = false;
		protected bool _uploadInProgress = false;
		/// <summary>
		/// Paging stays off until the first notifications sync has finished, so OnScroll does not
		/// fetch more before the list has been filled.
		/// </summary>
		protected bool _synchronizedFirstTime = false;
		protected string _notificationMessageId = "";
		protected SwipeRefreshLayout _swipeContainer;
		protected SynchronizedHelper _syncHelper;
		/// <summary>
		/// Set when the spinner is shown and cleared in HandleMessagesUpdated, so a pull gesture
		/// cannot queue another sync while one is pending.
		/// </summary>
		protected bool _isRefreshing = false;
		/// <summary>
		/// Makes the code after the refresh check in OnResume run only on the first resume.
		/// </summary>
		protected bool _onResumedCalled = false;
		/// <summary>
		/// Set when a NEW message is opened, so that coming back from the web view starts a sync.
		/// </summary>
		protected bool _refreshInOnResume = false;
		protected bool _newMessageWasOpend = false;

		/// <summary>
		/// Replaced by reference after each sync or upload, so the adapter's Messages must be
		/// reassigned to match.
		/// </summary>
		protected IList<Notification> _messages = new List<Notification>();

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) {
			_baseView = inflater.Inflate(Resource.Layout.message_list_activity, null);

			_swipeContainer = _baseView.FindViewById<SwipeRefreshLayout>(Resource.Id.swipeContainer);
			// Removed again in OnDestroy, together with the Synchronized subscription.
			_swipeContainer.Refresh += HandleRefresh;
			_swipeContainer.SetColorScheme(
				global::Android.Resource.Color.HoloBlueLight,
				global::Android.Resource.Color.HoloPurple,
				global::Android.Resource.Color.HoloGreenLight,
				global::Android.Resource.Color.HoloOrangeLight);

			// Every Synchronized event is passed to this helper through Delegate, and the helper
			// chooses which of the three handlers runs.
			_syncHelper = new SynchronizedHelper {
				NotificationsUpdateHandler = HandleMessagesUpdated,
				NotificationsUploadHandler = HandleMessagesUploaded,
				PersonUpdateHandler = HandlePersonUpdated
			};

			// The CoreFacade singleton's event would otherwise hold a reference to this fragment,
			// so OnDestroy unsubscribes it.
			CoreFacade.Instance.Synchronized += HandleSynchronized;

			return _baseView;
		}

		public override void OnDestroy() {
			base.OnDestroy ();
			CoreFacade.Instance.Synchronized -= HandleSynchronized;

			if (Activity != null) {
				_syncHelper?.Dispose();
				if (_swipeContainer != null) {
					_swipeContainer.Refresh -= HandleRefresh;
				}
			}
		}

		private void HandleRefresh(object sender, EventArgs e) {
			// A pull gesture is ignored while a refresh is outstanding.
			if (!_isRefreshing) {
				_swipeContainer.Refreshing = true;
				_isRefreshing = true;
				CoreFacade.Instance.Sync(UpdateType.Notifications);
			}
		}

		public override void OnActivityCreated(Bundle savedInstanceState) {
			base.OnActivityCreated(savedInstanceState);
			_app = Activity.ApplicationContext as Application;
			Helpers.CreateGAScreenView(_app.GATracker, "Messages");

			var ab = (AppCompatActivity)(Activity);
			ab.SupportActionBar.TitleFormatted = Helpers.ToSpannableString(StringResourceAccessor.GetString("ACTION_MESSAGES"), Activity.Assets);
			// In MultipleModal mode a long-press enters action mode, and this fragment receives
			// the selection and menu callbacks.
			ListView.ChoiceMode = ChoiceMode.MultipleModal;
			ListView.SetMultiChoiceModeListener(this);
			ListView.SetBackgroundColor(Activity.ApplicationContext.Resources.GetColor(Resource.Color.background));
			ListView.SetOnScrollListener(this);
			this.HasOptionsMenu = true;

			_statusText = _baseView.FindViewById(Resource.Id.status_text) as TextView;

			// The status shows loaded/total, so 20 loaded of 57 reads "20/57". It is left empty
			// when no Person has been loaded.
			_messages = CoreFacade.Instance.Notifications;
			if (CoreFacade.Instance.Person != null) {
				_statusText.SetText(string.Format("{0}/{1}", _messages.Count, CoreFacade.Instance.Person.NotificationCount), TextView.BufferType.Normal);
			}

			// The adapter shares _messages and _selectedPositions, so later in-place changes
			// (RemoveAt, Add) appear after NotifyDataSetChanged.
			_adapter = new MessageListAdapter(_messages, Activity, _selectedPositions);
			ListView.Adapter = _adapter;

			if (Arguments != null) {
				Arguments.GetInt("param_notification_type");
				Arguments.GetString("param_notification_targetsubtype");
			}
		}

		public override void OnHiddenChanged(bool hidden) {
			base.OnHiddenChanged(hidden);
			// When the fragment is shown again, the title is reset and a sync starts. If the
			// accent color fails to parse, the error is swallowed and the previous color stays.
			if (!hidden) {
				var ab = (AppCompatActivity)(Activity);
				ab.SupportActionBar.TitleFormatted = Helpers.ToSpannableString(StringResourceAccessor.GetString("ACTION_MESSAGES"), Activity.Assets);

				CoreFacade.Instance.Sync(UpdateType.Notifications);
				if (CoreFacade.Instance.CurrentlySelectedOrganization != null && CoreFacade.Instance.CurrentlySelectedOrganization.AccentColor != null) {
					try {
						_adapter.MyColor = Color.ParseColor(CoreFacade.Instance.CurrentlySelectedOrganization.AccentColor);
						_adapter.NotifyDataSetChanged();
					} catch {
					}
				}

			} else {
				// When the fragment is hidden after a new message was opened, it syncs once so
				// message statuses are brought up to date.
				if (_newMessageWasOpend) {
					CoreFacade.Instance.Sync(UpdateType.Notifications);
					_newMessageWasOpend = false;
				}

			}
		}

		public override void OnResume() {
			base.OnResume();

			// This check runs on every resume, before the first-resume guard below.
			if (_refreshInOnResume) {
				_refreshInOnResume = false;
				CoreFacade.Instance.Sync(UpdateType.Notifications);
			}

			if (_onResumedCalled) {
				return;
			}

			_onResumedCalled = true;

			// If the fragment was opened from a notification and exactly one message is pending,
			// that message opens directly. Otherwise only the pending count is reset.
			if (_initiatedByNotification && _app.CurrentMessageCount == 1) {
				_app.CurrentMessageCount = 0;

				_newMessageWasOpend = true;

				// The URL is BaseAPIURL + "notifications/" + id, so an id of 42 gives
				// ".../notifications/42"; the auth token is added by UriWithAuthToken.
				string url = AppTargetSelector.Instance.CurrentTarget.BaseAPIURL + "notifications/" + _notificationMessageId;

				Intent intent = new Intent(Activity, typeof(WebViewActivity));
				intent.PutExtra("expense_preview_url", Utilities.UriWithAuthToken(url));
				StartActivityForResult(intent, 13);

			} else if (_initiatedByNotification) {
				_app.CurrentMessageCount = 0;
			}

			_initiatedByNotification = false;

			// The spinner is shown on first resume until HandleMessagesUpdated hides it. Setting
			// _isRefreshing stops a pull gesture from starting a second sync meanwhile.
			_swipeContainer.Refreshing = true;
			_isRefreshing = true;
		}

		private void HandleSynchronized(object sender, EventArgs e) {
			Utilities.WriteLine("MessageListFragment - HandleSynchronized");
			_syncHelper.Delegate(sender, e);
		}

		private void HandlePersonUpdated(object sender, EventArgs e) {
			Utilities.WriteLine("MessageListFragment - HandlePersonUpdated");
			// Sync handlers can run off the UI thread, so view updates are posted through
			// SafeRunOnUiThread.
			Helpers.SafeRunOnUiThread(Activity, () => {
				if (CoreFacade.Instance.Person != null && _statusText != null && _messages != null) {
					_statusText.SetText(string.Format("{0}/{1}", _messages.Count, CoreFacade.Instance.Person?.NotificationCount), TextView.BufferType.Normal);
				}
			});
		}

		private void HandleMessagesUploaded(object sender, EventArgs e) {
			_messages = CoreFacade.Instance.Notifications;
			Helpers.SafeRunOnUiThread(Activity, () => {
				_adapter.Messages = _messages;
				_statusText.SetText(string.Format("{0}/{1}", _messages.Count, CoreFacade.Instance.Person?.NotificationCount), TextView.BufferType.Normal);
				_adapter.NotifyDataSetChanged();
			});
			// This flag is cleared right after the UI update is posted, not after it runs, so
			// paging can resume immediately.
			_uploadInProgress = false;
		}

		private void HandleMessagesUpdated(object sender, EventArgs e) {
			Helpers.SafeRunOnUiThread(Activity, () => {
				// The spinner is hidden in its own post, separate from the list refresh below.
				_swipeContainer.Refreshing = false; });
			_isRefreshing = false;
			_synchronizedFirstTime = true;
			_messages = CoreFacade.Instance.Notifications;

			Helpers.SafeRunOnUiThread(Activity, () => {
				// Pending selections are dropped, because their positions pointed into the list
				// that was just replaced.
				if (_selectedPositions.Count > 0) {
					_actionMode?.Finish();
					_selectedPositions.Clear();
				}
				_adapter.Messages = _messages;
				_statusText.SetText(string.Format("{0}/{1}", _messages?.Count, CoreFacade.Instance.Person?.NotificationCount), TextView.BufferType.Normal);
				_adapter.NotifyDataSetChanged();
				_loading_new_messages = false;
			});
		}

		public override void OnListItemClick(ListView l, View v, int position, long id) {
			base.OnListItemClick(l, v, position, id);

			// Clicks open a message only outside action mode; during selection they just toggle
			// the check.
			if (_actionMode == null) {
				Helpers.CreateGAEvent(_app.GATracker, "Messages", "ButtonPressed", "Message");
				Helpers.CreateGAScreenView(_app.GATracker, "Message");
				var message = _messages[position];

				// For a NEW message, the feeds are reset and both flags are set, so a sync runs on
				// resume and again when the fragment is hidden.
				if (message.Status == StatusType.NEW) {
					_app.ResetFeeds();
					_refreshInOnResume = true;
					_newMessageWasOpend = true;
				}
				string url = AppTargetSelector.Instance.CurrentTarget.BaseAPIURL + "notifications/" + message.Id;

				Intent intent = new Intent(Activity, typeof(WebViewActivity));
				intent.PutExtra("expense_preview_url", Utilities.UriWithAuthToken(url));
				StartActivityForResult(intent, 13);
			}
		}

		public void OnItemCheckedStateChanged(ActionMode mode, int position, long id, bool @checked) {
			// Positions past the end of _messages are ignored.
			if (position >= _messages.Count) {
				return;
			}
			if (@checked) {
				_selectedPositions.Add(position);
			} else {
				_selectedPositions.Remove(position);
			}
			_adapter.NotifyDataSetChanged();

			// The action-mode title shows how many rows are selected.
			mode.Title = _selectedPositions.Count().ToString();
			Utilities.WriteLine("OnItemCheckedStateChanged( {0}, {1}, {2} )", position, id, @checked);
		}

		public bool OnActionItemClicked(ActionMode mode, IMenuItem item) {
			// Delete is the only action handled; true is returned for every item.
			if (item.ItemId == Resource.Id.delete) {
				new DialogHelper(Activity).AskForConfirmation(StringResourceAccessor.GetString("WARNING"),
					StringResourceAccessor.GetString("CONFIRM_REMOVE_MESSAGES"),
					StringResourceAccessor.GetString("YES"),
					StringResourceAccessor.GetString("NO"),
					(result) => {
						if (result.Result == DialogHelper.DialogResult.OK) {
							_app.ResetFeeds();
							Utilities.WriteLine("Following messages will be deleted:");
							_statusText.SetText(StringResourceAccessor.GetString("DELETING"), TextView.BufferType.Normal);
							var idxsToRemove = new List<int>();
							var notificationsToRemove = new List<Notification>();
							_uploadInProgress = true;
							Task.Run(() => {
								// The loop walks from the last index downward, so idxsToRemove is
								// in descending order and each RemoveAt leaves the remaining
								// indices valid. With 1 and 3 selected, 3 is removed before 1;
								// removing 1 first would shift the old 3 to 2.
								for (int i = _messages.Count - 1; i > -1; i--) {
									if (_selectedPositions.Contains(i)) {
										var m = _messages[i];
										m.Status = StatusType.DELETED;
										m.IsChanged = true;
										notificationsToRemove.Add(m);
										idxsToRemove.Add(i);
									}
								}
								Helpers.SafeRunOnUiThread(Activity, () => {
									foreach (int idx in idxsToRemove) {
										_messages.RemoveAt(idx);
									}
									// Matched items were marked DELETED and IsChanged above. They
									// are handed to the core after being removed from the local
									// list.
									CoreFacade.Instance.UpdateNotifications(notificationsToRemove);
									_adapter.NotifyDataSetChanged();
								});

								_selectedPositions.Clear();

								Helpers.SafeRunOnUiThread(Activity, () => {
									// Finishing the mode calls OnDestroyActionMode, which clears
									// _actionMode.
									_actionMode.Finish();
								});
							});
						}
					});
			}
			return true;
		}

		public bool OnCreateActionMode(ActionMode mode, IMenu menu) {
			// Kept so that the delete flow and sync updates can finish the mode.
			_actionMode = mode;
			mode.MenuInflater.Inflate(Resource.Menu.context, menu);
			menu.FindItem(Resource.Id.delete).SetTitle(StringResourceAccessor.GetString("DELETE"));
			return true;
		}

		public void OnDestroyActionMode(ActionMode mode) {
			// Clearing this lets OnListItemClick open messages again.
			_actionMode = null;
			_selectedPositions.Clear();
		}

		public bool OnPrepareActionMode(ActionMode mode, IMenu menu) {
			// Returning false means the menu was not changed.
			return false;
		}

		public async void OnScroll(AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount) {

			if (_uploadInProgress || !_synchronizedFirstTime || _loading_new_messages) {
				return;
			}
			// Fetches more when the last visible row passes Count minus the fetch size. With 40
			// loaded, a fetch size of 20, first=15 and visible=6, 21 > 20 triggers a load.
			if (firstVisibleItem + visibleItemCount > _messages.Count - Utilities.NotificationFetchMoreCount) {
				_loading_new_messages = true;
				var more_messages = await CoreFacade.Instance.LoadMoreNotifications(Utilities.NotificationFetchMoreCount);
				// A null result is logged as -1, and the list is then left unchanged.
				Utilities.WriteLine("**************** OnScroll got {0} notifications", more_messages != null ? more_messages.Count : -1);
				if (more_messages != null) {
					foreach (var msg in more_messages) {
						_messages.Add(msg);
					}

					_adapter.NotifyDataSetChanged();

					_statusText.SetText(String.Format("{0}/{1}", _messages.Count, CoreFacade.Instance.Person?.NotificationCount), TextView.BufferType.Normal);
				}
				_synchronizedFirstTime = true;
				_loading_new_messages = false;
			}
		}

		/// <summary>
		/// This method is empty; it is required by IOnScrollListener.
		/// </summary>
		public void OnScrollStateChanged(AbsListView view, ScrollState scrollState) {
		}
	}
}
