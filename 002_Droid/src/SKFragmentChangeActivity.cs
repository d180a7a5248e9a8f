using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Provider;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Graphics.Drawables;
using Android.Graphics;
using com.torrolix.mobile.core;
using Android.Content.PM;
using Android.Support.V4.Content;
using Android.Runtime;
using System.Threading;
using Firebase.Iid;
using Android.Webkit;
using Android.Locations;
using com.torrolix.mobile.core.BL;
using System.Text;
using com.torrolix.mobile.resources;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using Android.Net;
#if ANDROID_50
using Android.Hardware.Camera2;
#else
using Android.Hardware;
#endif
namespace com.torrolix.mobile.droid
{
    [Activity(Label = "", Theme = "@style/SparaKvittot.Theme7.Menu", MainLauncher = false, Icon = "@drawable/icon", ScreenOrientation = ScreenOrientation.SensorPortrait)]
    public class SKFragmentChangeActivity : BaseAppcompatActivity, AdapterView.IOnItemClickListener, DrawerLayout.IDrawerListener, View.IOnClickListener
    {
        public const int REQUEST_CHANGE_FRAGMENT = 1;
        public const int REQUEST_LOGOUT = 2;
        public const int REQUEST_DIRECT_LOGOUT = 3;

        //Fragment Ids used by active fragments
        public const int FRAGMENT_ID_MESSAGES = 1;
        public const int FRAGMENT_ID_OFFERS = 2;
        public const int FRAGMENT_ID_RECEIPTS = 3;
        public const int FRAGMENT_ID_SETTINGS = 4;
        public const int FRAGMENT_ID_STAMP_CARD = 5;

        //BroadcastReceivers

        ProfilePictureUpdateBroadcastReceiver _bReceiver = null;
        ProfilePictureUpdateBroadcastReceiver _bPicUpdateReceiver = null;

        //Menu Elements
        protected DrawerLayout _drawerLayout;
        protected ListView _drawerList;
        protected List<BaseViewItem> _items = new List<BaseViewItem>();
        protected GenericBaseAdapter _adapter;
        protected ActionBarDrawerToggle _drawerToggle;
        protected Application _app;
        protected ImageView _profileIV;
        protected ImageView _rankingPic;
        protected bool _drawerClosed = true;
        protected OrgnameAndId[] _orgnameAndIds;

        protected SynchronizedHelper _syncHelper = null;
        protected Hashtable _badges = new Hashtable();
        protected Android.Support.V4.App.Fragment _content = null;

        protected HomePageFragment _homePageFragment = null;
        protected ImageView _applicationLogoView = null;
        protected MessageListFragment _messageListFragment = null;
        protected MyExpensesFragment _myExpensesFragment = null;

        protected TextView _rankingTextView;
        protected TextView _usernameTextView;

        protected ProgressDialog _progressSynchronizing;

        protected const int ROWTYPE_RECEIPTBOX = 1;
        protected const int ROWTYPE_HOMEPAGE = 2;
        protected const int ROWTYPE_NEW_RECEIPT = 3;
        protected const int ROWTYPE_MESSAGES = 4;
        protected const int ROWTYPE_OFFERS = 5;
        protected const int ROWTYPE_ECONOMY = 6;
        protected const int ROWTYPE_HEADER_EXPENSES = 7;
        protected const int ROWTYPE_NEW_EXPENSE = 8;
        protected const int ROWTYPE_MY_EXPENSES = 9;
        protected const int ROWTYPE_HEADER_SETTINGS = 10;
        protected const int ROWTYPE_SETTINGS = 11;
        protected const int ROWTYPE_FEEDBACK = 12;
        protected const int ROWTYPE_TELL_A_FRIEND = 13;
        protected const int ROWTYPE_LOGOUT = 14;
        protected const int ROWTYPE_SCAN_COUPON = 15;
        protected const int ROWTYPE_HEADER_BONUS = 16;
        protected const int ROWTYPE_SHOW_STAMP_CARDS = 17;
        protected const int ROWTYPE_HEADER_STORE = 18;
        protected const int ROWTYPE_SEND_REPORT = 19;
        protected const int ROWTYPE_SHOW_CASH_REGISTER_DEMO = 20;
        protected const int ROWTYPE_SHOW_GIFT_CARDS = 21;
        protected const int ROWTYPE_SHOW_BONUS_CARDS = 22;
        protected const int ROWTYPE_SHOW_ACTIVITY = 23;
        protected const int ROWTYPE_SHOW_CONTENT = 24;
        protected const int ROWTYPE_SHOW_OVERVIEW = 25;
        protected const int ROWTYPE_SHOW_MAIL_RECEIPT_SUPPORT = 26;
        protected const int ROWTYPE_TODO = 27;
        protected const int ROWTYPE_ADDITIONAL_SERVICES = 28;
        protected const int ROWTYPE_SHOW_MY_PURCHASES = 29;

        protected const string OfferListFragTag = "OfferList";
        protected const string ReceiptBoxFragTag = "ReceiptBox";
        protected const string MessageListFragTag = "MessageList";
        protected const string HomePageFragTag = "HomePage";
        protected const string MyExpensesFragTag = "MyExpenses";
        protected const string SettingsMenuFragTag = "SettingsMenu";

        protected const string ActiveFragmentTag = "ActiveFragmentTag";

        public enum FragmentType
        {
            OFFERLIST,
            RECEIPTBOX,
            MESSAGELIST,
            HOMEPAGE,
            MYEXPENSES,
            SETTINGSMENU,
        }

        public class ProfilePictureUpdateBroadcastReceiver : BroadcastReceiver
        {
            protected SKFragmentChangeActivity _parent;

            public ProfilePictureUpdateBroadcastReceiver(SKFragmentChangeActivity parent)
            {
                _parent = parent;
            }

            public override void OnReceive(Context context, Intent intent)
            {
                Utilities.WriteLine("ProfilePictureUpdateBroadcastReceiver got signalled");
                _parent.OnReceive(context, intent);
            }
        }

        public void OnReceive(Context context, Intent intent)
        {
            int fragmentToChangeTo = intent.GetIntExtra("param_fragment_change", 0);
            bool bgChanged = intent.GetBooleanExtra("signal_profile_bg_pic_changed", false);
            bool profileChanged = intent.GetBooleanExtra("signal_profile_pic_changed", false);
            if (bgChanged && !String.IsNullOrEmpty(_app.BackgroundImageToInvalidate))
            {
                Application.TheApplication.BmpCache.InvalidateEntry(_app.BackgroundImageToInvalidate);
                _app.BackgroundImageToInvalidate = null;
            }
            if (profileChanged)
            {
                _profileIV.SetImageBitmap(null);
                if (!String.IsNullOrEmpty(_app.ProfileImageToInvalidate))
                {
                    Application.TheApplication.BmpCache.InvalidateEntry(_app.ProfileImageToInvalidate);
                    _app.ProfileImageToInvalidate = null;
                }
                Helpers.SafeRunOnUiThread(this, () =>
                {
                    SetupTopHeaderMenu();
                    _adapter.NotifyDataSetChanged();
                });
            }
            if (fragmentToChangeTo == REQUEST_CHANGE_FRAGMENT)
            {
                Android.Support.V4.App.Fragment frag = null;
                string fragTag = "";

                switch (intent.GetIntExtra("param_fragment_id", 0))
                {
                    case FRAGMENT_ID_MESSAGES:
                        {
                            frag = _messageListFragment;
                            fragTag = MessageListFragTag;
                            break;
                        }
                    case FRAGMENT_ID_SETTINGS:
                        {
                            break;
                        }
                }

                if (frag != null)
                {
                    _adapter.NotifyDataSetChanged();
                    SwitchContent(frag, fragTag);
                }
            }
            else if (fragmentToChangeTo == REQUEST_LOGOUT)
            {
                Logout();
            }
            else if (fragmentToChangeTo == REQUEST_DIRECT_LOGOUT)
            {
                CleanUpAndLogout();
            }
        }

        protected override async void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            Utilities.UnauthorizedAccess += HandleUnauthorizedAccess;
            _app = (Application)ApplicationContext;
            LocalBroadcastManager lbm = LocalBroadcastManager.GetInstance(this);
            _bReceiver = new ProfilePictureUpdateBroadcastReceiver(this);
            _bPicUpdateReceiver = new ProfilePictureUpdateBroadcastReceiver(this);

            lbm.RegisterReceiver(_bReceiver, new IntentFilter("TorrolixFragmentChangeBroadcast"));
            lbm.RegisterReceiver(_bPicUpdateReceiver, new IntentFilter("TorrolixProfilePicturesUpdateBroadcast"));
            try
            {
                SetContentView(Resource.Layout.fragment_change_activity_layout);
            }
            catch (System.Exception ex)
            {
                Utilities.WriteLine("Exc: " + ex.Message);
                return;
            }

            _usernameTextView = FindViewById<TextView>(Resource.Id.menu_header_username);
            _rankingPic = FindViewById<ImageView>(Resource.Id.rankingPic);
            _applicationLogoView = FindViewById<ImageView>(Resource.Id.logo);

            _applicationLogoView.SetImageResource(Resource.Drawable.background_appname);

            // We don't want to show the name or points anymore
            FindViewById<LinearLayout>(Resource.Id.rankingLayout).Visibility = ViewStates.Gone;

            _drawerLayout = FindViewById<DrawerLayout>(Resource.Id.drawer_layout);
            _drawerList = FindViewById<ListView>(Resource.Id.left_drawer);
            _drawerList.SetBackgroundColor(ApplicationContext.Resources.GetColor(Resource.Color.menu_item_normal_background));

            _drawerToggle = new ActionBarDrawerToggle(this, _drawerLayout, Resource.String.drawer_open, Resource.String.drawer_open);
            _drawerLayout.SetDrawerListener(this);
            CreateMenu();

            (_drawerList).Adapter = _adapter = new GenericBaseAdapter(this, _items);
            _adapter.SetupView += SetupMenuItemView;
            _drawerList.OnItemClickListener = this;

            _progressSynchronizing = new ProgressDialog(this, Application.TheApplication.ProgressDialogTheme);
            _progressSynchronizing.SetMessage(StringResourceAccessor.GetString("SYNCHRONIZING"));
            _progressSynchronizing.Indeterminate = true;
            _progressSynchronizing.SetCancelable(false);

            TextView textViewVersion = FindViewById<TextView>(Resource.Id.textView_menu_version);
            if (Helpers.IsDarkMode())
                textViewVersion.SetBackgroundDrawable(new ColorDrawable(Resources.GetColor(Resource.Color.menu_item_normal_background)));
            PackageInfo pInfo = this.ApplicationContext.PackageManager.GetPackageInfo(this.ApplicationContext.PackageName, 0);
            textViewVersion.SetText(StringResourceAccessor.GetString("VERSION_LABEL") + " " + pInfo.VersionName, TextView.BufferType.Normal);

            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            _syncHelper = new SynchronizedHelper()
            {
                PersonUpdateHandler = new Action<object, UpdateFinishedEventArgs>(PersonUpdateEvent),
                PersonUploadHandler = HandlePersonUploaded,
                OffersUpdateHandler = HandleOffersUpdated,
                OffersUploadHandler = HandleOffersUploaded,
                NotificationsUpdateHandler = HandleMessagesUpdated,
                NotificationsUploadHandler = HandleMessagesUploaded,
                ReceiptsUpdateHandler = HandleReceiptsUpdated,
                ReceiptsUploadHandler = HandleReceiptsUploaded,
                ClientApplicationUpdateHandler = HandleCLientApplicationUpdated
            };
            CoreFacade.Instance.Synchronized += HandleSynchronized;
            Application.TheApplication.NewReceiptNotification += HandleNewReceiptNotification;
            Application.TheApplication.NewMessageNotification += HandleNewMessageNotification;
            Application.TheApplication.NewOfferNotification += HandleNewOfferNotification;
            Application.TheApplication.NewExpenseNotification += HandleNewExpenseNotification;

            string changeToFragTag = "Restored";
            Android.Support.V4.App.Fragment changeToFrag;
            int notificationType = Intent.GetIntExtra("param_notification_type", -1);
            bool showTodos = Intent.GetBooleanExtra("param_notification_show_todos", false);
            string notificationTargetSubType = Intent.GetStringExtra("param_notification_targetsubtype");

            if (bundle == null)
            {
                _homePageFragment = new HomePageFragment();
                _homePageFragment.Arguments = new Bundle();
                _messageListFragment = new MessageListFragment();
                _messageListFragment.Arguments = new Bundle();
                _myExpensesFragment = new MyExpensesFragment();
                _myExpensesFragment.Arguments = new Bundle();

                if (showTodos)
                {
                    changeToFrag = null;
                    ShowTodo();

                    notificationType = -1;
                }
                else
                {
                    changeToFrag = _homePageFragment;

                    string expenseId = Intent.GetStringExtra("param_expense_id_from_notification");

                    _homePageFragment.Arguments.PutString("param_expense_id_from_notification", expenseId);

                    changeToFragTag = HomePageFragTag;
                }
            }
            else
            {
                if (Application.TheApplication.HasSavedStateForFragmentChangeActivity)
                {
                    changeToFrag = Application.TheApplication.SavedFragment;
                }
                else
                {
                    changeToFrag = _homePageFragment;
                    changeToFragTag = HomePageFragTag;
                }
            }

            if (bundle == null)
            {
                Android.Support.V4.App.FragmentTransaction ft = SupportFragmentManager.BeginTransaction();
                ft.Add(Resource.Id.content_frame, _messageListFragment, MessageListFragTag);
                ft.Hide(_messageListFragment);

                ft.Add(Resource.Id.content_frame, _myExpensesFragment, MyExpensesFragTag);
                ft.Hide(_myExpensesFragment);

                ft.Add(Resource.Id.content_frame, _homePageFragment, HomePageFragTag);
                ft.Show(_homePageFragment);

                ft.Commit();

                _content = _homePageFragment;

                if (notificationType != -1)
                {
                    SwitchContent(changeToFrag, changeToFragTag);
                }
            }
            else
            {
                string activeTag = bundle.GetString(ActiveFragmentTag);
                SKFragmentChangeActivity.FragmentType _homePage = FragmentType.HOMEPAGE;

                _messageListFragment = (MessageListFragment)SupportFragmentManager.GetFragment(bundle, MessageListFragTag);
                _myExpensesFragment = (MyExpensesFragment)SupportFragmentManager.GetFragment(bundle, MyExpensesFragTag);
                _homePageFragment = (HomePageFragment)SupportFragmentManager.GetFragment(bundle, HomePageFragTag);

                if (_messageListFragment.Tag == activeTag)
                {
                    _homePage = FragmentType.MESSAGELIST;
                    _content = _messageListFragment;
                }
                else if (_myExpensesFragment.Tag == activeTag)
                {
                    _homePage = FragmentType.MYEXPENSES;
                    _content = _myExpensesFragment;
                }
                else if (_homePageFragment.Tag == activeTag)
                {
                    _homePage = FragmentType.HOMEPAGE;
                    _content = _homePageFragment;
                }

                Android.Support.V4.App.FragmentTransaction ft = SupportFragmentManager.BeginTransaction();

                if (_homePage == FragmentType.MESSAGELIST)
                    ft.Show(_messageListFragment);
                else
                    ft.Hide(_messageListFragment);

                if (_homePage == FragmentType.MYEXPENSES)
                    ft.Show(_myExpensesFragment);
                else
                    ft.Hide(_myExpensesFragment);

                if (_homePage == FragmentType.HOMEPAGE)
                    ft.Show(_homePageFragment);
                else
                    ft.Hide(_homePageFragment);

                ft.Commit();
            }

            CoreFacade.Instance.Sync(1, true);
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);

            SupportFragmentManager.PutFragment(outState, MessageListFragTag, _messageListFragment);
            SupportFragmentManager.PutFragment(outState, MyExpensesFragTag, _myExpensesFragment);
            SupportFragmentManager.PutFragment(outState, HomePageFragTag, _homePageFragment);
            outState.PutString(ActiveFragmentTag, _content.Tag);

            Application.TheApplication.HasSavedStateForFragmentChangeActivity = true;
            Application.TheApplication.SavedFragment = _content;
        }

        public void OrganizationChanged(Organization organization)
        {
            if (String.IsNullOrEmpty(organization.MenuLogoUrl))
            {
                _applicationLogoView.SetImageResource(Resource.Drawable.background_appname);
            }
            else
            {
                Helpers.BeginDownloadingImageAsync(organization.MenuLogoUrl, _applicationLogoView);
            }
        }

        object _unauthorizedExceptionLocker = new object();
        private bool _gotUnauthorizedException;

        private void HandleUnauthorizedAccess(object sender, EventArgs e)
        {
            lock (_unauthorizedExceptionLocker)
            {
                if (_gotUnauthorizedException == false)
                {
                    Utilities.UnauthorizedAccess -= HandleUnauthorizedAccess;

                    _gotUnauthorizedException = true;

                    Finish();
                }
            }
        }

        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            base.OnRestoreInstanceState(savedInstanceState);
        }

        public void OnClick(View v)
        {
            if (v.Id == Resource.Id.rankingLayout)
            {
                HomePageFragment frag = _homePageFragment;
                SwitchContent(frag, HomePageFragTag);
            }
        }

        void HandleSynchronized(object sender, EventArgs e)
        {
            _syncHelper.Delegate(sender, e);
        }

        protected override void OnResume()
        {
            base.OnResume();
        }

        protected override void OnDestroy()
        {
            // unregister eventhandlers
            CoreFacade.Instance.Synchronized -= HandleSynchronized;
            _syncHelper.Dispose();

            Application.TheApplication.NewReceiptNotification -= HandleNewReceiptNotification;
            Application.TheApplication.NewMessageNotification -= HandleNewMessageNotification;
            Application.TheApplication.NewOfferNotification -= HandleNewOfferNotification;
            Application.TheApplication.NewExpenseNotification -= HandleNewExpenseNotification;
            _drawerList.OnItemClickListener = null;
            _adapter.SetupView -= SetupMenuItemView;
            if (_bReceiver != null)
            {
                LocalBroadcastManager lbm = LocalBroadcastManager.GetInstance(this);
                lbm.UnregisterReceiver(_bReceiver);
                lbm.UnregisterReceiver(_bPicUpdateReceiver);
            }
            if (_gotUnauthorizedException)
            {
                _gotUnauthorizedException = false;
            }
            base.OnDestroy();
        }

        protected override void OnPostCreate(Bundle savedInstanceState)
        {
            if (_drawerToggle != null)
                _drawerToggle.SyncState();
            base.OnPostCreate(savedInstanceState);
        }

        public override void OnBackPressed()
        {
            if (!_drawerClosed)
            {
                _drawerLayout.CloseDrawer(Android.Support.V4.View.GravityCompat.Start);
                return;
            }

            var editor = ApplicationPreferencesFactory.Preferences(this);
            editor.PutBoolean("quit", true).Apply();
            base.OnBackPressed();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (_drawerToggle.OnOptionsItemSelected(item))
            {
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        public override bool OnPrepareOptionsMenu(IMenu menu)
        {
            if (!_drawerClosed)
            {
                for (int i = 0; i < menu.Size(); i++)
                    menu.GetItem(i).SetVisible(false);
            }
            else
            {
                for (int i = 0; i < menu.Size(); i++)
                    menu.GetItem(i).SetVisible(true);
            }
            return base.OnPrepareOptionsMenu(menu);
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            return base.OnCreateOptionsMenu(menu);
        }

        public void OnDrawerClosed(View drawerView)
        {
            _drawerClosed = true;
            InvalidateOptionsMenu();
        }

        public void OnDrawerOpened(View drawerView)
        {
            _drawerClosed = false;
            InvalidateOptionsMenu();
        }

        public void OnDrawerSlide(View drawerView, float slideOffset)
        {
            _drawerToggle.OnDrawerSlide(drawerView, slideOffset);
        }

        public void OnDrawerStateChanged(int newState)
        {
            _drawerToggle.OnDrawerStateChanged(newState);
        }

        public void SetupMenuItemView(object caller, EventArgs args)
        {
            GenericBaseAdapterSetupArgs setupArgs = (GenericBaseAdapterSetupArgs)args;
            if (CoreFacade.Instance.Person == null)
            {
                return;
            }
            if (setupArgs.Item.RowType == ROWTYPE_MESSAGES)
            {
                SetMenuActionName(setupArgs.View, StringResourceAccessor.GetString("ACTION_MESSAGES"), CoreFacade.Instance.Person.NewNotificationCount);
                SetMenuActionIcon(setupArgs.View, Helpers.IsDarkMode() ? Resource.Drawable.messages_dark : Resource.Drawable.messages);
            }
            else if (setupArgs.Item.RowType == ROWTYPE_ECONOMY)
            {
                SetMenuActionName(setupArgs.View, StringResourceAccessor.GetString("ECONOMY"), 0);
                SetMenuActionIcon(setupArgs.View, Resource.Drawable.economy);
            }
            else if (setupArgs.Item.RowType == ROWTYPE_HEADER_BONUS)
            {
                SetMenuHeaderName(setupArgs.View, StringResourceAccessor.GetString("LOYALTY").ToUpper());
            }
            else if (setupArgs.Item.RowType == ROWTYPE_OFFERS)
            {
                SetMenuActionName(setupArgs.View, StringResourceAccessor.GetString("ACTION_OFFERS"), CoreFacade.Instance.Person.NewOfferCount);
                SetMenuActionIcon(setupArgs.View, Resource.Drawable.offers);
            }
            else if (setupArgs.Item.RowType == ROWTYPE_SHOW_STAMP_CARDS)
            {
                SetMenuActionName(setupArgs.View, StringResourceAccessor.GetString("STAMP_CARDS"), 0);
                SetMenuActionIcon(setupArgs.View, Resource.Drawable.stampcard);
            }
            else if (setupArgs.Item.RowType == ROWTYPE_SHOW_BONUS_CARDS)
            {
                SetMenuActionName(setupArgs.View, StringResourceAccessor.GetString("BONUS_CARDS"), 0);
                SetMenuActionIcon(setupArgs.View, Resource.Drawable.bonus);
            }
            else if (setupArgs.Item.RowType == ROWTYPE_SHOW_GIFT_CARDS)
            {
                SetMenuActionName(setupArgs.View, StringResourceAccessor.GetString("GIFT_CARDS"), 0);
                SetMenuActionIcon(setupArgs.View, Resource.Drawable.gifts);
            }
            else if (setupArgs.Item.RowType == ROWTYPE_TODO)
            {
                SetMenuActionName(setupArgs.View, StringResourceAccessor.GetString("TODO"), CoreFacade.Instance.Person.TodosCount);
                SetMenuActionIcon(setupArgs.View, Helpers.IsDarkMode() ? Resource.Drawable.edit_dark : Resource.Drawable.edit);
            }
            else if (setupArgs.Item.RowType == ROWTYPE_SHOW_MY_PURCHASES)
            {
                SetMenuActionName(setupArgs.View, StringResourceAccessor.GetString("MY_PURCHASES"), 0);
                SetMenuActionIcon(setupArgs.View, Helpers.IsDarkMode() ? Resource.Drawable.showmypurchases_dark : Resource.Drawable.showmypurchases);
            }
            else if (setupArgs.Item.RowType == ROWTYPE_HEADER_EXPENSES)
            {
                SetMenuHeaderName(setupArgs.View, StringResourceAccessor.GetString("HDR_EXPENSE").ToUpper());
            }
            else if (setupArgs.Item.RowType == ROWTYPE_NEW_EXPENSE)
            {
                SetMenuActionName(setupArgs.View, StringResourceAccessor.GetString("ACTION_NEW_EXPENSE"), 0);
                SetMenuActionIcon(setupArgs.View, Helpers.IsDarkMode() ? Resource.Drawable.newexpense_dark : Resource.Drawable.newexpense);
            }
            else if (setupArgs.Item.RowType == ROWTYPE_MY_EXPENSES)
            {
                SetMenuActionName(setupArgs.View, StringResourceAccessor.GetString("MY_EXPENSE_REPORTS"), 0);
                SetMenuActionIcon(setupArgs.View, Helpers.IsDarkMode() ? Resource.Drawable.myreports_dark : Resource.Drawable.myreports);
            }
            else if (setupArgs.Item.RowType == ROWTYPE_SETTINGS)
            {
                SetMenuActionName(setupArgs.View, StringResourceAccessor.GetString("HDR_SETTINGS"), 0);
            }
            else if (setupArgs.Item.RowType == ROWTYPE_FEEDBACK)
            {
                if (Utilities.LoginInfo.ClientApplication != null && !String.IsNullOrEmpty(Utilities.LoginInfo.ClientApplication.Title))
                    SetMenuActionName(setupArgs.View, Utilities.LoginInfo.ClientApplication.Title, 0);
                else
                    SetMenuActionName(setupArgs.View, StringResourceAccessor.GetString("FEEDBACK"), 0);
            }
            else if (setupArgs.Item.RowType == ROWTYPE_ADDITIONAL_SERVICES)
            {
                SetMenuActionName(setupArgs.View, StringResourceAccessor.GetString("ADDITIONAL_SERVICES"), 0);
            }
            else if (setupArgs.Item.RowType == ROWTYPE_TELL_A_FRIEND)
            {
                SetMenuActionName(setupArgs.View, StringResourceAccessor.GetString("TELL_A_FRIEND"), 0);
            }
            else if (setupArgs.Item.RowType == ROWTYPE_LOGOUT)
            {
                SetMenuActionName(setupArgs.View, StringResourceAccessor.GetString("LOGOUT"), 0);
            }
            else if (setupArgs.Item.RowType == ROWTYPE_HOMEPAGE)
            {
                var txt = string.Format(" {0} | {1} {2}", CoreFacade.Instance.Person.Ranking, CoreFacade.Instance.Person != null ? CoreFacade.Instance.Person.ReceiptCount.ToString() : "0", StringResourceAccessor.GetString("RECEIPTS"));
                setupArgs.View.FindViewById<TextView>(Resource.Id.menu_header_username).SetText(CoreFacade.Instance.Person.FirstName == null ? "..." : CoreFacade.Instance.Person.FirstName + " " + CoreFacade.Instance.Person.LastName, TextView.BufferType.Normal);
                setupArgs.View.FindViewById<TextView>(Resource.Id.menu_ranking).SetText(txt, TextView.BufferType.Normal);
                setupArgs.View.FindViewById<ImageView>(Resource.Id.rankingPic).SetImageBitmap(Helpers.GetResourceBitmap(Helpers.GetRankingImage(CoreFacade.Instance.Person.Ranking), 0, 0));
                setupArgs.View.SetBackgroundDrawable(GetStateListDrawableSelectedHeaderMenu());
            }
            else if (setupArgs.Item.RowType == ROWTYPE_SHOW_CONTENT)
            {
                SetMenuActionName(setupArgs.View, "Show content", 0);
            }
            else if (setupArgs.Item.RowType == ROWTYPE_SHOW_OVERVIEW)
            {
                SetMenuActionName(setupArgs.View, StringResourceAccessor.GetString("ACTION_OVERVIEW"), 0);
                SetMenuActionIcon(setupArgs.View, Helpers.IsDarkMode() ? Resource.Drawable.overview_dark : Resource.Drawable.overview);
            }
            else if (setupArgs.Item.RowType == ROWTYPE_SHOW_MAIL_RECEIPT_SUPPORT)
            {
                SetMenuActionName(setupArgs.View, StringResourceAccessor.GetString("MAIL_RECEIPT"), 0);
            }
        }

        protected void SetMenuActionIcon(View view, int resource)
        {
            view.FindViewById<ImageView>(Resource.Id.itemImage).SetImageBitmap(Helpers.GetResourceBitmap(resource, 0, 0));
        }

        protected void SetMenuActionName(View view, string name, int badgeCount)
        {
            TextView tv = view.FindViewById<TextView>(Resource.Id.itemName);
            tv.SetText(name, TextView.BufferType.Normal);
            if (Helpers.IsDarkMode())
                tv.SetTextColor(ApplicationContext.Resources.GetColor(Resource.Color.primary));
            UpdateBadge(tv, badgeCount);
        }

        protected void SetMenuHeaderName(View view, string name)
        {
            Helpers.SetMenuTitleBackground(view);
            TextView tv = (TextView)view.FindViewById(Resource.Id.itemName);
            tv.Enabled = false;
            view.SetOnClickListener(null);
            Point size = new Point();
            WindowManager.DefaultDisplay.GetSize(size);
            tv.SetPadding((int)(0.045f * size.X), 0, 0, 0);
            tv.SetText(name, TextView.BufferType.Normal);
        }

        protected void SetupTopHeaderMenu()
        {
            if (CoreFacade.Instance.Person == null)
            {
                return;
            }

            _usernameTextView.SetTextColor(ApplicationContext.Resources.GetColor(Resource.Color.primary));
            _usernameTextView.Text = CoreFacade.Instance.Person.FirstName == null ? "..." : CoreFacade.Instance.Person.FirstName + " " + CoreFacade.Instance.Person.LastName;
            _rankingTextView = FindViewById<TextView>(Resource.Id.menu_ranking);
            _rankingPic = FindViewById<ImageView>(Resource.Id.rankingPic);
            _rankingPic.SetImageBitmap(Helpers.GetResourceBitmap(Helpers.GetRankingImage(CoreFacade.Instance.Person.Ranking), 0, 0));

            View onclickView = FindViewById<LinearLayout>(Resource.Id.rankingLayout);
            onclickView.SetOnClickListener(this);

            onclickView.SetBackgroundDrawable(new ColorDrawable(this.Resources.GetColor(Resource.Color.white)));
            _profileIV = FindViewById<ImageView>(Resource.Id.menu_picture);

            UpdateProfilePicture(_profileIV);
            UpdateRankingText();
        }

        private void UpdateRankingText()
        {
            var txt = string.Format(" {0} | {1} {2}", CoreFacade.Instance.Person != null ? CoreFacade.Instance.Person.Ranking : "", CoreFacade.Instance.Person != null ? CoreFacade.Instance.Person.ReceiptCount.ToString() : "0", StringResourceAccessor.GetString("RECEIPTS"));
            _rankingTextView.SetText(txt, TextView.BufferType.Normal);
        }

        protected void CreateMenu()
        {
            SetupTopHeaderMenu();
            _items.Clear();

            _items.Add(new BaseViewItem() { Id = Resource.Layout.menu_child, RowType = ROWTYPE_SHOW_OVERVIEW });
            _items.Add(new BaseViewItem() { Id = Resource.Layout.menu_child, RowType = ROWTYPE_TODO });
            if (Utilities.ShowMyPurchases())
            {
                _items.Add(new BaseViewItem() { Id = Resource.Layout.menu_child, RowType = ROWTYPE_SHOW_MY_PURCHASES });
            }
            _items.Add(new BaseViewItem() { Id = Resource.Layout.menu_child, RowType = ROWTYPE_MESSAGES });
            if (CoreFacade.Instance.Person != null && CoreFacade.Instance.Person.Organizations != null)
            {
                _items.Add(new BaseViewItem() { Id = Resource.Layout.menu_child, RowType = ROWTYPE_NEW_EXPENSE });
            }
            _items.Add(new BaseViewItem() { Id = Resource.Layout.menu_child, RowType = ROWTYPE_MY_EXPENSES });
            _items.Add(new BaseViewItem() { Id = Resource.Layout.menu_partition_without_title, RowType = ROWTYPE_HEADER_SETTINGS });
            _items.Add(new BaseViewItem() { Id = Resource.Layout.menu_child, RowType = ROWTYPE_SETTINGS });
            if (Utilities.LoginInfo.ClientApplication != null && Utilities.LoginInfo.ClientApplication.Type != "none")
                _items.Add(new BaseViewItem() { Id = Resource.Layout.menu_child, RowType = ROWTYPE_FEEDBACK });
            if (Utilities.LoginInfo.ClientApplication != null && Utilities.LoginInfo.ClientApplication.AdditionalServicesVisible && Utilities.LoginInfo.ClientApplication.AdditionalServicesUrl != null)
                _items.Add(new BaseViewItem() { Id = Resource.Layout.menu_child, RowType = ROWTYPE_ADDITIONAL_SERVICES });
            if (Utilities.LoginInfo.ClientApplication != null && Utilities.LoginInfo.ClientApplication.MailReceiptSupportUrl != null)
                _items.Add(new BaseViewItem() { Id = Resource.Layout.menu_child, RowType = ROWTYPE_SHOW_MAIL_RECEIPT_SUPPORT });
            _items.Add(new BaseViewItem() { Id = Resource.Layout.menu_child, RowType = ROWTYPE_LOGOUT });
        }

        public void OnItemClick(AdapterView parent, View view, int position, long id)
        {
            System.Console.WriteLine("Menuitem {0} was selected", position);
            BaseViewItem viewItem = (BaseViewItem)view.Tag;

            Android.Support.V4.App.Fragment frag = null;
            Bundle args = new Bundle();
            string fragTag = "";

            if (viewItem.RowType == ROWTYPE_HOMEPAGE)
            {
            }
            else if (viewItem.RowType == ROWTYPE_SHOW_OVERVIEW)
            {
                frag = _homePageFragment;
                fragTag = HomePageFragTag;
            }
            else if (viewItem.RowType == ROWTYPE_MESSAGES)
            {
                ShowMessages();
            }
            else if (viewItem.RowType == ROWTYPE_TODO)
            {
                ShowTodo();
            }
            else if (viewItem.RowType == ROWTYPE_SHOW_MY_PURCHASES)
            {
                ShowMyPurchases();
            }
            else if (viewItem.RowType == ROWTYPE_NEW_EXPENSE)
            {
                NewExpense();
            }
            else if (viewItem.RowType == ROWTYPE_MY_EXPENSES)
            {
                frag = _myExpensesFragment;
                fragTag = MyExpensesFragTag;
            }
            else if (viewItem.RowType == ROWTYPE_SETTINGS)
            {
                Intent receiptsIntent = new Intent(this, typeof(AccountPreferencesActivity));
                this.StartActivity(receiptsIntent);
            }
            else if (viewItem.RowType == ROWTYPE_FEEDBACK)
            {
                if (Utilities.LoginInfo.ClientApplication != null && Utilities.LoginInfo.ClientApplication.Type == "email" && Utilities.LoginInfo.ClientApplication.SupportEmail != null)
                {
                    Intent myIntent = new Intent(Intent.ActionSendto);
                    myIntent.SetData(Android.Net.Uri.Parse(String.Format("mailto:{0}?subject={1}", Utilities.LoginInfo.ClientApplication.SupportEmail, Utilities.LoginInfo.ClientApplication.Title)));

                    this.StartActivity(myIntent);
                }
                else
                {
                    Helpers.CreateGAScreenView(_app.GATracker, "Feedback");

                    Intent webIntent = new Intent(this, typeof(WebViewActivity));
                    webIntent.PutExtra("param_webview_use_cache", false);
                    string supportUrl = "";
                    if (Utilities.LoginInfo.ClientApplication != null && !String.IsNullOrEmpty(Utilities.LoginInfo.ClientApplication.SupportUrl))
                    {
                        supportUrl = String.Format("{0}?name={1}&useremail={2}", Utilities.LoginInfo.ClientApplication.SupportUrl, System.Uri.EscapeDataString(CoreFacade.Instance.Person.FirstName ?? ""), System.Uri.EscapeDataString(CoreFacade.Instance.Person.Email ?? ""));
                    }
                    webIntent.PutExtra("expense_preview_url", Utilities.UriWithAuthToken(supportUrl));

                    this.StartActivity(webIntent);
                }
            }
            else if (viewItem.RowType == ROWTYPE_ADDITIONAL_SERVICES)
            {
                ShowAdditionalServices();
            }
            else if (viewItem.RowType == ROWTYPE_TELL_A_FRIEND)
            {
                TellAFriend();
            }
            else if (viewItem.RowType == ROWTYPE_LOGOUT)
            {
                Logout();
            }
            else if (viewItem.RowType == ROWTYPE_SCAN_COUPON)
            {
                ScanCoupon();
            }
            else if (viewItem.RowType == ROWTYPE_SHOW_CONTENT)
            {
                ShowContent();
            }
            else if (viewItem.RowType == ROWTYPE_SHOW_MAIL_RECEIPT_SUPPORT)
            {
                ShowEmailSupport();
            }
            if (frag != null)
            {
                SwitchContent(frag, fragTag);
            }
        }

        protected void SwitchContent(Android.Support.V4.App.Fragment frag, string fragTag)
        {
            if (this._content == frag)
            {
                _drawerLayout.CloseDrawer(Android.Support.V4.View.GravityCompat.Start);
                return;
            }

            Android.Support.V4.App.FragmentTransaction ft = SupportFragmentManager.BeginTransaction();

            if (_content != null)
                ft.Hide(_content);
            ft.Show(frag).Commit();
            this._content = frag;

            _drawerLayout.CloseDrawer(Android.Support.V4.View.GravityCompat.Start);
        }

        protected void CloseContent(Android.Support.V4.App.Fragment frag)
        {
            SupportFragmentManager.BeginTransaction().Hide(frag).Commit();
        }

        private void ShowTodo()
        {
            Intent webIntent = new Intent(this, typeof(WebViewActivity));
            webIntent.PutExtra("expense_preview_url", Utilities.UriWithAuthToken(Constants.TODOS_URL));
            webIntent.PutExtra("param_webview_use_cache", false);
            webIntent.PutExtra("param_webview_title", StringResourceAccessor.GetString("TODO"));

            this.StartActivity(webIntent);
        }

        private void ShowMyPurchases()
        {
            Intent webIntent = new Intent(this, typeof(OpenBankingWebViewActivity));
            webIntent.PutExtra("expense_preview_url", Utilities.UriWithAuthToken(Constants.SHOW_MY_PURCHASES_URL + "?organizationId=" + CoreFacade.Instance.CurrentlySelectedOrganization.Id));
            webIntent.PutExtra("param_webview_use_cache", false);
            webIntent.PutExtra("param_webview_title", StringResourceAccessor.GetString("MY_PURCHASES"));

            this.StartActivity(webIntent);
        }

        private void ShowMessages()
        {
            string strURL = string.Format("{0}{1}", AppTargetSelector.Instance.CurrentTarget.BaseURL, "/ui-light/#/consumer/messages");
            if(CoreFacade.Instance!=null && CoreFacade.Instance.CurrentlySelectedOrganization!=null){ 
                strURL += "?organizationId=" + CoreFacade.Instance.CurrentlySelectedOrganization.Id;
            }

            Intent webIntent = new Intent(this, typeof(WebViewActivity));
            webIntent.PutExtra("expense_preview_url", Utilities.UriWithAuthToken(strURL));
            webIntent.PutExtra("param_webview_use_cache", false);
            webIntent.PutExtra("param_webview_title", StringResourceAccessor.GetString("ACTION_MESSAGES"));

            this.StartActivity(webIntent);
        }

        private StateListDrawable GetStateListDrawableSelectedHeaderMenu()
        {
            var states = new StateListDrawable();
            states.AddState(new int[] { Android.Resource.Attribute.StatePressed }, new ColorDrawable(Color.LightGray));
            states.AddState(new int[] { }, new ColorDrawable(new Color(Resource.Color.expenseheader)));
            return states;
        }

        private void UpdateProfilePicture(ImageView iv)
        {
            Content cont = CoreFacade.Instance.Person.Content.SingleOrDefault(c => c.Type == Content.AttachmentType.PROFILE_IMAGE);
            if (cont != null && !string.IsNullOrEmpty(cont.Url))
                Helpers.BeginDownloadingImageAsync(cont.Url, iv);
            else if (_app.ProfilePicture != null)
                iv.SetImageBitmap(_app.ProfilePicture);
            else
                iv.SetImageBitmap(_app.StandardProfilePicture);
        }

        private void NewExpense()
        {
            if (CoreFacade.Instance.Person.Organizations.Count == 0)
            {
                new Helpers.Alert(StringResourceAccessor.GetString("NO_ORGANIZATION"), StringResourceAccessor.GetString("ERROR"), this);
                return;
            }

            int noCategoriesCount = 0;
            foreach (var org in CoreFacade.Instance.Person.Organizations)
            {
                if (org.HasCategoryType(ExpenseCategoryType.OTHER))
                    noCategoriesCount++;
            }

            _orgnameAndIds = new OrgnameAndId[noCategoriesCount];
            var items = new string[noCategoriesCount];
            int counter = 0;
            foreach (var org in CoreFacade.Instance.Person.Organizations)
            {
                if (org.HasCategoryType(ExpenseCategoryType.OTHER))
                {
                    string name = org.IsDefault ? StringResourceAccessor.GetString("PRIVATE") : org.Name;
                    items[counter] = name;
                    _orgnameAndIds[counter] = new OrgnameAndId();
                    _orgnameAndIds[counter].Name = name;
                    _orgnameAndIds[counter].Id = org.Id;
                    counter++;
                }
            }

            if (_orgnameAndIds.Length == 0)
                return;

            DialogHelper _dialogHelper = new DialogHelper(SupportFragmentManager, this, null);
            _dialogHelper.AskForOption(StringResourceAccessor.GetString("SELECT_ORGANIZATION"), items, 0,
                (DialogHelper.SingleChoiceResult result) =>
                {
                    if (result.Result == DialogHelper.DialogResult.OK)
                    {
                        string id = _orgnameAndIds[result.Selected].Id;

                        Intent receiptIntent = new Intent(this, typeof(ReceiptActivity));
                        receiptIntent.PutExtra("param_receipt_new", true);
                        receiptIntent.PutExtra("param_readonly", false);
                        receiptIntent.PutExtra("param_organization_id", id);

                        bool startExpenseActivity = false;
                        Organization org = CoreFacade.Instance.GetOrganization(id);
                        if (org != null)
                            startExpenseActivity = org.UsesExpenseCategories;

                        if (startExpenseActivity)
                        {
                            this.StartActivityForResult(receiptIntent, ROWTYPE_SHOW_OVERVIEW);
                        }
                        else
                        {
                            this.StartActivityForResult(receiptIntent, REQUEST_LOGOUT);
                        }
                    }
                },
                true);
        }

        private void TellAFriend()
        {
        }

        private void ShowEmailSupport()
        {
            if (Helpers.HasNetworkConnection(this))
            {
                Helpers.CreateGAScreenView(_app.GATracker, "MailReceipt");

                Intent webIntent = new Intent(this, typeof(WebViewActivity));
                webIntent.PutExtra("expense_preview_url", Utilities.UriWithAuthToken(Utilities.LoginInfo.ClientApplication.MailReceiptSupportUrl));
                webIntent.PutExtra("param_webview_use_cache", true);
                webIntent.PutExtra("param_webview_use_history", false);

                this.StartActivity(webIntent);
            }
            else
            {
                new DialogHelper(this, null).AskForConfirmation(
                    StringResourceAccessor.GetString("NETWORK_ERROR"),
                    StringResourceAccessor.GetString("COULD_NOT_REACH_HOST"),
                    StringResourceAccessor.GetString("RETRY"),
                    StringResourceAccessor.GetString("CANCEL"),
                    (DialogHelper.AskResult result) =>
                    {
                        if (result.Result == DialogHelper.DialogResult.OK)
                            ShowEmailSupport();
                    }
                );
            }
        }

        private void ShowAdditionalServices()
        {
            if (Helpers.HasNetworkConnection(this))
            {
                Helpers.CreateGAScreenView(_app.GATracker, "AdditionalServices");

                Intent webIntent = new Intent(this, typeof(WebViewActivity));
                webIntent.PutExtra("expense_preview_url", Utilities.UriWithAuthToken(Utilities.LoginInfo.ClientApplication.AdditionalServicesUrl));
                webIntent.PutExtra("param_webview_use_cache", false);
                webIntent.PutExtra("param_webview_use_history", false);
                webIntent.PutExtra("load_url_once_in_resume", true);

                this.StartActivity(webIntent);
            }
            else
            {
                new DialogHelper(this, null).AskForConfirmation(
                    StringResourceAccessor.GetString("NETWORK_ERROR"),
                    StringResourceAccessor.GetString("COULD_NOT_REACH_HOST"),
                    StringResourceAccessor.GetString("RETRY"),
                    StringResourceAccessor.GetString("CANCEL"),
                    (DialogHelper.AskResult result) =>
                    {
                        if (result.Result == DialogHelper.DialogResult.OK)
                            ShowAdditionalServices();
                    }
                );
            }
        }

        private void Logout()
        {
            int changedItems = CoreFacade.Instance.GetChangedItemsCount();
            if (changedItems > 0)
            {
                new DialogHelper(SupportFragmentManager, this, null).AskForConfirmation(
                    StringResourceAccessor.GetString("UNSYNC_DATABASE"),
                    String.Format(StringResourceAccessor.GetString("UNSYNC_DATABASE_LOGOUT_MSG"), changedItems),
                    StringResourceAccessor.GetString("LOGOUT"),
                    StringResourceAccessor.GetString("CANCEL"),
                    StringResourceAccessor.GetString("SYNCHRONIZE"),
                    async (DialogHelper.AskResult result) =>
                    {
                        if (result.Result == DialogHelper.DialogResult.OK)
                        {
                            CleanUpAndLogout();
                        }
                        else if (result.Result == DialogHelper.DialogResult.NEUTRAL)
                        {
                            _progressSynchronizing.Show();
                            bool success = await CoreFacade.Instance.SyncAll();
                            _progressSynchronizing.Dismiss();
                            if (!success)
                            {
                                Toast.MakeText(this, StringResourceAccessor.GetString("SYNCHRONIZATION_FAILED_MSG"), ToastLength.Short).Show();
                            }
                            else
                            {
                                Task.Run(() =>
                                {
                                    Helpers.SafeRunOnUiThread(this, () =>
                                    {
                                        Toast.MakeText(this, StringResourceAccessor.GetString("SYNCHRONIZATION_SUCCEEDED_MSG"), ToastLength.Short).Show();
                                        CleanUpAndLogout();
                                    });
                                });
                            }
                        }
                    }
                );
            }
            else
            {
                Thread removeTokenThread = new Thread(() =>
                {
                    try
                    {
                        FirebaseInstanceId.Instance.DeleteInstanceId();
                    }
                    catch { }
                });
                removeTokenThread.Start();
                CleanUpAndLogout();
            }
        }

        private void CleanUpAndLogout()
        {
            CleanUp();
            Intent loginIntent = new Intent(this, typeof(LoginActivity));
            loginIntent.AddFlags(ActivityFlags.ClearTop);
            loginIntent.PutExtra("logout", true);
            this.StartActivity(loginIntent);
            this.Finish();
        }

        private void CleanUp()
        {
            Utilities.LoginInfo.LoggedIn = false;
            Utilities.LoginInfo.AuthenticationToken = null;
            Utilities.SaveLoginInfo();
            Utilities.ClearApplication(this);

            (new com.torrolix.mobile.droid.UrlCache(this)).ClearCache();

            _app.ResetFeeds();
            _app.ClearCache();

            var editor = ApplicationPreferencesFactory.Preferences(this);
            editor.Clear();

            NotificationManager mNotificationManager = (NotificationManager)GetSystemService(Context.NotificationService);
            mNotificationManager.CancelAll();
            Android.Webkit.CookieManager.Instance.RemoveAllCookie();
        }

        private async void ScanCoupon()
        {
            try
            {
                var scanner = new ZXing.Mobile.MobileBarcodeScanner();
                scanner.CancelButtonText = StringResourceAccessor.GetString("CANCEL");
                scanner.FlashButtonText = StringResourceAccessor.GetString("FLASH");
                scanner.TopText = StringResourceAccessor.GetString("SCAN_COUPON");
                scanner.UseCustomOverlay = false;
                var result = await scanner.Scan();

                if (result != null)
                {
                    try
                    {
                        Response resp = await CoreFacade.Instance.RedeemCoupon(result.Text);
                        if (!resp.Success)
                        {
                            Utilities.WriteLine("Failed to redeem coupon: " + resp.Description);
                            new Helpers.Alert(resp.Message, StringResourceAccessor.GetString("ERROR"), this);
                            return;
                        }
                        Utilities.WriteLine("Coupon with id {0} redeemed!", result.Text);
                        new Helpers.Alert(StringResourceAccessor.GetString("COUPON_REDEEMED"), "", this);
                    }
                    catch (System.Exception e)
                    {
                        Utilities.WriteLine("Exception when trying to redeem coupon: " + e.ToString());
                        new Helpers.Alert(e.ToString(), StringResourceAccessor.GetString("ERROR"), this);
                        return;
                    }
                }
            }
            catch (System.Exception e)
            {
                new Helpers.Alert(e.ToString(), StringResourceAccessor.GetString("ERROR"), this);
            }
        }

        private void ShowContent()
        {
            Intent contentIntent = new Intent(this, typeof(ContentViewActivity));
            this.StartActivityForResult(contentIntent, 0);
        }

        private void UpdateBadge(TextView tv, int count)
        {
            Com.Readystatesoftware.Viewbadger.BadgeView badge;

            int viewID = tv.GetHashCode();
            if (_badges.ContainsKey(viewID))
            {
                badge = (Com.Readystatesoftware.Viewbadger.BadgeView)_badges[tv.GetHashCode()];
            }
            else
            {
                badge = new Com.Readystatesoftware.Viewbadger.BadgeView(this, tv);
                _badges.Add(tv.GetHashCode(), badge);
            }

            if (count > 0)
            {
                badge.SetText(count.ToString(), TextView.BufferType.Normal);
                badge.Show();
            }
            else
            {
                if (badge.IsShown)
                    badge.Hide();
            }
        }

        void PersonUpdateEvent(object sender, EventArgs args)
        {
            var args2 = args as UpdateFinishedEventArgs;

            if (args2.Success)
            {
                Helpers.SafeRunOnUiThread(this, () =>
                {
                    _profileIV.SetImageBitmap(null);
                    SetupTopHeaderMenu();
                    _adapter.NotifyDataSetChanged();
                });
            }
            else
            {
                Helpers.SafeRunOnUiThread(this, () => { Toast.MakeText(this, StringResourceAccessor.GetString("NO_PERSONAL_DATA_WAS_FOUND"), ToastLength.Short).Show(); });
            }
        }

        void HandlePersonUploaded(object sender, EventArgs args)
        {
            var args2 = args as UploadFinishedEventArgs;
            if (args2.Success)
            {
                Helpers.SafeRunOnUiThread(this, () =>
                {
                    CreateMenu();
                    _adapter.NotifyDataSetChanged();
                });
            }
        }

        void HandleCLientApplicationUpdated(object sender, EventArgs args)
        {
            var args2 = args as UpdateFinishedEventArgs;
            if (args2.AffectedIdentifiers != null && args2.AffectedIdentifiers.Count > 0)
            {
                Helpers.SafeRunOnUiThread(this, () =>
                {
                    CreateMenu();
                    _adapter.NotifyDataSetChanged();
                });
            }
        }

        void HandleNewOfferNotification(object sender, EventArgs e)
        {
            Helpers.SafeRunOnUiThread(this, () => { _adapter.NotifyDataSetChanged(); });
        }

        void HandleNewMessageNotification(object sender, EventArgs e)
        {
            Helpers.SafeRunOnUiThread(this, () => { _adapter.NotifyDataSetChanged(); });
        }

        void HandleNewReceiptNotification(object sender, EventArgs e)
        {
            Helpers.SafeRunOnUiThread(this, () => { _adapter.NotifyDataSetChanged(); });
        }

        void HandleNewExpenseNotification(object sender, EventArgs e)
        {
            Helpers.SafeRunOnUiThread(this, () => { _adapter.NotifyDataSetChanged(); });
        }

        void HandleReceiptsUpdated(object sender, EventArgs e)
        {
            Helpers.SafeRunOnUiThread(this, () =>
            {
                UpdateRankingText();
                _adapter.NotifyDataSetChanged();
            });
        }

        void HandleReceiptsUploaded(object sender, EventArgs e)
        {
            Helpers.SafeRunOnUiThread(this, () =>
            {
                UpdateRankingText();
                _adapter.NotifyDataSetChanged();
            });
        }

        void HandleMessagesUpdated(object sender, EventArgs e)
        {
            Helpers.SafeRunOnUiThread(this, () => { _adapter.NotifyDataSetChanged(); });
        }

        void HandleMessagesUploaded(object sender, EventArgs e)
        {
            Helpers.SafeRunOnUiThread(this, () => { _adapter.NotifyDataSetChanged(); });
        }

        void HandleOffersUpdated(object sender, EventArgs e)
        {
            Helpers.SafeRunOnUiThread(this, () => { _adapter.NotifyDataSetChanged(); });
        }

        void HandleOffersUploaded(object sender, EventArgs e)
        {
            Helpers.SafeRunOnUiThread(this, () => { _adapter.NotifyDataSetChanged(); });
        }

        void HandleNewReceiptNotificationReset(object sender, EventArgs e)
        {
            Helpers.SafeRunOnUiThread(this, () => { _adapter.NotifyDataSetChanged(); });
        }
    }
}
