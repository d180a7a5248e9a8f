/*
 * Builds and runs a settings-style menu screen hosted in MainActivity. OnCreateView binds the
 * option rows declared in the layout, themes them for dark or light mode, adds an unread-count
 * badge to the messages row and shows the app version. A row click flashes its background and,
 * after a short delay, dispatches on the row id to a handler; most handlers open a web view
 * activity with an authenticated URL, and logout is passed to the activity. While resumed, the
 * fragment listens to the core facade's Synchronized event and refreshes the badge when person or
 * expense data finishes syncing. Two private dialogs chain into each other to pick a target name
 * and environment, then log out.
 */
using System;
using System.Linq;
using Android.Animation;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using com.torrolix.mobile.core;
using com.torrolix.mobile.resources;
using com.torrolix.mobile.core.BL;
using Com.Readystatesoftware.Viewbadger;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using System.Collections.Generic;
namespace com.torrolix.mobile.droid.Fragments
{
	/// <summary>
	/// Implements View.IOnClickListener so every bound option row can register this fragment as its
	/// listener; all row clicks arrive in OnClick.
	/// </summary>
	public class MoreOptionsFragment : BaseFragment, View.IOnClickListener
	{
		/// <summary>
		/// Root of the inflated layout; it is replaced on every OnCreateView and must exist before
		/// the CreateOptionItem methods run, since they look rows up inside it.
		/// </summary>
		protected View _baseView;
		protected ScrollView _scrollView;
		protected LinearLayout _rootLinearLayout;
		protected ImageView _profilePictureImageView;
		protected TextView _usernameTextView;

		protected LinearLayout _myProfileOption;
        protected LinearLayout _myPurchasesOption;
        protected LinearLayout _messagesOption;
		/// <summary>
		/// Created only by SetOptionName for the messages row, so it stays null until OnCreateView
		/// has run; UpdateBadges and OnHiddenChanged check for null.
		/// </summary>
		protected BadgeView _messagesBadgeView;
        protected LinearLayout _additionalServicesOption;
        protected LinearLayout _mailReceiptsOption;
        protected LinearLayout _supportOption;
		protected LinearLayout _logOutOption;

		protected TextView _versionInfo;

		private int _clickTimes;
		/// <summary>
		/// Holds a target name picked in SwitchTargetNameAndEnvironment until an environment is
		/// confirmed in SwitchTargetEnvironment, which applies it and clears it.
		/// </summary>
		private string _selectedNewTargetName;
		/// <summary>
		/// True while HandleSynchronized is attached to CoreFacade.Instance.Synchronized; it keeps
		/// OnResume from subscribing twice and lets OnPause, OnDetach and OnDestroyView unsubscribe
		/// only once.
		/// </summary>
		private bool _listeningToEvents;
		/// <summary>
		/// Cached in OnCreate; SetProfilePicture and ShowAdditionalServices read it, so OnCreate
		/// must run before them.
		/// </summary>
		protected Application _app;

		public override void OnCreate(Bundle savedInstanceState)
		{
			_app = (Application)CompatActivity.ApplicationContext;

			if (_baseView != null)
			{
				_baseView.Dispose();
			}

			// The theme is applied before base.OnCreate so it is in place before any view of this
			// fragment is inflated.
			_app.SetTheme(Resource.Style.MyCompatDayTheme);
			base.OnCreate(savedInstanceState);
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			// When the view is rebuilt on the same fragment instance, the children of the previous
			// root layout are removed before a new layout is inflated.
			if (_baseView != null)
			{
				if (_rootLinearLayout != null)
				{
					_rootLinearLayout.RemoveAllViews();
				}
			}

			// attachToRoot is false because the view is returned to the framework, which attaches
			// it to the container itself.
			_baseView = inflater.Inflate(Resource.Layout.MoreOptionsFragment, container, false);
			_baseView.SetBackgroundColor(Helpers.IsDarkMode() ? Color.Black : Color.White);

			_scrollView = _baseView.FindViewById<ScrollView>(Resource.Id.scroll_view);
			_rootLinearLayout = _baseView.FindViewById<LinearLayout>(Resource.Id.rootLinearLayout);

			_rootLinearLayout.SetBackgroundColor(Helpers.IsDarkMode() ? Color.Black : Resources.GetColor(Resource.Color.main_background));
			_profilePictureImageView = _baseView.FindViewById<ImageView>(Resource.Id.profilePictureImageView);
			_usernameTextView = _baseView.FindViewById<TextView>(Resource.Id.usernameTextView);
			TextView manageOptionsTextView = _baseView.FindViewById<TextView>(Resource.Id.TextViewHeader);

			// The profile row passes a count of 0; SetOptionName only creates a badge for the
			// messages row, so this count has no effect.
			_myProfileOption = CreateOptionItemWithIcon(Resource.Id.myProfileOption, "OPTION_MY_PROFILE", Resource.Drawable.settings, Resource.Drawable.settings_dark, 0);

		   // The purchases row is bound only when Utilities.ShowMyPurchases() is true; an unbound
		   // row gets no click listener and keeps the visibility the layout gives it.
		   if (Utilities.ShowMyPurchases()) {
            _myPurchasesOption = CreateOptionItemWithIcon (Resource.Id.mypurchasesOption, "MY_PURCHASES", Resource.Drawable.myexpenses, Resource.Drawable.myexpenses_dark, 0);
            }

			// The current NewNotificationCount is passed so the badge shows the right number as
			// soon as the view is built, before any sync event arrives.
			_messagesOption = CreateOptionItemWithIcon(Resource.Id.messagesOption, "OPTION_MESSAGES", Resource.Drawable.message, Resource.Drawable.message_dark, CoreFacade.Instance.Person.NewNotificationCount);
			TextView additionalOptionsTextView = _baseView.FindViewById<TextView>(Resource.Id.TextViewHeader2);

            // The additional services row is bound only when the client application exists, its
            // services are flagged visible and its URL is set; ShowAdditionalServices can only be
            // reached by clicking this row, so it can read that URL directly.
            if (Utilities.LoginInfo.ClientApplication != null && Utilities.LoginInfo.ClientApplication.AdditionalServicesVisible && Utilities.LoginInfo.ClientApplication.AdditionalServicesUrl != null)
            {
                _additionalServicesOption = CreateOptionItem(Resource.Id.additionalServicesOption, "ADDITIONAL_SERVICES");
            }

            _mailReceiptsOption = CreateOptionItem(Resource.Id.mailReceiptsOption, "MAIL_RECEIPT");
            _supportOption = CreateOptionItem(Resource.Id.supportOption, "OPTION_SUPPORT");

            // Logout option
            _logOutOption = CreateOptionItem(Resource.Id.logoutOption, "LOGOUT");
			_versionInfo = _baseView.FindViewById<TextView>(Resource.Id.TextViewVersion);
			
	        // The version text is VersionName plus a build code; for example, VersionName 3.2 with
	        // code 145 gives 3.2.145.
	        var pInfo = CompatActivity.ApplicationContext.PackageManager.GetPackageInfo(CompatActivity.ApplicationContext.PackageName, 0);
	        string versionInfo = pInfo.VersionName;
	        // VersionCode is obsolete from API 28, where LongVersionCode replaces it, so the
	        // branch picks the field that matches the running platform.
	        if ((int) Build.VERSION.SdkInt < 28) {
		        #pragma warning disable CS0618 // Type or member is obsolete
		        versionInfo += "." + pInfo.VersionCode;
		        #pragma warning restore CS0618 // Type or member is obsolete
	        } else {
		        versionInfo += "." + pInfo.LongVersionCode;
	        }
			_versionInfo.SetText(string.Format("{0} {1}", StringResourceAccessor.GetString("VERSION_LABEL"), versionInfo), TextView.BufferType.Normal);

			return _baseView;
		}

		/// <summary>
		/// Name, picture and badges are refreshed on every resume, so changes made in account
		/// settings or by a sync show up when the user returns.
		/// </summary>
		public override void OnResume()
		{
			_usernameTextView.SetTextColor(Helpers.IsDarkMode() ? Color.White : Color.Black);
			// A null first name shows an ellipsis; otherwise first and last name are joined with a
			// space, and a null last name adds nothing after that space.
			_usernameTextView.Text = CoreFacade.Instance.Person.FirstName == null ? "..." : CoreFacade.Instance.Person.FirstName + " " + CoreFacade.Instance.Person.LastName;
			SetProfilePicture(_profilePictureImageView);

			((MainActivity)CompatActivity).SetCountersOnNotificationBadges();

			// Subscribes at most once per resume cycle; OnPause removes the handler again, so
			// badge updates arrive only while the fragment is resumed.
			if (!_listeningToEvents)
			{
				CoreFacade.Instance.Synchronized += HandleSynchronized;
				_listeningToEvents = true;
			}

			// A person sync is started only when one is not already running; its completion comes
			// back through HandleSynchronized, which refreshes the badge.
			if (!CoreFacade.Instance.IsSynchronizing(UpdateType.Person))
			{
				CoreFacade.Instance.Sync(UpdateType.Person);
			}

			base.OnResume();
		}

		/// <summary>
		/// Called when hidden flag changed
		/// </summary>
		/// <param name="hidden"></param>
		public override void OnHiddenChanged(bool hidden)
		{
			base.OnHiddenChanged(hidden);

			// Work happens only when the fragment becomes visible: the title is set, the badge
			// background is tinted with the activity's current default color and the activity
			// background is matched to this screen.
			if (!hidden)
			{
				SetFragmentTitleText(StringResourceAccessor.GetString("FRAGMENT_PROFILE_TITLE"));

				if (_messagesBadgeView != null)
				{
                    Drawable drawable = _messagesBadgeView.Background;

                    if (drawable != null)
                    {
                        drawable.SetTint(((MainActivity)CompatActivity).GetCurrentColorStateList().DefaultColor);
                    }
				}

				var activity = Activity as MainActivity;

				if (activity != null)
				{
					activity.SetMainActivityBackgroundColor(Helpers.IsDarkMode() ? Color.Black : Resources.GetColor(Resource.Color.main_background));
				}
			}
		}

		public override void OnPause()
		{
			// OnPause, OnDetach and OnDestroyView each unsubscribe behind the same flag, so
			// whichever runs first detaches the handler and the later ones do nothing.
			if (_listeningToEvents)
			{
				CoreFacade.Instance.Synchronized -= HandleSynchronized;
				_listeningToEvents = false;
			}

			base.OnPause();
		}

		public override void OnDetach()
		{
			base.OnDetach();

			if (_listeningToEvents)
			{
				CoreFacade.Instance.Synchronized -= HandleSynchronized;
				_listeningToEvents = false;
			}
		}

		public override void OnDestroyView()
		{
			if (_listeningToEvents)
			{
				CoreFacade.Instance.Synchronized -= HandleSynchronized;
				_listeningToEvents = false;
			}
			base.OnDestroyView();
		}

		/// <summary>
		/// Reacts only to sync-finished events; the badge update is posted through
		/// SafeRunOnUiThread with the fragment's Activity because it changes views.
		/// </summary>
		private void HandleSynchronized(object sender, EventArgs e)
		{
			// Events whose arguments are not UpdateFinishedEventArgs are ignored.
			if (e  is UpdateFinishedEventArgs)
			{
				var args = e as UpdateFinishedEventArgs;

				// Both person syncs and expense report syncs trigger a badge refresh, since either
				// can come with a new notification count.
				if (args.UpdateType == UpdateType.Person
					|| args.UpdateType == UpdateType.ExpenseReportAndExpenses)
				{
					Helpers.SafeRunOnUiThread(Activity, () =>
					{
						UpdateBadges();
					});
				}
			}
		}

		/// <summary>
		/// Click listener for the ListView options 
		/// </summary>
		/// <param name="view">View being clicked</param>
		public void OnClick(View view)
		{
			Utilities.WriteLine("Called onClick in MoreOptions for " + view.Id, new object[] { });

			// The flash starts at once; the action is delayed 200 ms, which matches the
			// animation's 100 ms forward run plus its 100 ms reverse, so the flash finishes before
			// a new screen opens.
			AnimateClick(view);

			// The id is copied before the delay so the deferred lambda does not read from the view
			// later.
			var id = view.Id;
			Helpers.DelayActionAsync(200, () =>
			{
				Helpers.SafeRunOnUiThread(Activity, () =>
				{
					// Ids not listed here, such as those of unbound rows, do nothing.
					switch (id)
					{
						case Resource.Id.messagesOption:
							ShowMessages();
							break;
						case Resource.Id.myProfileOption:
							ShowAccountSettings();
							break;
					    case Resource.Id.mypurchasesOption:
                            ShowMyPurchases();
					        break;
                        case Resource.Id.additionalServicesOption:
                            ShowAdditionalServices();
                            break;
                        case Resource.Id.mailReceiptsOption:
                            ShowEmailSupport();
                            break;
                        case Resource.Id.supportOption:
                            ShowSupportPage();
                            break;
						case Resource.Id.logoutOption:
							Logout();
							break;
					}
				});
			});
		}

		/// <summary>
		/// Animates the row background from its resting color to the organization accent color and
		/// back; no animation runs if there is no selected organization or it has no accent color.
		/// </summary>
		private void AnimateClick(View view)
		{
			// This start color matches the background set on rows by the CreateOptionItem methods,
			// so the reversed animation leaves each row at its resting color.
			Color grey = Helpers.IsDarkMode() ? Resources.GetColor(Resource.Color.expense_details_dark_content_background) : Color.White;
			if (string.IsNullOrEmpty(CoreFacade.Instance.CurrentlySelectedOrganization?.AccentColor))
			{
				return;
			}
			// Color.ParseColor throws on a string it cannot parse, such as one without a leading #
			// for hex values.
			Color red = Color.ParseColor(CoreFacade.Instance.CurrentlySelectedOrganization.AccentColor);

			// ArgbEvaluator blends each color channel separately; a plain int evaluator would
			// interpolate the packed value and pass through unrelated colors.
			ObjectAnimator colorAnim = ObjectAnimator.OfInt((Java.Lang.Object) view, "backgroundColor", (int) grey, (int) red);
			colorAnim.SetDuration(100);
			colorAnim.SetEvaluator(new Android.Animation.ArgbEvaluator());
			// One repeat in Reverse mode plays the animation back once, so the total run is 200 ms
			// and ends at the start color.
			colorAnim.RepeatCount = 1;
			colorAnim.RepeatMode = ValueAnimatorRepeatMode.Reverse;
			colorAnim.Start();
		}

		public override void OnSaveInstanceState(Bundle outState)
		{
			// Starts a person sync, if none is running, whenever state is saved; nothing is
			// written to the bundle here.
			if (!CoreFacade.Instance.IsSynchronizing(UpdateType.Person))
			{
				CoreFacade.Instance.Sync(UpdateType.Person);
			}

			base.OnSaveInstanceState(outState);
		}

		/// <summary>
		/// Initializes the profile options, if they have icons
		/// </summary>
		/// <param name="resourceId">Option id</param>
		/// <param name="itemText">Item description text key</param>
		/// <param name="normalIconId">Normal icon id</param>
		/// <param name="darkModeIconId">Dark mode icon id</param>
		/// <param name="count">Counter</param>
		/// <returns>The linear layout</returns>
		protected LinearLayout CreateOptionItemWithIcon(int resourceId, string itemText, int normalIconId, int darkModeIconId, int count)
		{
			// The row must exist in the inflated layout, and _baseView must already hold that
			// layout, so this is called only from OnCreateView after inflation.
			LinearLayout linearLayout = _baseView.FindViewById<LinearLayout>(resourceId);
			linearLayout.SetBackgroundColor(Helpers.IsDarkMode() ? Resources.GetColor(Resource.Color.expense_details_dark_content_background) : Color.White);
			linearLayout.SetOnClickListener(this);

			SetOptionName(linearLayout, StringResourceAccessor.GetString(itemText), count);
			SetOptionIcon(linearLayout, Helpers.IsDarkMode() ? darkModeIconId : normalIconId);

			// Divider and arrow are optional children; rows without them are still themed and
			// shown.
			View horizontalLine = linearLayout.FindViewById<View>(Resource.Id.horizontalLine);
			if (horizontalLine != null)
			{
				horizontalLine.SetBackgroundColor(Helpers.IsDarkMode() ? Resources.GetColor(Resource.Color.pagerbar_dark_gray) : Resources.GetColor(Resource.Color.grey));
			}

			ImageView arrow = linearLayout.FindViewById<ImageView>(Resource.Id.arrow);
			if (arrow != null)
			{
				arrow.SetImageBitmap(Helpers.GetResourceBitmap(Helpers.IsDarkMode() ? Resource.Drawable.arrow_right_dark : Resource.Drawable.arrow_right, 0, 0));
			}

			// Rows are made visible only here, so a row that is never created keeps the visibility
			// set in the layout.
			linearLayout.Visibility = Android.Views.ViewStates.Visible;

			return linearLayout;
		}

		/// <summary>
		/// Initializes the login and register options, if they do not have icons
		/// </summary>
		/// <param name="resourceId">Option id</param>
		/// <param name="itemText">Item description text key</param>
		/// <returns></returns>
		protected LinearLayout CreateOptionItem(int resourceId, string itemText)
		{
			// Same steps as CreateOptionItemWithIcon, but with no icon and no badge; the title is
			// set directly on the row's action_title view.
			LinearLayout linearLayout = _baseView.FindViewById<LinearLayout>(resourceId);
			linearLayout.SetBackgroundColor(Helpers.IsDarkMode() ? Resources.GetColor(Resource.Color.expense_details_dark_content_background) : Color.White);
			linearLayout.SetOnClickListener(this);

			TextView action_title = linearLayout.FindViewById<TextView>(Resource.Id.action_title);
			SetOptionNameOnTextView(action_title, StringResourceAccessor.GetString(itemText));

			View horizontalLine = linearLayout.FindViewById<View>(Resource.Id.horizontalLine);
			if (horizontalLine != null)
			{
				horizontalLine.SetBackgroundColor(Helpers.IsDarkMode() ? Resources.GetColor(Resource.Color.pagerbar_dark_gray) : Resources.GetColor(Resource.Color.grey));
			}

			ImageView arrow = linearLayout.FindViewById<ImageView>(Resource.Id.arrow);
			if (arrow != null)
			{
				arrow.SetImageBitmap(Helpers.GetResourceBitmap(Helpers.IsDarkMode() ? Resource.Drawable.arrow_right_dark : Resource.Drawable.arrow_right, 0, 0));
			}

			linearLayout.Visibility = Android.Views.ViewStates.Visible;

			return linearLayout;
		}

		/// <summary>
		/// Sets the profile image for the header
		/// </summary>
		/// <param name="iv">ImageView for setting picture</param>
		protected void SetProfilePicture(ImageView iv)
		{
			// Expects at most one profile image attachment, since SingleOrDefault throws if there
			// are more; Content itself must not be null.
			var profilePicture = CoreFacade.Instance.Person.Content.SingleOrDefault(c => c.Type == Content.AttachmentType.PROFILE_IMAGE);
			// Fallback order: download from the attachment URL, then the bitmap cached on the
			// application, then the standard placeholder picture.
			if (profilePicture != null && !string.IsNullOrEmpty(profilePicture.Url))
			{
				Helpers.BeginDownloadingImageAsync(profilePicture.Url,
				                                   iv,
				                                   true);
			}
			else if (_app.ProfilePicture != null)
			{
				iv.SetImageBitmap(_app.ProfilePicture);
			}
			else
			{
				iv.SetImageBitmap(_app.StandardProfilePicture);
			}
		}

		/// <summary>
		/// Sets the icon image view image for an option
		/// </summary>
		/// <param name="view">Option view</param>
		/// <param name="resource">Image resource</param>
		protected void SetOptionIcon(View view, int resource)
		{
			ImageView icon = view.FindViewById<ImageView>(Resource.Id.icon);
			// The row must contain an ImageView with the icon id; the 0, 0 arguments are passed
			// through to Helpers.GetResourceBitmap unchanged.
			icon.SetImageBitmap(Helpers.GetResourceBitmap(resource, 0, 0));
		}

		/// <summary>
		/// Sets the name of a specific option
		/// </summary>
		/// <param name="view">Option view</param>
		/// <param name="name">Name key</param>
		protected void SetOptionName(View view, string name, int badgeCount)
		{
			TextView actionTitle = view.FindViewById<TextView>(Resource.Id.action_title);
			SetOptionNameOnTextView(actionTitle, name);

			// Only the messages row gets a badge; a new BadgeView is created on each call, so
			// every rebuilt view gets a fresh badge anchored to its Space placeholder.
			if (view.Id == Resource.Id.messagesOption)
			{
				var badgeAnchor = view.FindViewById<Space>(Resource.Id.badgeAnchor);
				_messagesBadgeView = new BadgeView(CompatActivity, badgeAnchor)
				                     {
					                     BadgePosition = (int)global::Android.Views.GravityFlags.Right,
				                     };

				// A count of zero or less hides the badge, and only if it is currently shown; a
				// positive count is shown as text, for example 3 becomes "3".
				if (badgeCount > 0)
				{
					_messagesBadgeView.SetTextColor(Helpers.IsDarkMode() ? Color.Black : Color.White);
					_messagesBadgeView.SetText(badgeCount.ToString(), TextView.BufferType.Normal);
					_messagesBadgeView.Show();
				}
				else
				{
					if (_messagesBadgeView.IsShown)
					{
						_messagesBadgeView.Hide();
					}
				}
			}
		}

		/// <summary>
		/// Updates the counters for settings badges
		/// </summary>
		protected void UpdateBadges()
		{
			// Repeats the badge logic of SetOptionName, but reads the count fresh from the person;
			// a null person counts as 0 and hides the badge.
			if (_messagesBadgeView != null)
			{
				var newChatMessagesCount = 0;

				if (CoreFacade.Instance.Person != null)
				{
					newChatMessagesCount = CoreFacade.Instance.Person.NewNotificationCount;
				}

				if (newChatMessagesCount > 0)
				{
					_messagesBadgeView.SetTextColor(Helpers.IsDarkMode() ? Color.Black : Color.White);
					_messagesBadgeView.SetText(newChatMessagesCount.ToString(), TextView.BufferType.Normal);
					_messagesBadgeView.Show();
				}
				else
				{
					if (_messagesBadgeView.IsShown)
					{
						_messagesBadgeView.Hide();
					}
				}
			}
		}

		/// <summary>
		/// Sets the name of a specific option using a text view reference
		/// </summary>
		/// <param name="tv">Text view reference</param>
		/// <param name="name">Name to be presented</param>
		protected void SetOptionNameOnTextView(TextView tv, string name)
		{
			tv.SetText(name, TextView.BufferType.Normal);
			tv.SetTextColor(Helpers.IsDarkMode() ? Color.White : Color.Black);
		}

        /// <summary>
        /// Initiates a show additional services info action
        /// </summary>
        protected void ShowAdditionalServices()
        {
            // Opens the page only when a network connection exists; otherwise a Retry/Cancel
            // dialog appears, and Retry calls this method again, checking the network again and
            // possibly showing another dialog.
            if (Helpers.HasNetworkConnection(CompatActivity))
            {
                Helpers.CreateGAScreenView(_app.GATracker, "AdditionalServices");

                Intent intent = new Intent(CompatActivity, typeof(WebViewActivity));

                // The URL is passed through UriWithAuthToken; caching and history are off, and
                // load_url_once_in_resume tells the web view activity to load it once when it
                // resumes.
                intent.PutExtra("expense_preview_url", Utilities.UriWithAuthToken(Utilities.LoginInfo.ClientApplication.AdditionalServicesUrl));
                intent.PutExtra("param_webview_use_cache", false);
                intent.PutExtra("param_webview_use_history",  false);
                intent.PutExtra("from_fragment", true);
                intent.PutExtra("load_url_once_in_resume", true);
                intent.PutExtra("param_webview_title", StringResourceAccessor.GetString("ADDITIONAL_SERVICES"));

                StartActivity(intent);
            }
            else
            {
                new DialogHelper(CompatActivity, null).AskForConfirmation(StringResourceAccessor.GetString("NETWORK_ERROR"),
                    StringResourceAccessor.GetString("COULD_NOT_REACH_HOST"),
                    StringResourceAccessor.GetString("RETRY"),
                    StringResourceAccessor.GetString("CANCEL"),
                    (result) =>
                    {
                        if (result.Result == DialogHelper.DialogResult.OK)
                        {
                            ShowAdditionalServices();
                        }
                    });
            }
        }

		/// <summary>
		/// Initiates a show email support action
		/// </summary>
		private void ShowEmailSupport()
		{
			if (Helpers.HasNetworkConnection(CompatActivity))
			{
				Intent intent = new Intent(CompatActivity, typeof(WebViewActivity));

                // Unlike the other web pages, this one enables the web view cache; without a
                // client application, an empty string is passed to UriWithAuthToken.
                intent.PutExtra("expense_preview_url", Utilities.UriWithAuthToken(Utilities.LoginInfo.ClientApplication != null ? Utilities.LoginInfo.ClientApplication.MailReceiptSupportUrl : string.Empty));
                intent.PutExtra("param_webview_use_cache", true);
                intent.PutExtra("param_webview_use_history", false);
                intent.PutExtra("from_fragment", true);
                intent.PutExtra("param_webview_title", StringResourceAccessor.GetString("MAIL_RECEIPT"));

				StartActivity(intent);
			}
			else
			{
				new DialogHelper(CompatActivity, null).AskForConfirmation(StringResourceAccessor.GetString("NETWORK_ERROR"),
				                                                         StringResourceAccessor.GetString("COULD_NOT_REACH_HOST"),
				                                                         StringResourceAccessor.GetString("RETRY"),
				                                                         StringResourceAccessor.GetString("CANCEL"),
				                                                         (result) =>
				                                                         {
					                                                         if (result.Result == DialogHelper.DialogResult.OK)
					                                                         {
						                                                         ShowEmailSupport();
					                                                         }
				                                                         });
			}
		}

        /// <summary>
        /// Initiates a show info view action
        /// </summary>
        private void ShowSupportPage()
        {
            if (Helpers.HasNetworkConnection(CompatActivity))
            {
                // The URL stays empty unless the client application has a support URL; name and
                // email are appended as query values.
                string url = "";

                if (Utilities.LoginInfo.ClientApplication != null && !string.IsNullOrEmpty(Utilities.LoginInfo.ClientApplication.SupportUrl))
                {
                    // Both values are escaped with EscapeDataString, so a first name such as Ann
                    // Lee is sent as Ann%20Lee, and a null name or email becomes an empty value.
                    url = string.Format("{0}?name={1}&useremail={2}", Utilities.LoginInfo.ClientApplication.SupportUrl,
                        System.Uri.EscapeDataString(CoreFacade.Instance.Person.FirstName ?? string.Empty),
                        System.Uri.EscapeDataString(CoreFacade.Instance.Person.Email ?? string.Empty));
                }

                Intent intent = new Intent(CompatActivity, typeof(WebViewActivity));
                intent.PutExtra("param_webview_use_cache", false);
                intent.PutExtra("from_fragment", true);
                intent.PutExtra("param_webview_title", StringResourceAccessor.GetString("OPTION_SUPPORT"));
                intent.PutExtra("expense_preview_url", Utilities.UriWithAuthToken(url));

                StartActivity(intent);
            }
            else
            {
                new DialogHelper(CompatActivity, null).AskForConfirmation(StringResourceAccessor.GetString("NETWORK_ERROR"),
                    StringResourceAccessor.GetString("COULD_NOT_REACH_HOST"),
                    StringResourceAccessor.GetString("RETRY"),
                    StringResourceAccessor.GetString("CANCEL"),
                    (result) =>
                    {
                        if (result.Result == DialogHelper.DialogResult.OK)
                        {
                            ShowSupportPage();
                        }
                    });
            }
        }

        /// <summary>
        /// Initiates a show messages action
        /// </summary>
        protected void ShowMessages()
        {
            // No network check is done here; the messages path is appended to the current target's
            // BaseURL, so base B with organization Id 7 gives
            // B/ui-light/#/consumer/messages?organizationId=7.
            string url = $"{AppTargetSelector.Instance.CurrentTarget.BaseURL}{"/ui-light/#/consumer/messages"}";

            if (CoreFacade.Instance != null && CoreFacade.Instance.CurrentlySelectedOrganization != null)
            {
                url += "?organizationId=" + CoreFacade.Instance.CurrentlySelectedOrganization.Id;
            }

            Intent intent = new Intent(CompatActivity, typeof(WebViewActivity));
            intent.PutExtra("expense_preview_url", Utilities.UriWithAuthToken(url));
            intent.PutExtra("param_webview_use_cache", false);
            intent.PutExtra("from_fragment", true);
            intent.PutExtra("param_webview_title", StringResourceAccessor.GetString("ACTION_MESSAGES"));

            StartActivity(intent);
        }

        /// <summary>
        /// Initiates a show my purchases webview action
        /// </summary>
        protected void ShowMyPurchases()
        {
            Intent intent = new Intent(CompatActivity, typeof(OpenBankingWebViewActivity));
            // Uses a different web view activity and needs a selected organization, whose Id is
            // appended to the fixed purchases URL.
            intent.PutExtra("expense_preview_url", Utilities.UriWithAuthToken(Constants.SHOW_MY_PURCHASES_URL + "?organizationId=" + CoreFacade.Instance.CurrentlySelectedOrganization.Id));
            intent.PutExtra("param_webview_use_cache", false);
            intent.PutExtra("from_fragment", true);
            intent.PutExtra("param_webview_title", StringResourceAccessor.GetString("MY_PURCHASES"));

            StartActivity(intent);
        }

        /// <summary>
        /// Initiates a show account settings action
        /// </summary>
        protected void ShowAccountSettings()
        {
            // Opens the native account preferences screen rather than a web page.
            Intent intent = new Intent(CompatActivity, typeof(AccountPreferencesActivity));
            intent.PutExtra("from_fragment", true);
            StartActivity(intent);
        }

        /// <summary>
        /// Logout button clicked
        /// </summary>
        protected void Logout()
		{
			((MainActivity) CompatActivity).Logout();
		}

		/// <summary>
		/// Lists the environments of the selected target name; when addSwitchTargetNameOption is
		/// true, two extra entries follow them. With 3 environments, indexes 0 to 2 select an
		/// environment, 3 opens the target name dialog and 4 resets to the default. When it is
		/// false, only the environments are offered, so the last two branches cannot be chosen.
		/// </summary>
		private void SwitchTargetEnvironment(bool addSwitchTargetNameOption = true)
		{
			List<AppTargetDefinition> targetDefs = AppTargetSelector.Instance.TargetEnvsForTargetName(AppTargetSelector.Instance.SelectedTargetName, addSwitchTargetNameOption);
			List<string> availableTargetEnvs = new List<string>();
			foreach (AppTargetDefinition def in targetDefs)
			{
				availableTargetEnvs.Add(def.TargetEnv);
			}
			if (addSwitchTargetNameOption)
			{
				availableTargetEnvs.Add("Change target CA");
				availableTargetEnvs.Add("Reset to default");
			}
			// The dialog starts with index 0 selected, and its title shows the current
			// environment.
			new DialogHelper(Activity.SupportFragmentManager, Activity, null).AskForOption("Select target environment. Current target is: " + AppTargetSelector.Instance.CurrentTarget.TargetEnv, availableTargetEnvs.ToArray(), 0, (result) =>
			{
				if (result.Result == DialogHelper.DialogResult.OK)
				{
					if (result.Selected >= 0 && result.Selected < targetDefs.Count)
					{
						// Pick WITHIN_CONN_TYPE and NEW_CA
						if (!string.IsNullOrEmpty(_selectedNewTargetName))
						{
							// A pending target name from the name dialog is applied before the
							// environment and then cleared, so it is used only once.
							AppTargetSelector.Instance.SelectedTargetName = _selectedNewTargetName;
							_selectedNewTargetName = string.Empty;
						}

						// Logout follows the switch so the session restarts against the new
						// target.
						AppTargetSelector.Instance.SelectedTargetEnv = targetDefs[result.Selected].TargetEnv;
						Logout();
					}
					else if (result.Selected == targetDefs.Count)
					{
						// Pick CHANGE_CA
						SwitchTargetNameAndEnvironment();
					}
					else if (result.Selected == targetDefs.Count + 1)
					{
						// Pick DEFAULT
						AppTargetSelector.Instance.ResetDefault();
						Logout();
					}
				}
			});
		}

		private void SwitchTargetNameAndEnvironment()
		{
			// Cleared first so a name picked in an earlier cancelled attempt is not carried into
			// this one.
			_selectedNewTargetName = String.Empty;
			List<string> availableTargetNames = AppTargetSelector.Instance.GetTargetNames();
			new DialogHelper(Activity.SupportFragmentManager, Activity, null).AskForOption("Select the target CA. Current target is: " + AppTargetSelector.Instance.CurrentTarget.TargetName, availableTargetNames.ToArray(), 0, (result) =>
			{
				if (result.Result == DialogHelper.DialogResult.OK)
				{
					if (result.Selected >= 0 && result.Selected < availableTargetNames.Count)
					{
						// The name is stored rather than applied, then the environment dialog
						// opens without the extra entries; the name is applied only if an
						// environment is then confirmed.
						_selectedNewTargetName = availableTargetNames[result.Selected];
						SwitchTargetEnvironment(false);
					}
                }
			});
		}
	}
}
