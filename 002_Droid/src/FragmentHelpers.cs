/*
 * A small parcelable state holder, a sample list fragment, an empty settings fragment and a
 * logging TextView subclass sit beside the header fragment for an organization page. The header
 * fragment keeps one Organization, which NewInstance sets or OnActivityCreated restores by Id, and
 * draws its background, icon, profile picture, ranking and user name in SetupPage. SetupPage runs
 * on the first OnResume and again after a local broadcast or a returned photo result. Only the
 * first-page organization registers the broadcast receiver, and the profile-image click opens a
 * take, choose or remove dialog whose results come back through OnActivityResult.
 */
using System;
using System.Linq;
using Android.Views;

using Android.Util;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Preferences;
using Android.Support.V4.Widget;
using Android.Widget;
using Android.Support.V4.App;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.resources;
using List = System.Collections.Generic.List<object>;
using ListView = Android.Widget.ListView;
using Android.Support.V7.Widget;
using Java.Interop;
using Java.Lang;
using Android.Text.Style;

namespace com.torrolix.mobile.droid
{
	/// <summary>
	/// Parcelable pair of a receipt code and a list position, written to a Parcel as a string
	/// followed by an int.
	/// </summary>
	public sealed class SelectState : Java.Lang.Object, IParcelable
	{
		private string _receiptCode;
		private int _pos;

		public SelectState(string receiptCode, int pos) 
		{
			_receiptCode = receiptCode;
			_pos = pos;
		}

		/// <summary>
		/// Parameterless form leaves the receipt code null and the position 0 until the properties
		/// are set.
		/// </summary>
		public SelectState() 
		{
			
		}

		/// <summary>
		/// Reads in the same order WriteToParcel writes (string, then int), so a change to one
		/// order must be made in the other.
		/// </summary>
		public SelectState(Parcel inParcel)
		{
			_receiptCode = inParcel.ReadString();
			_pos = inParcel.ReadInt();
		}

		public string ReceiptCode
		{
			get { return _receiptCode; }
			set { _receiptCode = value; }
		}

		public int Position
		{
			get { return _pos; }
			set { _pos = value; }
		}

		/// <summary>
		/// Returns 0 because the parcel carries only a string and an int, with no special contents
		/// such as file descriptors.
		/// </summary>
		public int DescribeContents()
		{
			return 0;
		}

		public void WriteToParcel(Parcel dest, ParcelableWriteFlags flags)
		{	
			dest.WriteString(_receiptCode);
			dest.WriteInt(_pos);
		}

		// this is used to regenerate your object. All Parcelables must have a CREATOR that implements these two methods
		private static readonly GenericParcelableCreator<SelectState> _creator
			= new GenericParcelableCreator<SelectState>((parcel) =>
				new SelectState(parcel));
			
		/// <summary>
		/// ExportField publishes this as the static Java CREATOR field, which Android looks up to
		/// rebuild instances; the creator calls the Parcel constructor.
		/// </summary>
		[ExportField("CREATOR")]
		public static GenericParcelableCreator<SelectState> GetCreator()
		{
			return _creator;
		}
	}

    /// <summary>
    /// List fragment that inflates its own list layout and fills an adapter with 20 identical
    /// search-icon rows.
    /// </summary>
    public class SampleListFragment : Android.Support.V4.App.ListFragment
    {
        public override View OnCreateView(LayoutInflater inflater, ViewGroup p1, Bundle p2)
        {
            return inflater.Inflate(Resource.Layout.list, null);
        }

        public override void OnActivityCreated(Bundle p0)
        {
            base.OnActivityCreated(p0);

            SampleAdapter adapter = new SampleAdapter(Activity);
            // Adds 20 items, each with the same tag text and the system search icon.
            for (int i = 0; i < 20; i++)
            {
                adapter.Add(new SampleItem { Tag = "Sample List", IconRes = Android.Resource.Drawable.IcMenuSearch });
            }
            ListAdapter = adapter;
        }

        private class SampleItem
        {
            public string Tag { get;  set; }
            public int IconRes { get;  set; }
        }

        private class SampleAdapter : ArrayAdapter<SampleItem>
        {
            /// <summary>
            /// Passes 0 as the row layout resource because GetView inflates the row layout itself.
            /// </summary>
            public SampleAdapter(Context context) : base(context, 0)
            {

            }

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                // Inflates a new row only when the list supplies no recycled view; recycled rows
                // are reused and just rebound below.
                if (convertView == null)
                {
                    convertView = LayoutInflater.From(Context).Inflate(Resource.Layout.row, null);
                }

                convertView.FindViewById<ImageView>(Resource.Id.img).SetImageResource(GetItem(position).IconRes);
                convertView.FindViewById<TextView>(Resource.Id.text).Text = GetItem(position).Tag;
            
                return convertView;
            }
        }

    }

    /// <summary>
    /// Only forwards OnCreate to the base, so no preferences are loaded here.
    /// </summary>
    public class SettingsFragment : PreferenceFragment
    {
        public override void OnCreate(Android.OS.Bundle savedInstanceState) 
        {
            base.OnCreate(savedInstanceState);
        }
    }

    /// <summary>
    /// Finalizer logs when the managed wrapper is collected; the constructors forward to TextView,
    /// and the (context, attrs) one is the form used when the view is inflated from XML.
    /// </summary>
    public class MyTextView : TextView
    {
        ~MyTextView()
        {
            Utilities.WriteLine("Killing MyTextView");
        }
        public MyTextView(Context context) : base(context)
        {
        }

        public MyTextView(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes)
        {
        }

        public MyTextView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public MyTextView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }
    }

    public class OrganizationHeaderFragment : BaseFragment, View.IOnClickListener
    {
		/// <summary>
		/// Organization being shown; set directly by NewInstance, or restored from saved state in
		/// OnActivityCreated, and read by SetupPage, OnClick and OnSaveInstanceState.
		/// </summary>
		protected Organization _org;
	    protected const string RESTORE_ORG_NAME = "organization";
	    /// <summary>
	    /// Id that marks the first page; restoring this Id calls HomePageFragment.CreateFirstPage
	    /// instead of a database lookup, and most SetupPage branches test against it.
	    /// </summary>
	    private const string FirstPageId = "5707ad0c-c9e2-454e-a8d5-3ebb71fd4a8a";
	    protected Display _display;
	    /// <summary>
	    /// Background height is screen width times this factor; a 1080 px wide display gives a 486
	    /// px tall image.
	    /// </summary>
	    public const float OrganisationHeightMultiplier = 0.45f;
	    public const float OrganisationHeightMultiplierFirstPage = 0.57f;
	    protected Application _app;
	    /// <summary>
	    /// Light gray used as the pressed-state color by GetStateListDrawable.
	    /// </summary>
	    protected Color _selected_color = new Color(0xD3, 0xD3, 0xD3);
	    protected ImageView _largeImage;
	    protected ViewGroup _parentView;
	    protected ProgressBar _progressBar;
	    protected ImageView _ivIcon;
	    protected ImageView _ivProfile;
	    protected TextView _tvAddExpense;
	    protected TextView _tvRankingText;
	    protected ImageView _ivAddExpense;
	    protected ImageView _ivRankingIcon;
	    protected TextView _tvUserName;
	    protected TextView _tvAddPictureLabel;
	    /// <summary>
	    /// Lets SetupPage run only on the first OnResume; later redraws come from OnReceive and
	    /// OnActivityResult.
	    /// </summary>
	    protected bool _onResumedCalled = false;
		/// <summary>
		/// Created and registered only when the organization is the first page, and unregistered in
		/// OnDestroy.
		/// </summary>
		protected FragmentBroadcastReceiver _bReceiver;

	    ~OrganizationHeaderFragment()
	    {
		    Utilities.WriteLine("Killing OrganizationHeaderFragment");
	    }


		public OrganizationHeaderFragment()
		{
			Utilities.WriteLine("Creating OrganizationHeaderFragment");

			// we need to replace it because we override OnCreateView using this
			// view.
			_createFragmentHeader = false;

		} 

		/// <summary>
		/// Called by FragmentBroadcastReceiver; both extras default to false, and when both are
		/// true SetupPage is posted twice, once after each image is cleared.
		/// </summary>
		public void OnReceive(Android.Content.Context context, Android.Content.Intent intent)
		{
			var bgPictureChanged = intent.GetBooleanExtra("signal_profile_bg_pic_changed", false);
			var profilePictureChanged = intent.GetBooleanExtra("signal_profile_pic_changed", false);

			if (Activity == null)
			{
				//this fragment is no longer running as the home page, so ignore this broadcasted message.
				return;
			}

			if (bgPictureChanged)
			{
				// The work is posted through the parent fragment's activity because broadcasts may
				// arrive off the UI thread and views must be changed on it.
				Helpers.SafeRunOnUiThread(ParentFragment.Activity, () =>
				{ 
					_largeImage.SetImageBitmap(null);
					SetupPage();
				});
			}

			if (profilePictureChanged)
			{
				Helpers.SafeRunOnUiThread(ParentFragment.Activity, () =>
				{ 
					_ivProfile.SetImageBitmap(null);
					SetupPage();
				});
			}
		}

	    /// <summary>
	    /// Builds a drawable that shows the light gray color only in the pressed state and has no
	    /// drawable for other states.
	    /// </summary>
	    private Android.Graphics.Drawables.StateListDrawable GetStateListDrawable()
	    {
		    var states = new Android.Graphics.Drawables.StateListDrawable();
		    states.AddState(new[] { Android.Resource.Attribute.StatePressed },
			    new Android.Graphics.Drawables.ColorDrawable(this._selected_color));
		    return states;
	    }

		/// <summary>
		/// Sets _org on the instance rather than in an arguments bundle, so after the fragment is
		/// recreated _org stays null until OnActivityCreated restores it.
		/// </summary>
		public static OrganizationHeaderFragment NewInstance(Organization org)
		{
			var f = new OrganizationHeaderFragment {_org = org};

			return f;
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			Utilities.WriteLine("OrganizationHeaderFragment - OnCreate Called");
			base.OnCreate(savedInstanceState);
		}

		/// <summary>
		/// Restores _org in three steps: the Application's saved-organization cache by Id, then a
		/// built first page when the Id matches FirstPageId, then CoreFacade lookup. _display is
		/// kept because SetupPage needs the screen width.
		/// </summary>
		public override void OnActivityCreated(Bundle savedInstanceState)
		{
			base.OnActivityCreated(savedInstanceState);
			this._display = Activity.WindowManager.DefaultDisplay;

			if (savedInstanceState != null)
			{
				var orgName = savedInstanceState.GetString(RESTORE_ORG_NAME);
				Application.TheApplication.TryGetSavedOrganization(orgName, out this._org);
				if (this._org == null)
				{
					Utilities.WriteLine("No saved data found so have to get it from the database {0}", orgName);
					if (orgName == FirstPageId)
					{
						Utilities.WriteLine("This is the first page so create it");
						this._org = HomePageFragment.CreateFirstPage();
					}
					else
					{
						this._org = CoreFacade.Instance.GetOrganization(orgName);
					}
					
					Utilities.WriteLine("Organization {0}", this._org);
				}
			}

			this._app = (Application)Activity.ApplicationContext;

			// Registers for the profile-picture update broadcast only on the first page, since
			// OnReceive only redraws that page's images.
			if (this._org != null && this._org.Id == FirstPageId)
			{
				_bReceiver = new FragmentBroadcastReceiver(this);
				Android.Support.V4.Content.LocalBroadcastManager.GetInstance(base.Activity).RegisterReceiver(_bReceiver, new IntentFilter("TorrolixProfilePicturesUpdateBroadcast"));

			}
		}

		/// <summary>
		/// Detaches the click listener and unregisters the receiver only while Activity is still
		/// available, because the broadcast manager is obtained through it.
		/// </summary>
		public override void OnDestroy()
		{
			base.OnDestroy();

			if (Activity != null)
			{
				if (_ivProfile != null)
				{
					_ivProfile.SetOnClickListener(null);
				}
				if (_bReceiver != null)
				{
					Android.Support.V4.Content.LocalBroadcastManager.GetInstance(base.Activity).UnregisterReceiver(_bReceiver);
				}
			}
		}

		/// <summary>
		/// Stores only the Id in the bundle and caches the whole object in the Application, so
		/// OnActivityCreated can usually skip the database; _org must be non-null here.
		/// </summary>
		public override void OnSaveInstanceState(Bundle outState)
		{
			base.OnSaveInstanceState(outState);

			outState.PutString(RESTORE_ORG_NAME, _org.Id);
			Application.TheApplication.HasSavedStateForOrganizationFragment = true;
			Application.TheApplication.AddOrUpdateSavedOrganization(_org.Id, _org);
		}

		/// <summary>
		/// Receiver that holds its fragment and forwards every broadcast to the fragment's
		/// OnReceive.
		/// </summary>
		public class FragmentBroadcastReceiver : Android.Content.BroadcastReceiver 
		{
			protected OrganizationHeaderFragment _parent;

			public FragmentBroadcastReceiver(OrganizationHeaderFragment frag)
			{
				this._parent = frag;
			}

			public override void OnReceive(Android.Content.Context context, Android.Content.Intent intent)
			{
				Utilities.WriteLine("FragmentBroadcastReceiver got signalled");
				this._parent.OnReceive(context, intent);
			}
		}

		/// <summary>
		/// Inflates the header layout and caches each child view in a field; SetupPage refuses to
		/// run until all of them are set.
		/// </summary>
		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			Utilities.WriteLine("OrganizationHeaderFragment - OnCreateView Called");
			var v = inflater.Inflate(Resource.Layout.home_fragment_item, null);
			this._largeImage = v.FindViewById(Resource.Id.image_large) as ImageView;
			this._progressBar = v.FindViewById(Resource.Id.progressBar) as ProgressBar;
			this._tvAddExpense = v.FindViewById<TextView>(Resource.Id.tv_add_expense);
			this._ivIcon = v.FindViewById(Resource.Id.image_icon) as ImageView;

			this._ivProfile = v.FindViewById(Resource.Id.imageProfile) as ImageView;
			// The fragment itself handles taps on the profile image through OnClick.
			_ivProfile.SetOnClickListener(this);

			this._ivAddExpense = v.FindViewById<ImageView>(Resource.Id.imgAddExpense);
		    this._tvRankingText = v.FindViewById<TextView>(Resource.Id.tvRanking);
            this._ivRankingIcon = v.FindViewById<ImageView>(Resource.Id.ivRankingIcon);
			this._tvUserName = v.FindViewById<TextView>(Resource.Id.tvUserName);
		    this._tvAddPictureLabel = v.FindViewById<TextView>(Resource.Id.tvAddPictureLabel);
            this._tvAddPictureLabel.Text = StringResourceAccessor.GetString("ADD_IMAGE");

			return v;
        }

        public override void OnResume()
        {
            Utilities.WriteLine("OrganizatonHeaderFragment - OnResume called");
            base.OnResume();

            if (_onResumedCalled)
            {
                return;
            }

            _onResumedCalled = true;

            SetupPage();
        }

		/// <summary>
		/// On the first page IconUrl is refreshed from the person's profile-image content each
		/// time, and SingleOrDefault throws if the person has more than one such item.
		/// </summary>
		private void SetupPage()
		{
			//check for new profile pic on every page display to the user
			if (_org != null && _org.Id == FirstPageId)
			{
				//check again for the profile pic
				var profilePic = CoreFacade.Instance.Person?.Content.SingleOrDefault(
					c => c.Type == Content.AttachmentType.PROFILE_IMAGE);

				// if the user has a profile picture on her account then set that
				// as the IconUrl holder for the rest of this method to use
				if (profilePic != null)
				{
					this._org.IconUrl = profilePic.Url;
				}
				else {
					//if it was deleted on another login session or device
					this._org.IconUrl = null;
				}
			}

			// Every view, the display, the application and the current person must exist;
			// otherwise a toast is shown and nothing is drawn.
			if (this._org == null || null == this._app || CoreFacade.Instance.Person == null || _tvUserName == null || _largeImage == null || _tvAddPictureLabel == null || _progressBar == null || _display == null || _ivIcon == null || _ivProfile == null || _tvAddExpense == null || _tvRankingText == null || _ivRankingIcon == null || _tvUserName == null)
			{
				Toast.MakeText(this.Activity, "Something is empty", ToastLength.Short).Show();
				return;
			}

			// get background image	
			if (null == this._org.LogoUrl || 0 == this._org.LogoUrl.Length)
			{
				//  If we are on the first page, we ignore the logo and use the standard background picture
				if (this._org.Id == FirstPageId)
				{
					// With no logo URL the first page shows the application's standard background
					// picture; other pages keep whatever image is set.
					if (this._app?.StandardBackgroundPicture != null) this._largeImage?.SetImageBitmap(this._app.StandardBackgroundPicture);
				}
				
				// No download starts in this branch, so the spinner is hidden here instead of by
				// the download.
				if (this._progressBar != null) this._progressBar.Visibility = ViewStates.Invisible;
			}
			else
			{
				// Takes the display width as the target size; the height uses
				// OrganisationHeightMultiplier, so width 720 gives a height of 324.
				var size = new Point();
				this._display.GetSize(size);
				var height = (size.X) * OrganisationHeightMultiplier;

				// The progress bar is handed to the download so it can be managed while the logo
				// loads.
				Helpers.BeginDownloadingImageAsync(this._org.LogoUrl, this._largeImage,
					// true because we want to resize it to match the display
					// width (more or less)
					true, this._progressBar, null, size.X, (int)height);
			}

			// The first page shows the user's profile image and hides the organization icon; other
			// pages do the reverse.
			if (this._org.Id == FirstPageId)
			{
				this._ivIcon.Visibility = ViewStates.Invisible;
			}
			else
			{
				this._ivProfile.Visibility = ViewStates.Invisible;
			}

			//these don't exist on the first page, so skip
			if (this._org == null || this._app == null)
			{
				Toast.MakeText(this.Activity, "Organization is empty", ToastLength.Short).Show();
				return;
			}

			//  profile picture - always stored locally, hence do not need to download it
			if(string.IsNullOrEmpty(this._org.IconUrl) && this._app.ProfilePicture != null) 
			{
				// we will always use the same picture for all organizations --- org logo does not exist any more
				// when a new expense is created, the calling method should re-verify and re-create the picture so it is always up to date
				// if there is a crash, in low-memory sitations, the application caller should re-verify and re-create profile picture 
				this._ivProfile.SetImageBitmap(this._app.ProfilePicture);
				// The locally stored profile picture is present, so the prompt to add a picture is
				// hidden.
				this._tvAddPictureLabel.Visibility = ViewStates.Invisible;
			}
			else if (this._org.IconUrl == null || this._org.IconUrl.Length == 0)
			{
			    // Reached when there is no icon URL and no local profile picture.
			    if (this._org.Id == FirstPageId)
			    {
                    //  in case the picture has not been downloaded, like for example when the profile page gets restored after garbage collection
			        this._progressBar.Visibility = ViewStates.Invisible;
                    // Shows the placeholder picture and the add-picture label so the user can set
                    // a profile image.
                    this._ivProfile.SetImageBitmap(_app.StandardProfilePicture);
			        this._tvAddPictureLabel.Visibility = ViewStates.Visible;
			    }
			    else
			    {
			       //do nothing, because other organizations should not show that box to add a picture
                   this._tvAddPictureLabel.Visibility = ViewStates.Invisible;
                }
			}
			else
			{
			    this._tvAddPictureLabel.Visibility = ViewStates.Invisible;
                // Organization icons are downloaded into a 60 dp square converted to pixels, while
                // the first page loads into the profile view with size 0 passed instead.
                float size = ScreenMetrics.DpToPixels(60, Activity);
				var img = this._ivIcon;
				if (this._org.Id == FirstPageId)
				{
					img = this._ivProfile;
                    size = 0;
				}
				

				/* 
				  *  If the organization icon must be hidden, we hide it from the user
				  *  To do this, we need to consider two situations:
				  *  The user has already synced, and OrganizationIconHidden field already contains the correct value
				  *  The user management has just added a new option to hide / show organization icons, this means that the value is not yet in database, so we need to go to the server and find out.
				  *  To achieve this we use a static function call within "LoginInfo" property ClientApplication. This function will take care to get the user information from the server, if it does not yet have it.
				 * */

				if (Utilities.LoginInfo.ClientApplication.OrganizationIconHidden)
				{
					// When the client application hides organization icons, the view is hidden and
					// no download starts.
					img.Visibility = ViewStates.Invisible;
				}
				else // we must display the icon
				{
					Helpers.BeginDownloadingImageAsync(this._org.IconUrl, img,
						true, null, null, (int) size, (int) size);
				}
			
			}

			// add expense button
		    if (this._org.Id == FirstPageId)
		    {
				this._tvAddExpense.Visibility = ViewStates.Gone;
		    }
		    else
		    {
                this._tvAddExpense.Visibility = ViewStates.Gone;
            }
			

		    if (this._org.Id == FirstPageId)
		    {
				this._ivAddExpense.Visibility = ViewStates.Gone;
		    }
		    else
		    {
				this._ivAddExpense.Visibility = ViewStates.Gone;
			}

			// ranking text
			if (this._org.Id == FirstPageId)
			{
				// Builds " R | N " followed by the localized receipts word, so ranking R with 12
				// receipts reads " R | 12 " plus that word; the guard above already ensures Person
				// is non-null.
				var text = string.Format(@" {0} | {1} {2}", CoreFacade.Instance.Person.Ranking, (null != CoreFacade.Instance.Person ? CoreFacade.Instance.Person.ReceiptCount.ToString() : "0"), StringResourceAccessor.GetString("RECEIPTS"));
				this._tvRankingText.SetText(text, TextView.BufferType.Normal);
				var color = Android.Graphics.Color.Black;
				// Adds a black shadow with a tiny radius, offset 2 px left and 2 px down.
				this._tvRankingText.SetShadowLayer(.01f, -2, 2, color);
			}
			else
			{
				this._tvRankingText.Visibility = ViewStates.Invisible;
			}

            // ranking icon

#pragma warning disable 618
			if (this._org.Id == FirstPageId) this._ivRankingIcon.SetImageBitmap(Helpers.GetResourceBitmap(Helpers.GetRankingImage(CoreFacade.Instance.Person.Ranking),0,0));
#pragma warning restore 618

			else this._ivRankingIcon.Visibility = ViewStates.Invisible;

			if (this._org.Id == FirstPageId)
			{
				this._tvUserName.SetText(
					string.Format(@"{0} {1}", CoreFacade.Instance.Person.FirstName, CoreFacade.Instance.Person.LastName),
					TextView.BufferType.Normal);
				var color = Android.Graphics.Color.Black;
				this._tvUserName.SetShadowLayer(.01f, -2, 2, color);
			}
			else
			{
				this._tvUserName.Visibility = ViewStates.Invisible;
			}

		}

		/// <summary>
		/// A profile-image tap opens a choice dialog, and a tap on any other view opens a new
		/// editable receipt for this organization.
		/// </summary>
		public void OnClick(View v)
		{
			if (null != this._org)
			{
				if (v.Id == Resource.Id.imageProfile)
				{
					string[] choices;

					//this allows us to remove the profile picture
					if (CoreFacade.Instance.Person.Content.SingleOrDefault(c => c.Type == Content.AttachmentType.PROFILE_IMAGE) == null)
					{
						// Remove is offered only when the person already has a profile-image
						// content item, so index 2 exists only in the three-item list.
						choices = new[]{ StringResourceAccessor.GetString("TAKE_PHOTO"), StringResourceAccessor.GetString("CHOOSE_FROM_LIBRARY")};
					}
					else
					{
						choices = new[]{ StringResourceAccessor.GetString("TAKE_PHOTO"), StringResourceAccessor.GetString("CHOOSE_FROM_LIBRARY"), StringResourceAccessor.GetString("REMOVE_IMAGE")};
					}

					var takeProfile = true;
					// Captured by the dialog callback, which runs after the user picks an option.
					var request = Application.Constants.REQUEST_TAKE_PROFILE_PHOTO;

					new DialogHelper(Activity.SupportFragmentManager).AskForOption(StringResourceAccessor.GetString("ADD_IMAGE"), choices, 0, result =>
					{
						if (result.Result == DialogHelper.DialogResult.OK)
						{
							// An analytics event is sent for any confirmed choice before the
							// chosen action runs.
							Helpers.CreateGAEvent(_app.GATracker, "Overview", "ButtonPressed", "EditProfileImage");
							
							if (result.Selected == 0)
							{
								var cameraIntent = new Intent(Activity, typeof(TakePhotoActivityPortrait));
								cameraIntent.PutExtra(Application.Constants.PARAM_TAKE_PROFILE_PICTURE, takeProfile);

								// Started through the parent fragment, so the result goes to the
								// parent fragment's OnActivityResult.
								ParentFragment.StartActivityForResult(cameraIntent, request);
							}
							else if (result.Selected == 1)
							{
								var intent = new Intent();
								intent.SetType("image/*");
								intent.SetAction(Intent.ActionGetContent);
								// Opens a system chooser for any image type, with the result
								// routed to the parent fragment under REQUEST_SELECT_IMAGE.
								ParentFragment.StartActivityForResult(Intent.CreateChooser(intent, StringResourceAccessor.GetString("CHOOSE_IMAGE")), Application.Constants.REQUEST_SELECT_IMAGE);
							}
							else if (result.Selected == 2)
							{
								//remove photo
								var content = CoreFacade.Instance.Person.Content.SingleOrDefault(c => c.Type == Content.AttachmentType.PROFILE_IMAGE);

								if (content != null)
								{
									// Removal marks the content for deletion and then saves the
									// person through UpdatePerson with the same flags used after a
									// new photo.
									content.Delete = true;
									CoreFacade.Instance.UpdatePerson(CoreFacade.Instance.Person, true, false, true);
								}

							}
						}
					});
				}
				else
				{
					var intent = new Intent(Activity, typeof(ReceiptActivity));
					intent.PutExtra(Application.Constants.PARAM_RECEIPT_NEW, true);
					intent.PutExtra(Application.Constants.PARAM_READONLY, false);
					intent.PutExtra(Application.Constants.PARAM_ORGANIZATION_ID, this._org.Id);
					
					// Started from this fragment, so the REQUEST_ADD_EXPENSE result comes back to
					// this fragment's OnActivityResult.
					this.StartActivityForResult(intent, Application.Constants.REQUEST_ADD_EXPENSE);
				}

			}
			else
			{
				Toast.MakeText(this.Activity, "Organization is empty", ToastLength.Short).Show();
			}
		}

	    /// <summary>
	    /// Only OK results are handled; other results go to the base. A taken photo builds the
	    /// profile picture from the camera output, and a chosen image builds it from the path
	    /// resolved from the returned Uri.
	    /// </summary>
	    public override void OnActivityResult(int requestCode, int resultCode, Intent data)
	    {
	        if (resultCode == (int)Result.Ok)
	        {
	            var bPhotoTaken = false;

	            if (requestCode == Application.Constants.REQUEST_TAKE_PROFILE_PHOTO)
	            {
	                this._app.CreateProfilePicture();
	                this.SetupPage();
	                bPhotoTaken = true;

	            }
	            else if (requestCode == Application.Constants.REQUEST_SELECT_IMAGE)
	            {
	                var pathToFile = ImageUtils.GetPathToImage(data.Data, Activity);

	                if (requestCode == Application.Constants.REQUEST_SELECT_IMAGE)
	                {
	                    this._app.CreateProfilePicture(pathToFile);
	                }

	                this.SetupPage();
	                bPhotoTaken = true;
	            }

	            // After either photo path the page is already redrawn, then the account pictures
	            // are pushed and the person is saved.
	            if (bPhotoTaken)
	            {
	                this._app.UpdateAccountPictures(background: true, profile: false,
	                    person: CoreFacade.Instance.Person);

	                CoreFacade.Instance.UpdatePerson(CoreFacade.Instance.Person, true, false, true);
	            }

	        }
	        else
	        {
	            base.OnActivityResult(requestCode, resultCode, data);
	        }
	    }
    }
}
