/*
 * Shows the user's offers in a pull-to-refresh list, with multi-select deletion and loading of
 * more offers while scrolling. Refreshes go through CoreFacade.Sync, and the facade's Synchronized
 * event sends each result to a handler by update or upload type. Each handler reloads the offer
 * list from the facade, gives it to the adapter on the UI thread and updates a "loaded/total"
 * status line. Checked rows are kept in a set shared with the adapter, and it is cleared when
 * action mode ends or the list is reloaded. Several flags keep refreshes, deletions and scroll
 * fetches from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Views.InputMethods;
using Android.Support.V4.Widget;
using Android.Hardware;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Media;
using Android.Provider;
using Android.Support.V4.Content;
using Android.Util;
using Android.Views.Animations;

using Java.IO;

using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.resources;


namespace com.torrolix.mobile.droid {
	public class OfferListFragment : Android.Support.V4.App.ListFragment, AbsListView.IOnScrollListener, AbsListView.IMultiChoiceModeListener, ActionMode.ICallback {
		protected IList<Offer> _offers = new List<Offer>();
		protected OfferListAdapter _adapter;
		protected Android.Views.View _baseView;
		protected ActionMode _actionMode;
		protected Application _app;
		protected TextView _statusText;
		/// <summary>
		/// The same set object is given to the adapter, which uses it to shade checked rows.
		/// </summary>
		protected HashSet<int> _selectedPositions = new HashSet<int>();
		protected bool _loading_new_offers;
		protected bool _initiatedByNotification = false;
		protected bool _uploadInProgress;
		protected string _notificationOfferId = "";
		/// <summary>
		/// Set by the first Synchronized event; OnScroll fetches nothing until then.
		/// </summary>
		protected bool _synchronizedFirstTime = false;
		protected SwipeRefreshLayout _swipeContainer;
		protected bool _isRefreshing = false;
		protected bool _onResumedCalled = false;
		/// <summary>
		/// Set just before a web view is opened, so that returning from it starts one offers sync.
		/// </summary>
		protected bool _refreshInActivityResult = false;

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) {
			_baseView = inflater.Inflate(Resource.Layout.Offers, null);

			_swipeContainer = (SwipeRefreshLayout)_baseView.FindViewById<SwipeRefreshLayout>(Resource.Id.offers_active_swipe_container);
			_swipeContainer.Refresh += HandleRefresh;
			_swipeContainer.SetColorScheme(Android.Resource.Color.HoloBlueLight,
										   Android.Resource.Color.HoloGreenLight,
										   Android.Resource.Color.HoloOrangeLight,
										   Android.Resource.Color.HoloRedLight);

			// Subscribed here and removed in OnDestroy, so every Synchronized event between the
			// two reaches this fragment.
			core.CoreFacade.Instance.Synchronized += HandleSynchronized;

			return _baseView;
		}

		private void HandleNewOfferNotification(object sender, EventArgs e) {
		}

		private void HandleRefresh(object sender, EventArgs e) {
			// A second pull is ignored while a sync is pending; _isRefreshing is only cleared when
			// an Offers update result arrives.
			if (!_isRefreshing) {
				_swipeContainer.Refreshing = true;
				_isRefreshing = true;
				CoreFacade.Instance.Sync(UpdateType.Offers);
			}
		}

		public override void OnDestroyView() {
			base.OnDestroyView();
		}

		public override void OnActivityResult(int requestCode, int resultCode, Intent data) {
			base.OnActivityResult(requestCode, resultCode, data);
			// The flag is cleared before syncing, so each set request triggers exactly one sync.
			if (_refreshInActivityResult) {
				_refreshInActivityResult = false;
				CoreFacade.Instance.Sync(UpdateType.Offers);
			}
		}

		public override void OnActivityCreated(Bundle savedInstanceState) {
			base.OnActivityCreated(savedInstanceState);

			// With no person logged in, setup stops here and _app and _adapter stay unset.
			if (core.CoreFacade.Instance.Person == null) return;

			_app = Activity.ApplicationContext as Application;
			_app.NewOfferNotification += HandleNewOfferNotification;

			Helpers.CreateGAScreenView(_app.GATracker, "Offers");

			((Android.Support.V7.App.AppCompatActivity)Activity).SupportActionBar.Title = StringResourceAccessor.GetString("ACTION_OFFERS");

			// MultipleModal means a long press starts an action mode, and this class handles its
			// callbacks.
			ListView.ChoiceMode = ChoiceMode.MultipleModal;
			ListView.SetMultiChoiceModeListener(this);

			ListView.SetBackgroundColor(global::Android.Graphics.Color.White);

			ListView.SetOnScrollListener(this);

			HasOptionsMenu = true;

			_statusText = _baseView.FindViewById(Resource.Id.textview_status_offers) as TextView;

			_offers = core.CoreFacade.Instance.Offers;

			// Shows loaded count over the person's total, for example 20 loaded of 134 gives
			// "20/134".
			_statusText.SetText(String.Format("{0}/{1}", _offers.Count, core.CoreFacade.Instance.Person.OfferCount), TextView.BufferType.Normal);

			_adapter = new OfferListAdapter(_offers, Activity, _selectedPositions);
			ListView.Adapter = _adapter;

			if (Arguments != null) {
				int notificationType = Arguments.GetInt("param_notification_type");
			}
		}

		public override void OnDestroy() {
			base.OnDestroy();

			if (_app != null) _app.NewOfferNotification -= HandleNewOfferNotification;
			CoreFacade.Instance.Synchronized -= HandleSynchronized;

			if (Activity != null && _swipeContainer != null) _swipeContainer.Refresh -= HandleRefresh;
		}


		public override void OnHiddenChanged(bool hidden) {
			base.OnHiddenChanged(hidden);

			if (!hidden) {
				((Android.Support.V7.App.AppCompatActivity)Activity).SupportActionBar.Title = StringResourceAccessor.GetString("ACTION_OFFERS");
				// Each time the fragment is shown again, the title is restored and offers are
				// synced.
				core.CoreFacade.Instance.Sync(UpdateType.Offers);
			}
		}


		public override void OnResume() {
			base.OnResume();
			// The body runs only on the first resume of this fragment instance.
			if (_onResumedCalled) return;
			_onResumedCalled = true;

			// When started from a notification with exactly one pending offer, that offer opens
			// directly, using request code 12 as a list tap does, and a sync follows on return.
			if (_initiatedByNotification && _app.CurrentOfferCount == 1) {
				_app.CurrentOfferCount = 0;
				string url = AppTargetSelector.Instance.CurrentTarget.BaseAPIURL + "offers/" + _notificationOfferId;
				var viewexpenseIntent = new Intent(Activity, typeof(WebViewActivity));
				viewexpenseIntent.PutExtra("expense_preview_url", Utilities.UriWithAuthToken(url));
				_refreshInActivityResult = true;
				StartActivityForResult(viewexpenseIntent, 12);
			} else if (_initiatedByNotification) {
				_app.CurrentOfferCount = 0;
			}
			_initiatedByNotification = false;

			// The spinner stays until the next Synchronized event of any type hides it.
			_swipeContainer.Refreshing = true;
			_isRefreshing = true;
		}


		private void HandleSynchronized(object sender, EventArgs e) {
			// Every event hides the spinner, but only an Offers update clears _isRefreshing;
			// Person updates and uploads leave it set.
			Helpers.SafeRunOnUiThread(Activity, () => {
				_swipeContainer.Refreshing = false;
			});
			_synchronizedFirstTime = true;

			if (e is UpdateFinishedEventArgs) {
				UpdateFinishedEventArgs args = e as UpdateFinishedEventArgs;

				if (args.UpdateType == UpdateType.Offers) {
					_isRefreshing = false;
					HandleOffersUpdated(sender, e);
				} else if (args.UpdateType == UpdateType.Person) {
					HandlePersonUpdated(sender, e);
				}
			} else if (e is UploadFinishedEventArgs) {
				if ((e as UploadFinishedEventArgs).UploadType == UploadType.Offers) {
					HandleOffersUploaded(sender, e);
				}
			}
		}


		private void HandlePersonUpdated(object sender, EventArgs e) {
			_offers = core.CoreFacade.Instance.Offers;

			Helpers.SafeRunOnUiThread(Activity, () => {
				if (core.CoreFacade.Instance.Person != null) {
					_statusText.SetText(String.Format("{0}/{1}", _offers.Count, core.CoreFacade.Instance.Person.OfferCount), TextView.BufferType.Normal);
				}
			});

		}


		private void HandleOffersUploaded(object sender, EventArgs e) {
			_offers = core.CoreFacade.Instance.Offers;

			Helpers.SafeRunOnUiThread(Activity, () => {
				// The adapter gets the list reference again because _offers was just replaced by
				// the facade's list.
				_adapter.Offers = _offers;

				if (core.CoreFacade.Instance.Person != null) {  // because there is no person when starting just after registration
					_statusText.SetText(String.Format("{0}/{1}", _offers.Count, core.CoreFacade.Instance.Person.OfferCount), TextView.BufferType.Normal);
				}

				_adapter.NotifyDataSetChanged();
			});

			_uploadInProgress = false;
		}

		private void HandleOffersUpdated(object sender, EventArgs e) {
			_offers = core.CoreFacade.Instance.Offers;

			Helpers.SafeRunOnUiThread(Activity, () => {
				// A reload makes old positions meaningless, so any selection is dropped and the
				// action mode is closed.
				if (_selectedPositions.Count > 0) {
					if (_actionMode != null)
						_actionMode.Finish();
					_selectedPositions.Clear();
				}
				_adapter.Offers = _offers;

				if (core.CoreFacade.Instance.Person != null) {
					string offerCount = String.Format("{0}/{1}", _offers.Count, core.CoreFacade.Instance.Person.OfferCount);
					_statusText.SetText(offerCount, TextView.BufferType.Normal);
				}

				_adapter.NotifyDataSetChanged();

				_loading_new_offers = false;
			});
		}


		public override void OnListItemClick(ListView l, View v, int position, long id) {
			base.OnListItemClick(l, v, position, id);

			// Taps only open an offer when no selection is in progress.
			if (_actionMode == null) {
				Offer offer = _offers[position];
				string offerId = offer.Id;

				// Opening a NEW offer resets feeds and asks for a sync on return, so its changed
				// status appears.
				if (offer.Status == StatusType.NEW) {
					_app.ResetFeeds();
					_refreshInActivityResult = true;
				}
				Helpers.CreateGAEvent(_app.GATracker, "Offers", "ButtonPressed", "Offer");
				Helpers.CreateGAScreenView(_app.GATracker, "Offer");

				string url = AppTargetSelector.Instance.CurrentTarget.BaseAPIURL + "offers/" + offerId;
				var viewexpenseIntent = new Intent(Activity, typeof(WebViewActivity));
				viewexpenseIntent.PutExtra("expense_preview_url", Utilities.UriWithAuthToken(url));
				StartActivityForResult(viewexpenseIntent, 12);

			}
		}

		#region actionMode

		public void OnItemCheckedStateChanged(ActionMode mode, int position, long id, bool @checked) {
			// Checks for positions past the end of the list are ignored.
			if (position >= _offers.Count) return;

			if (@checked) {
				_selectedPositions.Add(position);
			} else {
				_selectedPositions.Remove(position);
			}
			_adapter.NotifyDataSetChanged();
			// The action bar title shows how many rows are checked.
			mode.Title = _selectedPositions.Count().ToString();
			Utilities.WriteLine("OnItemCheckedStateChanged( {0}, {1}, {2} )", position, id, @checked);
		}


		public bool OnActionItemClicked(ActionMode mode, IMenuItem item) {
			if (item.ItemId == Resource.Id.action_delete) {
				DialogHelper helper = new DialogHelper(Activity);
				helper.AskForConfirmation(StringResourceAccessor.GetString("WARNING"), StringResourceAccessor.GetString("CONFIRM_REMOVE_OFFERS"), StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"), (DialogHelper.AskResult result) => {
					// Nothing happens unless the user confirms with OK.
					if (result.Result == DialogHelper.DialogResult.OK) {
						_app.ResetFeeds();

						Utilities.WriteLine("Following offers will be deleted:");
						_statusText.SetText(StringResourceAccessor.GetString("DELETING"), TextView.BufferType.Normal);

						List<int> idxsToRemove = new List<int>();
						List<Offer> offersToRemove = new List<Offer>();

						_uploadInProgress = true;
						Task.Run(() => {
							// Scanning from the end makes idxsToRemove descending, so each
							// RemoveAt leaves lower indices valid; for selected {1, 3}, index 3 is
							// removed before 1.
							for (int i = _offers.Count - 1; i > -1; i--) {
								if (_selectedPositions.Contains(i)) {
									Offer offer = _offers[i];
									// Removed offers are marked DELETED and changed, then passed
									// to UpdateOffers so the core can record the deletion.
									offer.Status = StatusType.DELETED;
									offer.IsChanged = true;

									offersToRemove.Add(offer);
									idxsToRemove.Add(i);
								}
							}

							Helpers.SafeRunOnUiThread(Activity, () => {
								foreach (int idx in idxsToRemove) {
									_offers.RemoveAt(idx);
								}

								CoreFacade.Instance.UpdateOffers(offersToRemove);
								_adapter.NotifyDataSetChanged();
							});

							// Runs on the worker thread after the removal is posted; finishing the
							// mode later clears the set again.
							_selectedPositions.Clear();

							Helpers.SafeRunOnUiThread(Activity, () => {
								_actionMode.Finish();
							});
						});
					}

				});
			}
			return true;
		}


		public bool OnCreateActionMode(ActionMode mode, IMenu menu) {
			_actionMode = mode;

			// The delete action comes from receipt_menu, and its title is set from localized
			// strings.
			mode.MenuInflater.Inflate(Resource.Menu.receipt_menu, menu);
			menu.FindItem(Resource.Id.action_delete).SetTitle(StringResourceAccessor.GetString("DELETE"));

			return true;
		}


		public void OnDestroyActionMode(ActionMode mode) {
			_actionMode = null;
			_selectedPositions.Clear();
		}


		public bool OnPrepareActionMode(ActionMode mode, IMenu menu) {
			// False tells the framework the menu was not changed.
			return false;
		}
		#endregion

		public async void OnScroll(AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount) {
			if (_uploadInProgress) return;
			if (!_synchronizedFirstTime) return;
			if (_loading_new_offers) return;

			// Fetching starts once the last visible row comes within OfferFetchMoreCount rows of
			// the end; with 40 offers and a count of 10, first 25 plus 8 visible gives 33, which
			// is over 30.
			if ((firstVisibleItem + visibleItemCount) > _offers.Count - Utilities.OfferFetchMoreCount) {
				_loading_new_offers = true;
				// _loading_new_offers is set before the await, so scroll events during the fetch
				// return early.
				List<Offer> fetchedOffers = await CoreFacade.Instance.LoadMoreOffers(Utilities.OfferFetchMoreCount);
				Utilities.WriteLine("**************** OnScroll got {0} offers", fetchedOffers != null ? fetchedOffers.Count : -1);
				// A null result leaves the list as it is, but the flags below are still reset so a
				// later scroll can try again.
				if (fetchedOffers != null) {
					foreach (Offer offer in fetchedOffers) {
						_offers.Add(offer);
					}
					_adapter.NotifyDataSetChanged();
					_statusText.SetText(String.Format("{0}/{1}", _offers.Count, core.CoreFacade.Instance.Person.OfferCount), TextView.BufferType.Normal);
				}
				_synchronizedFirstTime = true;
				_loading_new_offers = false;

			}
		}

		public void OnScrollStateChanged(AbsListView view, ScrollState scrollState) {
		}



	}
}
