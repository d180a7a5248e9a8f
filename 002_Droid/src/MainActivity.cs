/*
 * Hosts the main screen: a bottom navigation bar that switches among four fragments held in one
 * frame (home, expenses, notifications, more options), and a floating action button that opens a
 * menu for creating expenses. OnCreate first settles the app culture from the device locale. It
 * then wires the sync event, a local broadcast receiver and the unauthorized-access event,
 * requests several syncs, and either adds the four fragments or restores them from the saved
 * bundle. The visible fragment is kept in _fragment, which drives back-key handling, saved state
 * and the forwarding of activity results. Logout clears login info, caches, preferences,
 * notifications and cookies, then returns to the login screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using System.Text;

using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Content.Res;

using com.torrolix.mobile.droid.Fragments;

using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.resources;

using Android.Support.Design.Internal;
using Firebase.Iid;
using Java.Util;
using Android.Support.Design.BottomAppBar;
using Android.Graphics;
using Android.Support.Design.Widget;



namespace com.torrolix.mobile.droid
{
	/// <summary>
	/// Registered as a non-launcher activity, locked to portrait in either direction by the sensor.
	/// </summary>
	[Activity(Label = "", Icon = "@drawable/icon", MainLauncher = false, Theme = "@style/SparaKvittot.Theme7.Menu", ScreenOrientation = Android.Content.PM.ScreenOrientation.SensorPortrait)]
	public class MainActivity : BaseAppcompatActivity
	{
		/// <summary>
		/// The culture check must run before base.OnCreate. When it reports a language change, a
		/// null bundle makes both the base class and the branch below treat this as a fresh launch,
		/// so the four fragments are rebuilt instead of restored.
		/// </summary>
		protected override void OnCreate(Bundle bundle)
		{
			CheckUserLanguage();

			// Only reload the settings when user language has changed.
			if (_previousDeviceLanguage != Constants.DEVICE_LANG)
			{
				// Dropping the bundle also sends the code below down the fresh-launch branch.
				bundle = null;
			}

			base.OnCreate(bundle);

			// The cast requires the application context to be this app's Application subclass.
			// _app is used later for image invalidation and for cleanup on logout.
			this._app = (Application)this.ApplicationContext;
						
			// This subscription is removed in OnDestroy, or earlier by HandleUnauthorizedAccess on
			// the first event.
			Utilities.UnauthorizedAccess += this.HandleUnauthorizedAccess;

	

			// The layout must be set before any FindViewById below, or those lookups return null.
			this.SetContentView(Resource.Layout.Main);
			// Setup the default color before the first screen will be shown ( HomePageFragment ) 
			SetDefaultMainActivityBackgroundColor();

			this._bottomAppBar = FindViewById<BottomAppBar>(Resource.Id.bottomAppBar);

			// Find all views in layout Main
			this._bottomNavigation = FindViewById<Android.Support.Design.Widget.BottomNavigationView>(Resource.Id.bottomNavigation);
			// Respond when the bottom navigation changes the selected item
			_bottomNavigation.NavigationItemSelected += NavigationItemSelected;

			//explicitly set the color of the bottom navigation
			_bottomNavigation.SetBackgroundColor(Helpers.IsDarkMode() ? Android.Graphics.Color.Black : Android.Graphics.Color.White);

			// HandleSynchronized passes every Synchronized event to this helper, which routes it
			// to one of these four handlers. Each handler posts its UI work through
			// SafeRunOnUiThread.
			this._syncHelper = new SynchronizedHelper()
			{
				NotificationsUpdateHandler = this.HandleMessagesUpdated,
				NotificationsUploadHandler = this.HandleMessagesUploaded,
				ClientApplicationUpdateHandler = this.HandleCLientApplicationUpdated,
				 PersonUpdateHandler = this.HandlePersonUpdated
			};
			// Unsubscribed in OnDestroy.
			CoreFacade.Instance.Synchronized += this.HandleSynchronized;
			this._bReceiver = new FragmentChangeBroadcastReceiver(this);
			// Intents sent with this local broadcast action reach OnReceive. The receiver is
			// unregistered in OnDestroy.
			Android.Support.V4.Content.LocalBroadcastManager.GetInstance(this).RegisterReceiver(this._bReceiver, new IntentFilter("TorrolixFragmentChangeBroadcast"));
			// These five sync requests are issued on every OnCreate, including recreation after a
			// configuration change. Their outcomes come back through the Synchronized event
			// subscribed above.
			CoreFacade.Instance.Sync(Constants.FLAGS_SYNC_MESSAGES, true);
			CoreFacade.Instance.Sync(Constants.FLAGS_SYNC_SERVICES_AND_RELATIONS, true);

			CoreFacade.Instance.Sync(Constants.FLAGS_SYNC_CLIENT_APPLICATIONS, true);
			CoreFacade.Instance.Sync(Constants.FLAGS_SYNC_ACTIVITIES, true);
			CoreFacade.Instance.Sync(Constants.FLAGS_SYNC_PERSON, true);


			// The click handler attached next builds the creation menu at click time, so the menu
			// reflects whichever organisation is selected at that moment.
			this._floatingActionButton = FindViewById<FloatingActionButton>(Resource.Id.notificationFab);
			this.SetOptionsOnFloatingButton();
			

			// The badges must be created before counts are set, because the update methods write
			// straight to the badge views.
			this.CreateNotificationBadges();
			this.SetCountersOnNotificationBadges();

			bool? showTodos = null;
			//Initial loading
			if (this.Intent != null)
			{

				bool notificationShowTodosParam = Intent.GetBooleanExtra("param_notification_show_todos", false);
				bool fromSplash = Intent.GetBooleanExtra("from_splash", false);
				var notificationShowTargetSubType = Intent.GetStringExtra("param_notification_targetsubtype");
				if (notificationShowTodosParam || fromSplash)
				{
					showTodos = true;
				}

			}


			//Launching a new instance
			if (bundle == null)
			{

				// Fresh launch: all four fragments are built once. RetainInstance keeps each
				// instance across configuration changes, and the empty bundles give each fragment
				// non-null Arguments.
				this._fragHomePage = new HomePageFragment();
				this._fragHomePage.RetainInstance = true;
				this._fragHomePage.Arguments = new Bundle();

				this._fragMyExpenses = new MyExpensesFragment();
				this._fragMyExpenses.RetainInstance = true;
				this._fragMyExpenses.Arguments = new Bundle();

				this._fragNotifications = new NotificationsFragment();
				this._fragNotifications.RetainInstance = true;
				this._fragNotifications.Arguments = new Bundle();

				this._fragMoreOptions = new MoreOptionsFragment();
				this._fragMoreOptions.RetainInstance = true;
				this._fragMoreOptions.Arguments = new Bundle();


				// All four fragments are added to the same container in one transaction, and only
				// home is shown. Later switches only toggle visibility rather than replacing
				// fragments, so each fragment keeps its state.
				Android.Support.V4.App.FragmentTransaction transaction = this.SupportFragmentManager.BeginTransaction();
				transaction = transaction.Add(Resource.Id.FrameLayout, this._fragHomePage, MainActivity._fragTagHomePage);
				transaction = transaction.Show(this._fragHomePage);
				transaction = transaction.Add(Resource.Id.FrameLayout, this._fragMyExpenses, MainActivity._fragTagMyExpenses);
				transaction = transaction.Hide(this._fragMyExpenses);
				transaction = transaction.Add(Resource.Id.FrameLayout, this._fragNotifications, MainActivity._fragTagNotifications);
				transaction = transaction.Hide(this._fragNotifications);
				transaction = transaction.Add(Resource.Id.FrameLayout, this._fragMoreOptions, MainActivity._fragTagMoreOptions);
				transaction = transaction.Hide(this._fragMoreOptions);
				transaction.Commit();
				// Commit only queues the transaction above. SwitchFragment then queues its own
				// show/hide transaction, which runs after it. Here _fragment is still null, so
				// home is shown and becomes _fragment.
				this.SwitchFragment(Resource.Id.homePageMenu);

				if (showTodos == true)
				{
					// Clicks the notifications menu item, so the bar's selection and the visible
					// fragment change together through NavigationItemSelected.
					this.SwitchToNotificationsFragment();
				}

			}
			// Re-launching
			else
			{

				// Tag of the fragment that was visible, as written by OnSaveInstanceState.
				string tag = bundle.GetString("ActiveFragmentTag");

				// The fragments are looked up under the same tags that OnSaveInstanceState used as
				// keys. Each cast requires its key to map back to the matching fragment type.
				this._fragHomePage = (HomePageFragment)this.SupportFragmentManager.GetFragment(bundle, MainActivity._fragTagHomePage);
				this._fragMyExpenses = (MyExpensesFragment)this.SupportFragmentManager.GetFragment(bundle, MainActivity._fragTagMyExpenses);
				this._fragNotifications = (NotificationsFragment)this.SupportFragmentManager.GetFragment(bundle, MainActivity._fragTagNotifications);
				this._fragMoreOptions = (MoreOptionsFragment)this.SupportFragmentManager.GetFragment(bundle, MainActivity._fragTagMoreOptions);


				// The active fragment is chosen by comparing tags. A missing or unknown tag, for
				// example null, matches none of the four, so the fallback shows the home page.
				if (this._fragHomePage.Tag == tag)
				{
					this._fragment = _fragHomePage;
				}
				else if (this._fragMyExpenses.Tag == tag)
				{
					this._fragment = _fragMyExpenses;
				}
				else if (this._fragNotifications.Tag == tag)
				{
					this._fragment = _fragNotifications;
				}
				else if (this._fragMoreOptions.Tag == tag)
				{
					this._fragment = _fragMoreOptions;
				}
				// Fallback
				else
				{
					this._fragment = _fragHomePage;
					tag = _fragTagHomePage;
				}

				// Exactly one fragment ends up visible: each is shown if its tag equals the chosen
				// tag and hidden otherwise.
				Android.Support.V4.App.FragmentTransaction transaction = this.SupportFragmentManager.BeginTransaction();
				if (tag == _fragTagHomePage)
				{
					transaction.Show(this._fragHomePage);
				}
				else
				{
					transaction.Hide(this._fragHomePage);
				}
				if (tag == _fragTagMyExpenses)
				{
					transaction.Show(this._fragMyExpenses);
				}
				else
				{
					transaction.Hide(this._fragMyExpenses);
				}
				if (tag == _fragTagNotifications)
				{
					transaction.Show(this._fragNotifications);
				}
				else
				{
					transaction.Hide(this._fragNotifications);
				}
				if (tag == _fragTagMoreOptions)
				{
					transaction.Show(this._fragMoreOptions);
				}
				else
				{
					transaction.Hide(this._fragMoreOptions);
				}
				transaction.Commit();

				// _currentlySelectedFragmentId keeps its initial -1 on this path, so the next
				// SwitchFragment call performs a full switch.
				if (showTodos == true)
				{
					this.SwitchToNotificationsFragment();
				}
			}
		}

		/// <summary>
		/// Every bottom-bar selection passes through here, including those triggered by
		/// PerformClick or by setting SelectedItemId.
		/// </summary>
		private void NavigationItemSelected(object sender, BottomNavigationView.NavigationItemSelectedEventArgs e)
        {
			this.SwitchFragment(e.Item.ItemId);
        }

		/// <summary>
		/// Results go only to the fragment visible now. A result that arrives after the user
		/// changed tabs therefore reaches the newly shown fragment.
		/// </summary>
		protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
		{
			if (this._fragment != null)
				_fragment.OnActivityResult(requestCode, (int)resultCode, data);
			base.OnActivityResult(requestCode, resultCode, data);
		}

		/// <summary>
		/// Guards the check-and-set of _gotUnauthorizedException, so concurrent raises of the event
		/// finish the activity at most once.
		/// </summary>
		protected object _unauthorizedExceptionLocker = new object();

		/// <summary>
		/// -1 matches no menu item, so the first SwitchFragment call never returns early.
		/// </summary>
		protected int _currentlySelectedFragmentId = -1;
		#region dele
		/// <summary>
		/// Every Synchronized event from CoreFacade is handed to the helper, which calls the
		/// matching handler set up in OnCreate.
		/// </summary>
		private void HandleSynchronized(object sender, EventArgs e)
		{
			this._syncHelper.Delegate(sender, e);
		}
		/// <summary>
		/// Switch the visible fragment to the fragment with ID resId.
		/// Hides all the other fragments.
		/// </summary>
		/// <param name="id">id of the Android resource to switch to</param>
		private void SwitchFragment(int id)
		{	
			// Badge counts are refreshed on every call, even when the tab does not change.
			SetCountersOnNotificationBadges();
			// The early return compares the incoming id with the value stored at the end of this
			// method.
			if(id == this._currentlySelectedFragmentId)
            {
				return;
            }

				Android.Support.V4.App.Fragment fragment = null;
			switch (id)
			{
				case Resource.Id.homePageMenu:
					fragment = this._fragHomePage;
					break;
				case Resource.Id.myExpensesMenu:
					fragment = this._fragMyExpenses;
					break;
				case Resource.Id.notificationMenu:
					fragment = this._fragNotifications;
					break;
				case Resource.Id.moreOptionsMenu:
					fragment = this._fragMoreOptions;
					break;
			}

			// Unknown id: selecting home in the bar raises NavigationItemSelected again with the
			// home id, and that call switches to home. If home is already selected, nothing
			// changes.
			if (fragment == null)
			{
				// Default to home page
				if (this._bottomNavigation.SelectedItemId != Resource.Id.homePageMenu)
				{
					this._bottomNavigation.SelectedItemId = Resource.Id.homePageMenu;
				}
				// Otherwise we just return the unchanged fragment.
				return;
			}

			// Hiding the previous fragment and showing the new one in a single transaction keeps
			// exactly one visible.
			Android.Support.V4.App.FragmentTransaction transaction = this.SupportFragmentManager.BeginTransaction();
			if (this._fragment != null)
			{
				transaction.Hide(this._fragment);
			}
			transaction.Show(fragment).Commit();
			this._fragment = fragment;

			this._currentlySelectedFragmentId = this._fragment.Id;
		}
		#endregion

		#region sate

		/// <summary>
		/// After base saves, each fragment reference is stored under its tag so OnCreate can fetch
		/// the same instances back. The active tag is read from _fragment, which OnCreate always
		/// sets before any save can happen.
		/// </summary>
		protected override void OnSaveInstanceState(Bundle outState)
		{

			base.OnSaveInstanceState(outState);
			this.SupportFragmentManager.PutFragment(outState, _fragTagHomePage, this._fragHomePage);
			this.SupportFragmentManager.PutFragment(outState, _fragTagMyExpenses, this._fragMyExpenses);
			this.SupportFragmentManager.PutFragment(outState, _fragTagNotifications, this._fragNotifications);
			this.SupportFragmentManager.PutFragment(outState, _fragTagMoreOptions, this._fragMoreOptions);

			outState.PutString("ActiveFragmentTag", this._fragment.Tag);
			// The flag and the active fragment are also recorded on the application-wide instance,
			// so they outlive this activity.
			Application.TheApplication.HasSavedStateForFragmentChangeActivity = true;
			Application.TheApplication.SavedFragment = this._fragment;
		}

		protected void SwitchToHomeFragment()
		{
			// Clicking the bar's item view, rather than calling SwitchFragment directly, keeps the
			// selected-item highlight in step with the visible fragment.
			this._bottomNavigation.FindViewById(Resource.Id.homePageMenu).PerformClick();
		}

		protected void SwitchToNotificationsFragment()
		{
			this._bottomNavigation.FindViewById(Resource.Id.notificationMenu).PerformClick();
		}
		#endregion
		/// <summary>
		/// Back pressed on any tab other than home returns to home and consumes the key. On home,
		/// the key falls through to the base handling.
		/// </summary>
		public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			if (keyCode == Keycode.Back)
			{
				if (_fragment is NotificationsFragment ||
					    _fragment is MoreOptionsFragment ||
					        _fragment is MyExpensesFragment)
				{
					this.SwitchToHomeFragment();
					return true;
				}
			}
			return base.OnKeyDown(keyCode, e);
		}
		#region receive and badges
		/// <summary>
		/// Reads the fragment-change value from the intent. "LogOut" asks first when unsynced
		/// changes exist (see Logout), and "DirectLogOut" cleans up and leaves at once. Any other
		/// value only runs the image check.
		/// </summary>
		public void OnReceive(Context context, Intent intent)
		{
			string fragment = intent.GetStringExtra("param_fragment_change");

			bool invalidateBackgroundImage = intent.GetBooleanExtra("signal_profile_bg_pic_changed", false);
			bool invalidateProfileImage = intent.GetBooleanExtra("signal_profile_pic_changed", false);

			// The cached background image is dropped only when the broadcast flags a change and
			// the app holds a key to invalidate. The key is then cleared so the same entry is not
			// invalidated again.
			if (invalidateBackgroundImage && !string.IsNullOrEmpty(_app.BackgroundImageToInvalidate))
			{
				Application.TheApplication.BmpCache.InvalidateEntry(_app.BackgroundImageToInvalidate);
				_app.BackgroundImageToInvalidate = null;
			}

			if (fragment == "LogOut")
			{
				this.Logout();
			}
			else if (fragment == "DirectLogOut")
			{
				this.CleanUpAndLogout();
			}
			
		}

		/// <summary>
		/// Undoes the three subscriptions made in OnCreate. HandleUnauthorizedAccess may already
		/// have removed its own, and removing a handler that is not attached has no effect on a C#
		/// event.
		/// </summary>
		protected override void OnDestroy()
		{
			Android.Support.V4.Content.LocalBroadcastManager.GetInstance(this).UnregisterReceiver(this._bReceiver);
			CoreFacade.Instance.Synchronized -= this.HandleSynchronized;
			Utilities.UnauthorizedAccess -= this.HandleUnauthorizedAccess;
			base.OnDestroy();
		}

		public override void OnBackPressed()
		{
			// Stores a quit flag in the app preferences before the default back handling runs.
			ApplicationPreferencesFactory.Preferences(this).
				PutBoolean("quit", true).
				Apply();

			base.OnBackPressed();
		}

		protected void CreateNotificationBadges()
		{
			// Create counter views for notification menu items
			this._todosBadgeView = this.CreateNotificationBadgeForMenuItem(Resource.Id.notificationMenu, this._todosBadgeView);
			// Each returned badge view is stored in its field. The field passed in is only
			// overwritten inside the method, never read.
			this._moreBadgeView = this.CreateNotificationBadgeForMenuItem(Resource.Id.moreOptionsMenu, this._moreBadgeView);
		}

		/// <summary>
		/// Inflates the badge layout without attaching it, then adds it as an extra child of the
		/// menu item's view. Returns the badge's text view, which the update methods show, hide and
		/// fill.
		/// </summary>
		protected TextView CreateNotificationBadgeForMenuItem(int resourceId, TextView badgeView)
		{
			var itemView = this._bottomNavigation.FindViewById<BottomNavigationItemView>(resourceId);
			var badge = LayoutInflater.From(this).Inflate(Resource.Layout.item_notification_badge, itemView, false);
			badgeView = badge.FindViewById< TextView>(Resource.Id.notificationsBadgeTextView);
			itemView.AddView(badge);
			return badgeView;
		}

		/// <summary>
		/// Skipped while no person is loaded, which leaves the badges as they were.
		/// HandlePersonUpdated calls this again once person data changes.
		/// </summary>
		public void SetCountersOnNotificationBadges()
		{
			

			// Counter for todos
			if (CoreFacade.Instance.Person != null)
			{ 
			this.UpdateCounterOnTodoBadge(CoreFacade.Instance.Person.TodosCount);
			this.UpdateCounterOnMoreBadge(CoreFacade.Instance.Person.NewNotificationCount);
			}
		}

		/// <summary>
		/// A positive count shows the number, for example 3 shows "3". Zero or a negative count
		/// sets Gone, which hides the badge and frees its space. The text is black in dark mode and
		/// white otherwise.
		/// </summary>
		protected void UpdateCounterOnTodoBadge(int counter)
		{
			if (counter > 0)
			{
				this._todosBadgeView.Text = counter.ToString();
				var textColor = (Helpers.IsDarkMode()) ? Android.Graphics.Color.Black : Android.Graphics.Color.White;
				this._todosBadgeView.SetTextColor(textColor);
				this._todosBadgeView.Visibility = ViewStates.Visible;
			}
			else
			{
				this._todosBadgeView.Visibility = ViewStates.Gone;
			}
		}

		protected void UpdateCounterOnMoreBadge(int counter)
		{
			if (counter > 0)
			{
				this._moreBadgeView.Text = counter.ToString();
				var textColor = (Helpers.IsDarkMode()) ? Android.Graphics.Color.Black : Android.Graphics.Color.White;
				this._moreBadgeView.SetTextColor(textColor);
				this._moreBadgeView.Visibility = ViewStates.Visible;
			}
			else
			{
				this._moreBadgeView.Visibility = ViewStates.Gone;
			}
		}
		#endregion
		#region unau
		/// <summary>
		/// Runs once per activity: the first call unsubscribes, sets the flag and finishes. Later
		/// calls that were already on their way see the flag and do nothing.
		/// </summary>
		protected void HandleUnauthorizedAccess(object sender, EventArgs e)
		{
			lock (this._unauthorizedExceptionLocker)
			{
				if (!this._gotUnauthorizedException)
				{
					Utilities.UnauthorizedAccess -= this.HandleUnauthorizedAccess;
					this._gotUnauthorizedException = true;
					this.Finish();
				}
			}
		}
		#endregion
		#region colors
		/// <summary>
		/// Stores org in pk, then recolours the floating button, the bottom-bar icons and both
		/// badges. The badge views must already exist, so this is only valid after OnCreate has
		/// created them.
		/// </summary>
		public void SetCurrentOrg(Organization org)
		{
			this.pk = org;
			this._floatingActionButton.BackgroundTintList = GetCurrentColorStateList();
			this._bottomNavigation.ItemIconTintList = this.GetColorStateListForBottomMenu();
			this.ChangeColorOfBadge(_todosBadgeView);
			this.ChangeColorOfBadge(_moreBadgeView);

		}

		private void ChangeColorOfBadge(TextView textView)
		{
			// Tints the badge's background drawable with the default colour of the current colour
			// state list.
			textView.Background.SetTint(GetCurrentColorStateList().DefaultColor);
		}

		/// <summary>
		/// Builds a two-entry colour list for the bottom-bar icons. The checked entry uses the
		/// organisation's accent colour, parsed from a hex string, or a fallback. The empty state
		/// set matches every state, so it must come after the checked entry, because ColorStateList
		/// uses the first match.
		/// </summary>
		private ColorStateList GetColorStateListForBottomMenu()
		{
			Color color;

			if (pk.AccentColor != null)
				// Use orgs default color, eg "#00a942"
				color = Android.Graphics.Color.ParseColor(pk.AccentColor);
			else
			{
				// No org selected, use app color.
				// Note can't use GetDefaultColor, must use GetDefaultColorStateList and use its default color.
				ColorStateList defaultColorStateList = this.GetCurrentColorStateList();
				// Fallback when the organisation has no accent colour: if the current list's
				// default colour is positive it is passed to Resources.GetColor; otherwise the
				// DefaultTextColor resource is used.
				if (defaultColorStateList != null && defaultColorStateList.DefaultColor > 0)
				{
					color = this.Resources.GetColor(defaultColorStateList.DefaultColor);
				}
				else
				{
					color = Resources.GetColor(Resource.Color.DefaultTextColor);
				}
			}

			var dartkDarkThemEnabled = Helpers.IsDarkMode();
			int[][] states = new int[][] {
				// Checked
				new int[] { Android.Resource.Attribute.StateChecked },
				// Else
				new int[] { }
			};

			int[] colors = new int[] {
				// Checked
				(int)color,
				// Else
				(int)(dartkDarkThemEnabled ? Android.Graphics.Color.LightGray : Android.Graphics.Color.DarkGray),
			};
			return new ColorStateList(states, colors);
		}

		#endregion
		#region fab

		public void SetOptionsOnFloatingButton()
		{
			// On each click the option flags and category lists are rebuilt from the organisation
			// selected at that moment. The menu callback below captures them.
			this._floatingActionButton.Click += (sender, e) =>
			{
				bool showMileageOption = false;
				bool showAllowanceOption = false;
				bool showCorporateCardPayment = false; 
				bool showFoodBenefitOption = false;
				com.torrolix.mobile.core.BL.Service service = null;

				var orgName = string.Empty;
				

				List<ExpenseCategory> mileageCategories = new List<ExpenseCategory>();
				List<ExpenseCategory> allowanceCategories = new List<ExpenseCategory>();
				List<ExpenseCategory> nonMileageCategories = new List<ExpenseCategory>();
				List<ExpenseCategory> foodBenefitCategories = new List<ExpenseCategory>();

                // With no organisation or no expense-management service, every option flag stays
                // false and every list stays empty.
                if (CoreFacade.Instance.CurrentlySelectedOrganization != null)
                {
					orgName = CoreFacade.Instance.CurrentlySelectedOrganization.Name;
					service = CoreFacade.Instance.CurrentlySelectedOrganization.Services.FirstOrDefault(s => s.ClassType == com.torrolix.mobile.core.BL.Service.ServiceType.EXPENSE_MANAGEMENT_SERVICE);

					if (service != null)
					{
						mileageCategories = service.Categories.Where(c => c.CategoryType == ExpenseCategoryType.MILEAGE).ToList();
						if (mileageCategories?.Count > 0)
						{
							showMileageOption = true;
						}

						allowanceCategories = service.Categories.Where(c => c.CategoryType == ExpenseCategoryType.SUBSISTENCE_ALLOWANCE).ToList();
						if (allowanceCategories?.Count > 0)
						{
							showAllowanceOption = true;
						}

						nonMileageCategories = service.Categories.Where(c => c.CategoryType == ExpenseCategoryType.OTHER || 
                                                                             c.CategoryType == ExpenseCategoryType.OTHER).ToList();
						if (nonMileageCategories?.Count > 0)
						{
							showCorporateCardPayment = true;
						}

						foodBenefitCategories = service.Categories.Where(c => c.CategoryType == ExpenseCategoryType.FOOD_BENEFIT).ToList();
						if (foodBenefitCategories?.Count > 0)
						{
							showFoodBenefitOption = true;
						}
					}
				}

				// The option flags, the organisation name and a callback for the chosen item go to
				// Helpers.SetupFABMenu. The lambda below handles the item the user picks.
				Helpers.SetupFABMenu(this, this._floatingActionButton, CoreFacade.Instance.CurrentlySelectedOrganization, true, showMileageOption, showAllowanceOption,
					showCorporateCardPayment, showFoodBenefitOption,  false, Utilities.ShowMyPurchases(), false, orgName, (sender2, e2) =>
				{
					// Any exception from a menu action is logged and swallowed, so it does not
					// propagate out of the menu click.
					try
					{
						if (sender2 is Android.Widget.PopupMenu)
						{
							((PopupMenu)sender2).Dismiss();
						}
						if (e2.Item.ItemId == Resource.Id.item_expense)
						{
							this.AddExpense(VerificationType.RECEIPT);
						}
						else if (e2.Item.ItemId == Resource.Id.item_mileage)
						{
							// More than one mileage category sends the user to the category list.
							// Exactly one opens its trip screen directly: fleet management with
							// request 31, or plain mileage with request 26.
							if (mileageCategories.Count > 1)
							{
								this.AddExpense(VerificationType.CAR_SPECIFICATION);
							}
							else
							{
								if (mileageCategories[0].HasFleetManagement)
								{
									var intent = new Intent(this, typeof(FleetManagementTripsActivity));
									intent.PutExtra("param_organization_id", CoreFacade.Instance.CurrentlySelectedOrganization.Id);
									intent.PutExtra("param_account_id", mileageCategories[0].AccountingNumberId);
									intent.PutExtra("param_tax_account_number_selected", service.TaxAccountingNumberId);
									intent.PutExtra("param_category_id", mileageCategories[0].Id);
									StartActivityForResult(intent, 31);

								}
								else
								{
									var intent = new Intent(this, typeof(MileageActivity));
									intent.PutExtra("param_organization_id", CoreFacade.Instance.CurrentlySelectedOrganization.Id);
									intent.PutExtra("param_account_id", mileageCategories[0].AccountingNumberId);
									intent.PutExtra("param_tax_account_number_selected", service.TaxAccountingNumberId);
									intent.PutExtra("param_category_id", mileageCategories[0].Id);
									StartActivityForResult(intent, 26);
								}

							}
						}
						else if (e2.Item.ItemId == Resource.Id.item_expensereport)
						{
							// The default report name is the localized prefix followed by the
							// first and last name. For example, prefix P, first name F and last
							// name L give "P F L". Missing names leave blanks, so the result is "P
							// " with trailing spaces.
							var expenseReportPrefix = StringResourceAccessor.GetString("EXPENSE_REPORT_PREFIX");
							var firstName = CoreFacade.Instance.Person != null && !string.IsNullOrEmpty(CoreFacade.Instance.Person.FirstName) ? CoreFacade.Instance.Person.FirstName : string.Empty;
							var lastName = CoreFacade.Instance.Person != null && !string.IsNullOrEmpty(CoreFacade.Instance.Person.LastName) ? CoreFacade.Instance.Person.LastName : string.Empty;
							var expenseName = $"{expenseReportPrefix} {firstName} {lastName}";
							var intentCreateExpense = new Intent(this, typeof(ExpenseActivityContentActivity));
							intentCreateExpense.PutExtra("param_exense_report_name", expenseName);
							intentCreateExpense.PutExtra("param_new_expense", true);
							intentCreateExpense.PutExtra("param_organization_id", CoreFacade.Instance.CurrentlySelectedOrganization.Id);
							StartActivityForResult(intentCreateExpense, 9);
						}
						else if (e2.Item.ItemId == Resource.Id.item_mealallowance)
						{
							// Same pattern as mileage: several categories go through the category
							// list. A single category opens the domestic or the international
							// allowance screen, chosen by its Domestic flag, both with request 30.
							if (allowanceCategories.Count > 1)
							{
								this.AddExpense(VerificationType.SUBSISTENCE_ALLOWANCE);
							}
							else if (allowanceCategories[0].Domestic)
							{
								// Local allowance
								var intentAllowance = new Intent(this, typeof(SubsistenceAllowanceActivity));
								intentAllowance.PutExtra("param_organization_id", CoreFacade.Instance.CurrentlySelectedOrganization.Id);
								intentAllowance.PutExtra("param_account_id", allowanceCategories[0].AccountingNumberId);
								intentAllowance.PutExtra("param_tax_account_number_selected", service.TaxAccountingNumberId);
								intentAllowance.PutExtra("param_category_id", allowanceCategories[0].Id);
								intentAllowance.PutExtra("param_readonly", false);
								StartActivityForResult(intentAllowance, 30);
							}
							else
							{
								var intentAllowance = new Intent(this, typeof(SubsistenceAllowanceInternationalActivity));
								intentAllowance.PutExtra("param_organization_id", CoreFacade.Instance.CurrentlySelectedOrganization.Id);
								intentAllowance.PutExtra("param_account_id", allowanceCategories[0].AccountingNumberId);
								intentAllowance.PutExtra("param_tax_account_number_selected", service.TaxAccountingNumberId);
								intentAllowance.PutExtra("param_category_id", allowanceCategories[0].Id);
								intentAllowance.PutExtra("param_readonly", false);
								StartActivityForResult(intentAllowance, 30);
							}

						}
						else if (e2.Item.ItemId == Resource.Id.item_foodbenefit)
						{
							// Opens a web page for a new food benefit. The organisation and
							// category ids go in the query string, the URL passes through
							// Utilities.UriWithAuthToken, and caching is off so the page loads
							// fresh.
							var foodBenefitCategory = pk.GetExpenseCategory(ExpenseCategoryType.FOOD_BENEFIT);
							var intentWebView = new Intent(this, typeof(WebViewActivity));
							intentWebView.PutExtra("expense_preview_url", Utilities.UriWithAuthToken(Constants.FOOD_BENEFIT_URL + "?id=new&organizationId=" + 
								CoreFacade.Instance.CurrentlySelectedOrganization.Id + "&categoryId=" + foodBenefitCategory.Id));
							intentWebView.PutExtra("param_webview_use_cache", false);
							intentWebView.PutExtra("param_webview_title", StringResourceAccessor.GetString("NEW_FOOD_BENEFIT"));
							StartActivity(intentWebView);
						} else if (e2.Item.ItemId == Resource.Id.item_expense_from_purchase)
						{
							this.ShowMyPurchases();
						}
					}
					catch (Exception ex)
					{
						Utilities.WriteLine("Exception: {0} - {1}", ex.Message, ex.StackTrace);
					}
				});

			};
		}

		/// <summary>
		/// Opens the purchases web page for the selected organisation. Its Id is read directly, so
		/// an organisation must be selected.
		/// </summary>
		protected void ShowMyPurchases()
		{

			Intent intent = new Intent(this, typeof(OpenBankingWebViewActivity));
			intent.PutExtra("expense_preview_url", Utilities.UriWithAuthToken(Constants.SHOW_MY_PURCHASES_URL + "?organizationId=" + CoreFacade.Instance.CurrentlySelectedOrganization.Id));
			intent.PutExtra("param_webview_use_cache", false);
			intent.PutExtra("param_webview_title", StringResourceAccessor.GetString("MY_PURCHASES"));

			this.StartActivity(intent);
		}

		/// <summary>
		/// Receipts open the new-receipt screen. Other verification types open the category list
		/// filtered by type, but only when pk.UsesExpenseCategories is true. Both paths start with
		/// request code 25 and carry the selected organisation id.
		/// </summary>
		private void AddExpense(VerificationType verType = VerificationType.NONE)
		{
			var usesExpenseCategories = pk.UsesExpenseCategories;
			Intent intent = null;
			if (verType == VerificationType.RECEIPT)
			{
				intent = new Intent(this, typeof(ReceiptActivity));
				intent.PutExtra("param_receipt_new", true);
                intent.PutExtra("param_readonly", false);
			}
			else if (verType != VerificationType.NONE && usesExpenseCategories)
			{
				intent = new Intent(this, typeof(ExpenseCategoryListActivity));
				intent.PutExtra("param_verification_type", (int)verType);
			}

			intent.PutExtra("param_organization_id", CoreFacade.Instance.CurrentlySelectedOrganization.Id);
			this.StartActivityForResult(intent, 25);
		}

        #endregion

		#region

		/// <summary>
		/// Picks the dark or light background colour resource based on dark mode. OnCreate calls
		/// this before the first fragment appears.
		/// </summary>
		internal void SetDefaultMainActivityBackgroundColor()
		{
			bool dartkDarkThemEnabled = Helpers.IsDarkMode();
			if (dartkDarkThemEnabled)
			{
				SetMainActivityBackgroundColor(this.Resources.GetColor(Resource.Color.BackgroundColorDark));
			}
			else
			{
				SetMainActivityBackgroundColor(this.Resources.GetColor(Resource.Color.BackgroundColor));
			}
			
		}

		/// <summary>
		/// Does nothing if the current layout lacks the frame view.
		/// </summary>
		internal void SetMainActivityBackgroundColor(Color backgroundColor)
		{
			var main = FindViewById<FrameLayout>(Resource.Id.FramgentLayoutMainActivity);
			if (main != null)
			{
				main.SetBackgroundColor(backgroundColor);
			}

		}
		#endregion
		#region logout
		/// <summary>
		/// With unsynced changes, asks whether to log out anyway, cancel, or synchronize first, and
		/// formats the count into the message (4 unsynced items show 4). With no unsynced changes
		/// it logs out immediately.
		/// </summary>
		public void Logout()
		{
			int unsynced = CoreFacade.Instance.GetChangedItemsCount();
			if (unsynced > 0)
			{
				DialogHelper db = new DialogHelper(this.SupportFragmentManager, this, null);
				db.AskForConfirmation(StringResourceAccessor.GetString("UNSYNC_DATABASE"),
									  string.Format(StringResourceAccessor.GetString("UNSYNC_DATABASE_LOGOUT_MSG"), unsynced),
									  StringResourceAccessor.GetString("LOGOUT"),
									  StringResourceAccessor.GetString("CANCEL"),
									  StringResourceAccessor.GetString("SYNCHRONIZE"), async (result) =>
									  {
										  // OK logs out without syncing. NEUTRAL syncs everything
										  // and logs out only if the sync succeeds; a failed sync
										  // shows a message and keeps the session. Any other
										  // result does nothing.
										  if (result.Result == DialogHelper.DialogResult.OK) //Logout
										  {
											  new Thread(() => { try { FirebaseInstanceId.Instance.DeleteInstanceId(); } catch { } }).Start();
											  this.CleanUpAndLogout();
										  }
										  else if (result.Result == DialogHelper.DialogResult.NEUTRAL) //Synchronize
										  {
											  var res = await CoreFacade.Instance.SyncAll();
											  if (!res)
											  {
												  
												  Toast.MakeText(this, StringResourceAccessor.GetString("SYNCHRONIZATION_FAILED_MSG"), ToastLength.Short).Show();
											  }
											  else
											  {
												  // Task.Run and then SafeRunOnUiThread put the toast
												  // and the logout back on the UI thread, whichever
												  // thread the await resumed on.
												  var task = Task.Run(() =>
																	{
																		Helpers.SafeRunOnUiThread(this, () =>
																		{
																			Toast.MakeText(this, StringResourceAccessor.GetString("SYNCHRONIZATION_SUCCEEDED_MSG"), ToastLength.Short).Show();
																			this.CleanUpAndLogout();
																		});
																	});
											  }
										  }
									  });

				return;
			}

			// DeleteInstanceId is a blocking call, so it runs on its own thread. Errors are
			// ignored, and the cleanup below does not wait for it to finish.
			var thread = new Thread(() =>
			{
				try
				{
					FirebaseInstanceId.Instance.DeleteInstanceId();
				}
				catch
				{
				}
			});
			thread.Start();

			this.CleanUpAndLogout();
		}

		private void CleanUpAndLogout()
		{
			this.CleanUp();
			var newIntent = new Intent(this, typeof(LoginActivity));
			// ClearTop brings an existing login screen to the top and removes any activities above
			// it. The logout extra is passed along, and finishing removes this activity.
			newIntent.AddFlags(ActivityFlags.ClearTop);
			newIntent.PutExtra("logout", true);
			this.StartActivity(newIntent);
			this.Finish();
		}

		private void CleanUp()
		{
			// Login info is marked logged out and saved first. The application data and URL cache
			// are cleared next, then the feeds, caches, preferences, notifications and cookies.
			Utilities.LoginInfo.LoggedIn = false;
			Utilities.LoginInfo.AuthenticationToken = null;

			Utilities.SaveLoginInfo();
			Utilities.ClearApplication(this);

			var urlCache = new UrlCache(this);
			urlCache.ClearCache();

			this._app.ResetFeeds();
			this._app.ClearCache();

			// Clears all app preferences, including the quit flag set in OnBackPressed.
			ApplicationPreferencesFactory.Preferences(this).Clear();
			var notificationManager = (NotificationManager)this.GetSystemService(Context.NotificationService);
			notificationManager.CancelAll();

			Helpers.RemoveCookies(this);
		}
		#endregion
		#region on del
		private void HandleMessagesUpdated(object sender, EventArgs e)
		{
			// The adapter is null-checked inside the posted action, so the check runs on the UI
			// thread.
			Helpers.SafeRunOnUiThread(this, () =>
			{
				if (this._adapter != null)
					this._adapter.NotifyDataSetChanged();
			});
		}

		private void HandleMessagesUploaded(object sender, EventArgs e)
		{
			Helpers.SafeRunOnUiThread(this, () =>
			{
				{
					if (this._adapter != null)
					{
						this._adapter.NotifyDataSetChanged();
					}
				}
			});
		}

		/// <summary>
		/// A person update can change both counts, so both badges are refreshed on the UI thread.
		/// </summary>
		private void HandlePersonUpdated(object sender, EventArgs e)
		{
			Helpers.SafeRunOnUiThread(this, () =>
			{
				this.SetCountersOnNotificationBadges();
			});
		}

		private void HandleCLientApplicationUpdated(object sender, EventArgs args)
		{
			// The cast requires these args to be UpdateFinishedEventArgs. A refresh happens only
			// when the update reports at least one affected identifier; a null or empty list means
			// nothing changed.
			UpdateFinishedEventArgs args2 = args as UpdateFinishedEventArgs;

			if (args2.AffectedIdentifiers != null && args2.AffectedIdentifiers.Count > 0) // New data arrived
			{
				if (this._adapter != null)
				{
					Helpers.SafeRunOnUiThread(this, () =>
					{
						this._adapter.NotifyDataSetChanged();
					});
				}
			}
		}
		#endregion
		#region others
		/// <summary>
		/// Checks to see if app language has changed,
		/// Pass the app language to page
		/// Store the Locale
		/// </summary>
		private void CheckUserLanguage()
		{
			
			Locale currentLocale;
			// Reads the primary locale: the first entry of the locale list on API 24 and later,
			// and the single Locale property on older versions.
			if ((int)Build.VERSION.SdkInt >= 24)
			{
				currentLocale = Resources.System.Configuration.Locales.Get(0);
			}
			else
			{
				// this is what we have been using
				currentLocale = Resources.System.Configuration.Locale;
			}
			// Locale strings look like "sv_SE" or just "sv". Splitting on the underscore gives the
			// language and, if present, the country: "sv_SE" gives "sv" and "SE", while "sv" gives
			// "sv" and an empty country.
			string deviceLanguage = currentLocale.ToString();

			// tracking the language changes
			if (_previousDeviceLanguage == null)
			{
				// Only the first call records the raw device locale. Later values come from the
				// culture switch below.
				_previousDeviceLanguage = deviceLanguage;
			}

				string deviceLang = deviceLanguage.Replace("-", "_");
				string langISOCode = deviceLanguage.Split("_")[0];
				string countryISOCode = deviceLanguage.Split("_").Length > 1 ? deviceLanguage.Split("_")[1] : string.Empty;

			// en-GB is the fallback whenever no supported culture is found.
			var enGBCulture = CultureInfo.GetCultures(CultureTypes.AllCultures | CultureTypes.UserCustomCulture).Where(c => c.Name == "en-GB").FirstOrDefault();
			var defaultLang = CultureInfo.CurrentCulture;
			
			// The culture changes only when the device locale neither equals the current culture
			// name nor shares its language code. For example, device "sv_SE" with current culture
			// "sv-SE" keeps the culture, because "sv-SE" contains "sv".
			if (deviceLang != defaultLang.Name && !defaultLang.Name.Contains(langISOCode))
				{
					// Select culture from device locale
					var cultureInfo = CultureInfo.GetCultures(CultureTypes.AllCultures | CultureTypes.UserCustomCulture).Where(c => c.TwoLetterISOLanguageName == langISOCode && countryISOCode.Length > 0 && c.Name.EndsWith(countryISOCode)).FirstOrDefault();
					// The first attempt looks for a culture with the same language whose name ends
					// with the country, so "de" with "AT" finds "de-AT". If that fails, English
					// maps to en-GB and any other language to the first specific culture of that
					// language.
					if (cultureInfo == null)
					{
						// Try to match language if country is not found
						// Default to English
						if (langISOCode == "en")
						{
							cultureInfo = enGBCulture;
						}
						else
						{
							cultureInfo = CultureInfo.GetCultures(CultureTypes.AllCultures | CultureTypes.UserCustomCulture).Where(c => c.TwoLetterISOLanguageName == langISOCode && !c.IsNeutralCulture).FirstOrDefault();
						}
					}
					var resourceManager = StringResourceAccessor.ResourceManager;

					try
					{
						// A resource set loaded for exactly this culture, with parent fallback
						// off, confirms the app has strings for it. No set, or an exception, falls
						// back to en-GB.
						var test = resourceManager.GetResourceSet(cultureInfo, true, false);

						if (test != null)
						{
							Utilities.WriteLine("Language " + cultureInfo.Name + " is supported.");
						}
						else
						{
							Utilities.WriteLine("Language " + cultureInfo.Name + " is not supported. Proceeding with default en_GB");
							cultureInfo = enGBCulture;
						}
					}
					catch (Exception ex)
					{
						Utilities.WriteLine("Language " + cultureInfo?.Name + " is not supported. Proceeding with default en_GB");
						cultureInfo = enGBCulture;
					}

					// Applies the culture. The old DEVICE_LANG becomes _previousDeviceLanguage so
					// OnCreate can detect the change. DEVICE_LANG takes the name with underscores
					// ("de-AT" becomes "de_AT"), and TWO_LETTER_DEVICE_LANG takes the part before
					// the underscore ("de").
					if (cultureInfo != null)
					{
						_previousDeviceLanguage = Constants.DEVICE_LANG;
						Constants.DEVICE_LANG = cultureInfo.Name.Replace('-', '_');
						Constants.TWO_LETTER_DEVICE_LANG = Constants.DEVICE_LANG.Substring(0, Constants.DEVICE_LANG.IndexOf("_"));
						CultureInfo.CurrentCulture = cultureInfo;
					}
				}
		}
		#endregion


        /// <summary>
        /// Drives tab switching and hosts both badges, so it must be found before either is used.
        /// </summary>
        private Android.Support.Design.Widget.BottomNavigationView _bottomNavigation;
		Android.Support.Design.BottomAppBar.BottomAppBar _bottomAppBar;
		Android.Support.Design.Widget.FloatingActionButton _floatingActionButton;

		/// <summary>
		/// Set once by HandleUnauthorizedAccess under _unauthorizedExceptionLocker.
		/// </summary>
		protected bool _gotUnauthorizedException;
		/// <summary>
		/// The fragment now visible. OnCreate sets it on both paths, and SwitchFragment,
		/// OnSaveInstanceState, OnKeyDown and OnActivityResult read it.
		/// </summary>
		protected Android.Support.V4.App.Fragment _fragment;
		protected Application _app;
		protected SynchronizedHelper _syncHelper;
		protected FragmentChangeBroadcastReceiver _bReceiver;
		/// <summary>
		/// The sync handlers null-check this before refreshing.
		/// </summary>
		protected GenericBaseAdapter _adapter;

		// View to show notification counter on top of todo menu
		protected TextView _todosBadgeView;
		/// <summary>
		/// Badge text views created in CreateNotificationBadges, updated from the person's counts.
		/// </summary>
		protected TextView _moreBadgeView;
		#region Fragments & their tags

		/// <summary>
		/// Single instances shared by the fresh-launch and restore paths and toggled by
		/// SwitchFragment.
		/// </summary>
		protected HomePageFragment _fragHomePage;
		protected MyExpensesFragment _fragMyExpenses;
		protected NotificationsFragment _fragNotifications;
		protected MoreOptionsFragment _fragMoreOptions;

		/// <summary>
		/// Each tag is both the fragment's tag in the container and its key in the saved bundle, so
		/// the two uses must stay identical.
		/// </summary>
		protected const string _fragTagHomePage = "HOMEPAGE";
		protected const string _fragTagMyExpenses = "MYEXPENSES";
		protected const string _fragTagNotifications = "NOTIFICATIONS";
		protected const string _fragTagMoreOptions = "MOREOPTIONS";

		#endregion
		#region language
		// Tracking the devicesLanguage
		protected string _previousDeviceLanguage;
		#endregion

    }
}
