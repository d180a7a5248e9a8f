/*
 * A paged list fragment that turns a list of feed items into typed list rows and routes taps on
 * those rows to the matching screen. NewInstance seeds the fragment's fields, OnSaveInstanceState
 * and OnCreate carry them across recreation, and the first OnResume builds the rows on a worker
 * thread and binds them on the UI thread. OnListItemClick and OnClick then dispatch by row kind to
 * web views, receipt and expense editors, or a popup menu. The shared application object passes
 * the chosen expense report and receipt to the launched activities, and PositionHolder keeps each
 * page's scroll position between instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Views;
using Android.Widget;
namespace com.torrolix.mobile.droid
{
	/// <summary>
	/// Acts as its own click and scroll listener. Rows built for expense reports, ongoing expenses
	/// and card transactions carry this fragment as their Listener, and OnClick only acts for the
	/// report rows.
	/// </summary>
	public class FeedsFragment : Android.Support.V4.App.ListFragment, View.IOnClickListener, AbsListView.IOnScrollListener
	{
		/// <summary>
		/// Logs when the garbage collector finalizes the instance.
		/// </summary>
		~FeedsFragment()
		{
			com.torrolix.mobile.core.Utilities.WriteLine ("Killing feeds fragment");
		}

		/// <summary>
		/// Rows currently shown by the adapter. OnResume replaces this list, and the card
		/// transaction menu removes rows from it before refreshing the adapter.
		/// </summary>
		protected IList<ViewTag> _tags = new List<ViewTag>();
		/// <summary>
		/// Feed items the rows are built from. They are set by NewInstance, or reloaded from the
		/// application in OnCreate after recreation.
		/// </summary>
		private IList<com.torrolix.mobile.core.BL.FeedItem> _content;
		protected Application _app;
		protected GenericListAdapter _adapter;
		/// <summary>
		/// Position of this list within its page. It stays -1 until it is set or restored, and
		/// together with _pagerIndex it forms the key for the saved feed items and for
		/// PositionHolder.
		/// </summary>
		protected int _index = -1;
		/// <summary>
		/// Index of the enclosing pager, paired with _index as the key for saved state and scroll
		/// position.
		/// </summary>
		protected int _pagerIndex = -1;
		protected View _baseView;
		/// <summary>
		/// When true, RebuildTags builds front-page rows from every feed item instead of choosing
		/// row kinds by the item's Id.
		/// </summary>
		protected bool _firstPage;
		/// <summary>
		/// Last first-visible row, recorded by OnScroll only for organizations other than the front
		/// page.
		/// </summary>
		protected int _scrollLastVisibleItem = -1;
		/// <summary>
		/// Modal, non-cancelable spinner shown while LoadReceipt fetches a receipt. OnPause
		/// dismisses it.
		/// </summary>
		protected ProgressDialog _progressBarLoadingReceipt;
		/// <summary>
		/// Launch guards that keep a double tap from opening two report or expense screens.
		/// OnResume clears them when the user comes back.
		/// </summary>
		protected bool _reportActivityStarted = false;
		protected bool _expenseActivityStarted = false;
		protected com.torrolix.mobile.core.BL.Person _person;

		protected com.torrolix.mobile.core.BL.Organization _organization = null;

		/// <summary>
		/// Limits the row build in OnResume to the first resume of this instance.
		/// </summary>
		protected bool _onResumeCalled = false;

		public FeedsFragment()
		{
			com.torrolix.mobile.core.Utilities.WriteLine ("Creating feeds fragment");
		}

		/// <summary>
		/// Sets the fields directly instead of passing a bundle. A fragment the system recreates
		/// therefore starts with these fields at their defaults, and OnCreate restores them from
		/// the saved state.
		/// </summary>
		public static FeedsFragment NewInstance(IList<com.torrolix.mobile.core.BL.FeedItem> content, int pagerIndex, int index, bool firstPage, com.torrolix.mobile.core.BL.Organization organization)
		{
			var feedsFragment = new FeedsFragment{ _organization = organization, _pagerIndex = pagerIndex, _index = index, _content = content, _firstPage = firstPage};
			return feedsFragment;
		}

		public int PagerIndex
		{
			get
			{
				return _pagerIndex;
			}
		}

		public int Index 
		{
			get
			{
				return _index;
			}
		}

		/// <summary>
		/// Bundle keys shared by OnSaveInstanceState and OnCreate, which must use the same keys to
		/// round-trip the fields.
		/// </summary>
		protected const string MYINDEX_VAR = "FeedIndex";
		protected const string HOMEPAGE_VAR = "HomePage";
		protected const string PAGERINDEX_VAR = "PagerIndex";
		protected const string ORGANIZATIONID_VAR = "OrganizationID";
		/// <summary>
		/// Restores state only when a saved bundle exists and no organization was set, which is the
		/// case for an instance recreated through the default constructor. The loading dialog and
		/// the current person are set up on every creation.
		/// </summary>
		public override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);

			_app = Activity.ApplicationContext as Application;
			if(savedInstanceState != null && _organization == null)
			{
				_index = savedInstanceState.GetInt (MYINDEX_VAR, -1);
				_firstPage = savedInstanceState.GetBoolean(HOMEPAGE_VAR);
				_pagerIndex = savedInstanceState.GetInt (PAGERINDEX_VAR, -1);
				// The key rebuilt here must match the one in OnSaveInstanceState. For example,
				// pager 2 and index 0 give "2-0". Without the saved-state flag, _content stays
				// null and RebuildTags builds an empty row list.
				if(_app.HasSavedStateForFeedsFragment)
				{
					_content = _app.GetFeedItems (string.Format ("{0}-{1}", _pagerIndex, _index));
				}
				var organizationID = savedInstanceState.GetString (ORGANIZATIONID_VAR);
				// The fixed organization id is rebuilt with HomePageFragment.CreateFirstPage. Any
				// other id is looked up through CoreFacade.
				if (organizationID == "5707ad0c-c9e2-454e-a8d5-3ebb71fd4a8a")
				{
					_organization = HomePageFragment.CreateFirstPage ();
				} else 
				{
					_organization = com.torrolix.mobile.core.CoreFacade.Instance.GetOrganization (organizationID);
				}
			}

			_progressBarLoadingReceipt = new ProgressDialog(Activity, Application.TheApplication.ProgressDialogTheme);
			_progressBarLoadingReceipt.SetMessage (resources.StringResourceAccessor.GetString("LOADING_RECEIPT"));
			_progressBarLoadingReceipt.Indeterminate = true;
			_progressBarLoadingReceipt.SetCancelable (false);
			// Cached here and used by RebuildTags to format dates. If it is null, RebuildTags
			// returns null.
			_person = com.torrolix.mobile.core.CoreFacade.Instance.Person;
		}

		/// <summary>
		/// Writes the identifying indexes, the front-page flag and the organization id into the
		/// bundle, and writes the feed items to the application under the "pagerIndex-index" key.
		/// The organization must be set when this runs, because its Id is read without a check.
		/// </summary>
		public override void OnSaveInstanceState (Bundle outState)
		{
			base.OnSaveInstanceState (outState);
			outState.PutInt (MYINDEX_VAR, _index);
			outState.PutInt (PAGERINDEX_VAR, _pagerIndex);
			outState.PutBoolean(HOMEPAGE_VAR, _firstPage);
			outState.PutString(ORGANIZATIONID_VAR, _organization.Id);
			if (_content != null)
			{
				_app.HasSavedStateForFeedsFragment = true;
				_app.SaveFeedItems (_content, string.Format ("{0}-{1}", _pagerIndex, _index));
			}
		}
		/// <summary>
		/// Turned on by OnResume only after the saved position has been applied. OnScroll records
		/// positions only from then on.
		/// </summary>
		protected bool _setScrollPosition = false;
		public override void OnActivityCreated(Bundle savedInstanceState)
		{
			base.OnActivityCreated (savedInstanceState);
			ListView.ChoiceMode = ChoiceMode.Single;
			ListView.SetOnScrollListener (this);
		}
		protected int _firstVisibleItem = 0;
		/// <summary>
		/// Once recording is enabled, the new first visible row is stored in PositionHolder under
		/// this page's indexes, but only when it differs from the last stored value. This avoids a
		/// write on every scroll callback. For a null organization or the fixed front-page id, the
		/// method returns before _scrollLastVisibleItem is updated.
		/// </summary>
		public void OnScroll (AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount)
		{
			if (_setScrollPosition)
			{
				if (_firstVisibleItem != firstVisibleItem)
				{
					_firstVisibleItem = firstVisibleItem;
					PositionHolder.SetPosition (firstVisibleItem, _pagerIndex, _index);
				}
			}
			if (_organization == null || _organization.Id == "5707ad0c-c9e2-454e-a8d5-3ebb71fd4a8a")
			{
				return;
			}
			_scrollLastVisibleItem = firstVisibleItem;
		}

		public void OnScrollStateChanged (AbsListView view, ScrollState scrollState)
		{
		}
		//region Generic list activity

		protected IList<ViewTag> RebuildTags()
		{
			if (_person == null)
			{
				return null;
			}
			// Builds one row per feed item, in order. A null or empty _content yields an empty
			// list rather than null.
			IList<ViewTag> tags = new List<ViewTag>();
			if (_content != null)
			{
				if (_content.Count > 0)
				{
			        foreach (var d in _content)
			        {
						// Titles longer than 100 characters are cut to their first 99 and given
						// "..." at the end. A 150-character title becomes 102 characters, while a
						// title of exactly 100 is kept whole. A null title becomes "".
						string v = d.Title != null ? (d.Title.Length > 100 ? d.Title.Substring (0, 99) + "..." : d.Title) : "";
						if (_firstPage)
						{
							// On the front page every item becomes a front-page row. The item's
							// Type is stored as ItemType, and OnListItemClick compares that value
							// with FeedItemType. The picture variant is chosen when an image is
							// present, and a DateTime.MinValue date gives no date text.
							tags.Add (new ViewTag 
                                      { 
								Title = v, 
								StringValue = d.Description,
								ItemType = (int)d.Type, 
								UniqueidStr = d.ObjectId, 
								Url = d.Link,
								ImageUrl = d.Image, 
								DateTimeString = d.Date != DateTime.MinValue ? Helpers.FormatDateTime(d.Date, _person.Preferences) : null,
								Type = string.IsNullOrEmpty (d.Image) ? ViewTag.TagType.FIRSTPAGE_FEEDITEM : ViewTag.TagType.FIRSTPAGE_FEEDITEM_PIC 
							});
						} 
						else 
						{
							// On organization pages the row kind follows fixed item ids, each
							// paired with a negative ItemType that OnListItemClick dispatches on:
							// -1 for a new-report row, -2 for a report, -3 for an ongoing expense,
							// -4 for a card transaction, and -1000 for a section header.
							if (d.Id == "33f8520b-659c-4fcc-8a51-c0878e9b60f7")
							{
								tags.Add (new ViewTag
								          {
									Title = v, 
									StringValue = d.Description, 
									Type = ViewTag.TagType.NEW_ACTIVITY_FEEDITEM,
									ItemType = -1
								});
							}
							else if (d.Id == "92198854-dd25-47f7-b7ef-c6b8e2697604")
							{
								// Report rows expect the item's Tag to hold a FeedItemTag wrapping
								// an ExpenseReport. The FeedItemTag's own fields supply the icon,
								// the changed flag and the identifier.
								var ftg = d.Tag as FeedItemTag;
								var report = ftg.Tag as com.torrolix.mobile.core.BL.ExpenseReport;
								tags.Add (new ViewTag
								          { 
									Title = v, 
									StringValue = d.Description,
									UniqueidStr = d.ObjectId,
									DateTimeString = Helpers.FormatDateTime(d.Date, core.CoreFacade.Instance.Person.Preferences),
									Type = ViewTag.TagType.ACTIVITY_FEEDITEM,
									ItemType = -2,
									IsChanged = ftg.IsChanged,
									IconResource = ftg.IconResource,
									ImageUrl = ftg.IconUrl,
									Uniqueid = ftg.Identifier,
									Tag = report,
									Listener = report.IsFtg || report.Status == com.torrolix.mobile.core.BL.StatusType.CANCELED ? null : this
								});
							}
							else if (d.Id == "ab7d7981-d812-4767-83e0-ee687a4a4848")
							{
								// Ongoing expense rows put the title text in Amount and the
								// description in Title. The FeedItemTag itself is kept as the
								// row's Tag.
								var ftg = d.Tag as FeedItemTag;
								tags.Add (new ViewTag 
								          {
									Amount = v, 
									StringValue = Helpers.FormatDateTime(d.Date, core.CoreFacade.Instance.Person.Preferences), 
									UniqueidStr = d.ObjectId, 
									TitleExtra = ftg.TitleExtra,
									TitleColor = ftg.TitleColor,
									Title = d.Description, 
									ImageUrl = d.Image,
									Type = ViewTag.TagType.ONGOING_EXPENSE, 
									ItemType = -3,
									IsChanged = ftg.IsChanged,
									Uniqueid = ftg.Identifier,
									VerificationType = ftg.Type,
									Tag = ftg,
									Listener = this
								});
							}
							else if (d.Id == "7ef48e8c-d180-4082-b3a9-11b83001c8f4")
							{
								var ftg = d.Tag as FeedItemTag;
								tags.Add (new ViewTag 
								          { 
									Amount = v, 
									StringValue = Helpers.FormatDateTime(d.Date, core.CoreFacade.Instance.Person.Preferences), 
									UniqueidStr = d.ObjectId, 
									Title = d.Description, 
									ImageUrl = d.Image,
									Type = ViewTag.TagType.CARD_TRANSACTION, 
									ItemType = -4,
									IsChanged = ftg.IsChanged,
									Uniqueid = ftg.Identifier,
									VerificationType = ftg.Type,
									Listener = this
								});
							}
							else if (d.Id == "0177c797-ec8a-42e8-9dfb-53055cd22e4a")
							{
								tags.Add (new ViewTag
								          {
									Type = ViewTag.TagType.ONGOING_EXPENSE_HEADER,
									StringValue = d.Title,
									ItemType = -1000
								});
							}
							else
							{
								// Any other id becomes a plain organization news row whose
								// StringValue holds the item's link. OnListItemClick opens that
								// link.
								tags.Add (new ViewTag 
								          { 
									Title = v, 
									StringValue = d.Link,
									ImageUrl = d.Image,
									DateTimeString = Helpers.FormatDateTime(d.Date, _person.Preferences),
									Type = string.IsNullOrEmpty (d.Image) ? ViewTag.TagType.ORG_FEEDITEM : ViewTag.TagType.ORG_FEEDITEM_PIC 
								});
							}
						}
			        }
				}
			}
	        return tags;
        }

		/// <summary>
		/// Clears the launch guards on every resume, because returning here means any launched
		/// screen has closed. The rows are built only on the first resume of this instance.
		/// </summary>
		public override void OnResume()
		{
			base.OnResume ();
			_reportActivityStarted = false;
			_expenseActivityStarted = false;
			if (_onResumeCalled)
			{
				return;
			}
			_onResumeCalled = true;
			// Rows are built off the UI thread. If RebuildTags throws, the exception is logged and
			// the list is left as it was.
			Task.Run (() => 
			{
				var newTags = _tags;
				try 
				{
					newTags = RebuildTags ();
				} 
				catch (Exception ex)
				{
					com.torrolix.mobile.core.Utilities.WriteLine ("FeedFragment RebuildTags exception: {0}", ex.Message);
					return;
				}
				Helpers.SafeRunOnUiThread(Activity, () =>
				{
					// The fragment may have been detached while the worker ran. In that case
					// nothing is bound.
					if (Activity == null)
					{
						return;
					}
					// The first pass creates the adapter and attaches it to the ListView. Later
					// passes swap the adapter's list and notify it.
					if (_adapter == null)
					{
						_tags = newTags;
						_adapter = new GenericListAdapter (Activity, _tags, true);
						_adapter.Organization = _organization;
						ListView.Adapter = _adapter;
					} 
					else
					{
						_tags = newTags;
						_adapter.ListviewItems = _tags;
						_adapter.NotifyDataSetChanged ();
					}
					try
					{
						// Restores the stored scroll position for this page, clamped to the last
						// row. For example, a stored 12 with 5 rows selects row 4. Any exception
						// from this step resets the stored position to 0.
						var pos = PositionHolder.GetPosition(_pagerIndex, _index);
						if (pos > ListView.Count - 1)
						{
							pos = ListView.Count - 1;
						}
						ListView.SetSelectionFromTop (pos, 0);
					} catch
					{
						PositionHolder.SetPosition (0, _pagerIndex, _index);
					}
					// Set only after the position is applied, so OnScroll begins recording from
					// the restored position.
					_setScrollPosition = true;
				});
				
			});
		}
		/// <summary>
		/// Prevents the loading dialog from staying up after the fragment is paused.
		/// </summary>
		public override void OnPause ()
		{
			base.OnPause ();
			if (_progressBarLoadingReceipt.IsShowing)
			{
				_progressBarLoadingReceipt.Dismiss ();
			}
		}

        public async override void OnListItemClick(ListView l, View v, int position, long id)
        {
            base.OnListItemClick(l, v, position, id);

            // Dispatch goes first by the row's Type for news rows, then by ItemType. The values
            // compared here are set in RebuildTags.
            var item = v.Tag as ViewTag;
            if (item.Type == ViewTag.TagType.ORG_FEEDITEM || item.Type == ViewTag.TagType.ORG_FEEDITEM_PIC)
            {
                if (item.StringValue != null && item.StringValue.Length > 0)
                {
                    Helpers.CreateGAScreenView(_app.GATracker, "News");
                    Intent i = new Intent(Activity, typeof (WebViewActivity));
                    
                    // FeedLinkWithAuthToken adds the token only for relative links or links on the
                    // API host. The parent fragment launches the web view with request code 19.
                    i.PutExtra("expense_preview_url", FeedLinkWithAuthToken(item.StringValue));
                    ParentFragment.StartActivityForResult(i, 19);
                }
            }
            else if (item.ItemType == -1)
            {
                // Opens a new expense report for this organization, guarded so a repeat tap before
                // the next resume does nothing.
                if (!_reportActivityStarted)
                {
                    _reportActivityStarted = true;
                    com.torrolix.mobile.core.Utilities.WriteLine("Add new item to activity {0}", item.Title);
                    Intent i = new Intent(Activity, typeof (ExpenseActivityContentActivity));
                    i.PutExtra("param_new_expense", true);
                    i.PutExtra("param_organization_id", _organization.Id);
                    ParentFragment.StartActivityForResult(i, 9);
                }
            }
            else if (item.ItemType == -2)
            {
                // Opens the existing report named by the row's UniqueidStr, with request code 28.
                if (!_reportActivityStarted)
                {
                    _reportActivityStarted = true;
                    Intent i = new Intent(Activity, typeof (ExpenseActivityContentActivity));
                    i.PutExtra("param_exense_report_id", item.UniqueidStr);
                    i.PutExtra("param_organization_id", _organization.Id);
                    ParentFragment.StartActivityForResult(i, 28);
                }
            }
            else if (item.ItemType == -3)
            {
                // Looks up the ongoing expense and opens the editor that matches its verification
                // type. Unknown or other types fall back to the receipt editor. A record that
                // cannot be found is ignored.
                var record = com.torrolix.mobile.core.CoreFacade.Instance.GetExpenseRecord(item.UniqueidStr);
                if (record != null)
                {
                    if (record.Verification is core.BL.CarSpecificationVerification)
                    {
                        ShowCarSpecification(record);
                    }
                    else if (record.Verification is core.BL.TravelExpenseVerification)
                    {
                        // The category's Domestic flag decides when a category exists. Without
                        // one, more than two travel specifications count as international, so 3
                        // specifications open the international editor while 2 or fewer open the
                        // domestic one.
                        bool domestic = true;
                        var category = record.GetExpenseCategory();
                        if (category != null)
                        {
                            domestic = category.Domestic;
                        }
                        else if (record.TravelExpenseVerification != null && 
                            record.TravelExpenseVerification.Specifications != null && 
                            record.TravelExpenseVerification.Specifications.Count > 2)
                        {
                            domestic = false;
                        }
                        ShowTravelExpense(record, domestic);
                    }
                    else if (record.Verification is core.BL.FoodBenefitsSpecificationVerification)
                    {
                        ShowFoodBenefitSpecification(record);
                    }
                    else if (record.Verification is core.BL.FuelBenefitsSpecificationVerification)
                    {
                        ShowFuelBenefitsSpecification(record);
                    }
                    else
                    {
                        ShowReceiptExpense(record);
                    }
                }
            }
            else if (item.ItemType == -4)
            {
                // menu
                var tv = v.FindViewById<TextView>(Resource.Id.customfeeditemlayout_textview_datetime);
                // The card transaction menu is anchored on the row's date text view, and the
                // handler acts on the chosen menu item.
                Helpers.SetupCardTransactionMenu(Activity, tv, (object sender2, PopupMenu.MenuItemClickEventArgs e2) => 
                                                 {
                    // mark private
                    if (e2.Item.ItemId == Resource.Id.item_mark_as_private)
                    {
                        var trans = core.CoreFacade.Instance.GetCardTransaction(item.UniqueidStr);
                        if (trans != null)
                        {
                            new DialogHelper(Activity.SupportFragmentManager, Activity).
                                AskForConfirmation(resources.StringResourceAccessor.GetString("MARK_AS_PRIVATE"), 
                                                   resources.StringResourceAccessor.GetString("WANT_TO_MARK_TRANSACTION_AS_PRIVATE"), 
                                                   resources.StringResourceAccessor.GetString("OK"), 
                                                   resources.StringResourceAccessor.GetString("CANCEL"), 
                                                   (result) =>
                            {
                                // The transaction is flagged private and updated only after
                                // confirmation. Its row is then removed from _tags and the adapter
                                // is notified so the row disappears without a rebuild.
                                if (result.Result == DialogHelper.DialogResult.OK)
                                {
                                    trans.IsPrivate = true;
                                    core.CoreFacade.Instance.UpdateCardTransaction(trans, true);
                                    _tags.Remove(item);
                                    _adapter.NotifyDataSetChanged();
                                }
                            });
                        }
                    } 
                    // add as expense
                    else if (e2.Item.ItemId == Resource.Id.item_connect_to_existing_expense)
                    {
                        Intent tei = new Intent(Activity, typeof (TransactionExpenseListActivity));
                        tei.PutExtra("param_organization_id", _organization.Id);
                        tei.PutExtra("param_transaction_id", item.UniqueidStr);
                        ParentFragment.StartActivityForResult(tei, 32);
                    }
                    // add as receipt
                    else if (e2.Item.ItemId == Resource.Id.item_create_expense)
                    {
                        // Creates a new receipt expense with no report, linked to this card
                        // transaction through its id.
                        AddExpense(null, core.BL.VerificationType.RECEIPT, item.UniqueidStr);
                    }

                });
            }
            else if (item.ItemType == (int)core.BL.FeedItem.FeedItemType.WEB && !string.IsNullOrEmpty(item.Url))
            {
                // Web feed items with a URL open in a web view started directly on this fragment,
                // without a result callback.
                Helpers.CreateGAEvent(_app.GATracker, "Overview", "ButtonPressed", "News");
                Intent i = new Intent(Activity, typeof (WebViewActivity));
                i.PutExtra("expense_preview_url", FeedLinkWithAuthToken(item.Url));
                StartActivity(i);
            }
            else
            {
                // Rows with an id build an API URL from the current target's base URL plus
                // "notifications/" or "offers/" and the id, then add the auth token. Receipts go
                // through LoadReceipt instead of the web view.
                if (!string.IsNullOrEmpty(item.UniqueidStr))
                {
                    var startActivity = true;
                    Intent i = new Intent(Activity, typeof(WebViewActivity));
                    var t = (core.BL.FeedItem.FeedItemType)(item.ItemType);
                    switch (t)
                    {
                        case core.BL.FeedItem.FeedItemType.NOTIFICATION:
                            Helpers.CreateGAEvent(_app.GATracker, "Overview", "ButtonPressed", "Message");
                            i.PutExtra("expense_preview_url", core.Utilities.UriWithAuthToken(core.AppTargetSelector.Instance.CurrentTarget.BaseAPIURL + "notifications/" + item.UniqueidStr));
                            break;
                        case core.BL.FeedItem.FeedItemType.OFFER:
                            Helpers.CreateGAEvent(_app.GATracker, "Overview", "ButtonPressed", "Offer");
                            i.PutExtra("expense_preview_url", core.Utilities.UriWithAuthToken(core.AppTargetSelector.Instance.CurrentTarget.BaseAPIURL + "offers/" + item.UniqueidStr));
                            break;
                        case core.BL.FeedItem.FeedItemType.RECEIPT:
                            Helpers.CreateGAEvent(_app.GATracker, "Overview", "ButtonPressed", "Receipt");
                            startActivity = false;
                            LoadReceipt(item.UniqueidStr);
                            break;
                    }
                    if (startActivity)
                    {
                        ParentFragment.StartActivityForResult(i, 19);
                    }
                }
                else
                {
                    // Rows without an id send the local fragment-change broadcast. The receipt and
                    // notification cases send the same intent with no extras.
                    var t = (core.BL.FeedItem.FeedItemType)(item.ItemType);
                    switch (t)
                    {
                        case core.BL.FeedItem.FeedItemType.RECEIPT:
                            com.torrolix.mobile.core.Utilities.WriteLine("Start receipt box");
                            Intent i = new Intent("TorrolixFragmentChangeBroadcast");
                            LocalBroadcastManager.GetInstance(Activity).SendBroadcast(i);
                            break;
                        case core.BL.FeedItem.FeedItemType.NOTIFICATION:
                            com.torrolix.mobile.core.Utilities.WriteLine("Start message activity");
                            i = new Intent("TorrolixFragmentChangeBroadcast");
                            LocalBroadcastManager.GetInstance(Activity).SendBroadcast(i);
                            break;
                    }
                }
            }
        }
		/// <summary>
		/// Returns the link with the auth token added when the link is not a valid absolute URI, or
		/// when its scheme and host match the API base URL, compared case-insensitively. An
		/// absolute link to any other host is returned unchanged, so the token is not sent there.
		/// </summary>
		private static string FeedLinkWithAuthToken(string link)
		{
			Uri target;
			if (!Uri.TryCreate(link, UriKind.Absolute, out target))
			{
				return core.Utilities.UriWithAuthToken(link);
			}
			Uri api;
			if (Uri.TryCreate(core.AppTargetSelector.Instance.CurrentTarget.BaseAPIURL, UriKind.Absolute, out api)
				&& Uri.Compare(target, api, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0)
			{
				return core.Utilities.UriWithAuthToken(link);
			}
			return link;
		}
		/// <summary>
		/// Shows the loading dialog and uses the locally stored receipt if there is one. Otherwise
		/// it fetches the receipt remotely, stores it locally and re-reads it by its Id. Any
		/// exception in the remote path dismisses the dialog and nothing is opened.
		/// </summary>
		async void LoadReceipt(string id)
		{
            com.torrolix.mobile.core.Utilities.WriteLine("Loading receipt with id: {0}", id);
            bool failed = false;
            _progressBarLoadingReceipt.Show ();
            var receipt = com.torrolix.mobile.core.CoreFacade.Instance.GetReceipt (id);
            if (receipt == null)
            {
                try
                {
                    receipt = await com.torrolix.mobile.core.CoreFacade.Instance.GetRemoteReceipt(id);
                    core.CoreFacade.Instance.AddReceipt(receipt, false);
                    receipt = com.torrolix.mobile.core.CoreFacade.Instance.GetReceipt(receipt.Id);

                } catch (Exception)
                {
                    failed = true;
                    _progressBarLoadingReceipt.Dismiss();
                }
            }
            if (!failed)
            {
                _progressBarLoadingReceipt.Dismiss ();
                // Opening a pending receipt lowers the person's new-receipt count by one and saves
                // the person, before the receipt opens read-only with request code 2.
                if (receipt.Status == core.BL.StatusType.PENDING)
                {
                    core.CoreFacade.Instance.Person.NewReceiptCount--;
                    core.CoreFacade.Instance.UpdatePerson();
                }
                Intent imgIntent = new Intent (Activity, typeof (ReceiptActivity));
                imgIntent.PutExtra ("param_receipt_id", receipt.Identifier);
                imgIntent.PutExtra ("param_readonly", true);
                ParentFragment.StartActivityForResult (imgIntent, 2);
			}
		}

		/// <summary>
		/// Every returning activity resets the application's feeds and starts a sync, whatever the
		/// request or result code.
		/// </summary>
		public override void OnActivityResult (int requestCode, int resultCode, Intent data)
		{
			_app.ResetFeeds ();
			core.CoreFacade.Instance.Sync(512, true);
			base.OnActivityResult (requestCode, resultCode, data);
		}
		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			// Inflates without a parent, so the returned view becomes the ListFragment's root. The
			// list header from the shared layout is hidden here.
			_baseView = inflater.Inflate(Resource.Layout.feedsfragment_layout, null);
			TextView header = _baseView.FindViewById<TextView>(Resource.Id.expenselist_contentheader);
			header.Visibility = Android.Views.ViewStates.Gone;
			return _baseView;
		}

		/// <summary>
		/// Acts only on report rows. It works out which expense kinds the organization's expense
		/// management service offers and shows the add menu for the report the row carries.
		/// </summary>
		public void OnClick (View v)
		{

			var tag = v.Tag as ViewTag;
			if (tag != null && tag.Type == ViewTag.TagType.ACTIVITY_FEEDITEM)
			{
				bool hasMileage = false;
				bool hasAllowance = false;
				bool hasExpense = false;
				bool hasFtg = false;
				bool hasDeviation = false;
				var report = tag.Tag as core.BL.ExpenseReport;
				core.BL.Service service = null;
				var mileageCategories = new List<core.BL.ExpenseCategory>();
				var allowanceCategories = new List<core.BL.ExpenseCategory>();
				var expenseCategories = new List<core.BL.ExpenseCategory>();
				var ftgCategories = new List<core.BL.ExpenseCategory>();
				var org = _organization;
				if (org != null)
				{
					// Each flag is true only when the service has at least one category of that
					// kind. Without an organization or a service, every flag stays false and the
					// lists stay empty.
					service = org.Services.FirstOrDefault(s => s.ClassType == core.BL.Service.ServiceType.EXPENSE_MANAGEMENT_SERVICE);
					if (service != null)
					{
						mileageCategories = service.Categories.Where(c => c.CategoryType == core.BL.ExpenseCategoryType.MILEAGE).ToList();
						if (mileageCategories != null && mileageCategories.Count > 0)
						{
							hasMileage = true;
						}
						allowanceCategories = service.Categories.Where(c => c.CategoryType == core.BL.ExpenseCategoryType.SUBSISTENCE_ALLOWANCE).ToList();
						if (allowanceCategories != null && allowanceCategories.Count > 0)
						{
							if (allowanceCategories != null && allowanceCategories.Count > 0)
							{
								hasAllowance = true;
							}
						}
						expenseCategories = service.Categories.Where(c => c.CategoryType == core.BL.ExpenseCategoryType.OTHER 
																|| c.CategoryType == core.BL.ExpenseCategoryType.OTHER).ToList();
						if (expenseCategories != null && expenseCategories.Count > 0)
						{
							hasExpense = true;
						}
						ftgCategories = service.Categories.Where(c => c.CategoryType == core.BL.ExpenseCategoryType.FOOD_BENEFIT).ToList();
						if (ftgCategories != null && ftgCategories.Count > 0)
						{
							hasFtg = true;
						}
					}
				}

				var showAdvanced = false;

				var paramAccountingTypeString = string.Empty;
				if(_organization != null)
				{
					paramAccountingTypeString = _organization.Name;
				}

				// The menu handler captures the report and the category lists, and catches and
				// logs any exception thrown while launching.
				Helpers.SetupFABMenu(Activity, v, _organization, false, 
					hasMileage, hasAllowance, hasExpense, hasFtg, hasDeviation, showAdvanced, false, paramAccountingTypeString, (object sender, PopupMenu.MenuItemClickEventArgs e) => 
					{
						try
						{
							if (e.Item.ItemId == Resource.Id.item_expense)
							{
								AddExpense(report, core.BL.VerificationType.RECEIPT);
							}
							else if (e.Item.ItemId == Resource.Id.item_mileage)
							{
								// With several mileage categories, the user picks one in the
								// category list. With a single category, its fleet management flag
								// decides between the trips screen and the mileage screen.
								if (mileageCategories.Count > 1)
								{
									AddExpense(report, core.BL.VerificationType.CAR_SPECIFICATION);
								}
								else
								{
									if (mileageCategories[0].HasFleetManagement)
									{
										Intent i = new Intent(Activity, typeof (FleetManagementTripsActivity));
										i.PutExtra("param_organization_id", _organization.Id);
										i.PutExtra("param_account_id", mileageCategories[0].AccountingNumberId);
										i.PutExtra("param_tax_account_number_selected", service.TaxAccountingNumberId);
										i.PutExtra("param_category_id", mileageCategories[0].Id);
										i.PutExtra("param_disable_expensereport_change", true);
										i.PutExtra("param_disable_organization_change", true);
										// The report is handed to the launched screen through the
										// shared application object, not through the intent. The
										// trips screen is started on this fragment with request
										// code 31.
										Application.TheApplication.ExpenseReport = report;
										StartActivityForResult(i, 31);

									} else {
										Intent i = new Intent(Activity, typeof (MileageActivity));
										i.PutExtra ("param_organization_id", _organization.Id);
										i.PutExtra ("param_account_id", mileageCategories[0].AccountingNumberId);
										i.PutExtra ("param_tax_account_number_selected", service.TaxAccountingNumberId);
										i.PutExtra ("param_category_id", mileageCategories[0].Id);
										i.PutExtra("param_disable_expensereport_change", true);
										i.PutExtra("param_disable_organization_change", true);
										Application.TheApplication.ExpenseReport = report;
										ParentFragment.StartActivityForResult (i, 26);
									}

								}
							}
							else if (e.Item.ItemId == Resource.Id.item_expensereport)
							{
								Intent i = new Intent(Activity, typeof (ExpenseActivityContentActivity));
								i.PutExtra ("param_new_expense", true);
								i.PutExtra ("param_organization_id", _organization.Id);
								Application.TheApplication.ExpenseReport = report;
								ParentFragment.StartActivityForResult (i, 9);
							}
							else if (e.Item.ItemId == Resource.Id.item_mealallowance)
							{
								// The same choice is made for allowances. Several categories open
								// the chooser, and a single category opens the domestic or
								// international allowance screen according to its Domestic flag,
								// with request code 30.
								if (allowanceCategories.Count > 1)
								{
									AddExpense(report, core.BL.VerificationType.SUBSISTENCE_ALLOWANCE);
								} else 
								{
									if (allowanceCategories[0].Domestic)
									{
										Intent i = new Intent(Activity, typeof (SubsistenceAllowanceActivity));
										i.PutExtra ("param_organization_id", _organization.Id);
										i.PutExtra ("param_account_id", allowanceCategories[0].AccountingNumberId);
										i.PutExtra ("param_tax_account_number_selected", service.TaxAccountingNumberId);
										i.PutExtra ("param_category_id", allowanceCategories[0].Id);
										i.PutExtra("param_disable_expensereport_change", true);
										i.PutExtra("param_disable_organization_change", true);
										i.PutExtra("param_readonly", false);
										Application.TheApplication.ExpenseReport = report;
										StartActivityForResult(i, 30);
									}
									else
									{
										Intent i = new Intent(Activity, typeof (SubsistenceAllowanceInternationalActivity));
										i.PutExtra ("param_organization_id", _organization.Id);
										i.PutExtra ("param_account_id", allowanceCategories[0].AccountingNumberId);
										i.PutExtra ("param_tax_account_number_selected", service.TaxAccountingNumberId);
										i.PutExtra ("param_category_id", allowanceCategories[0].Id);
										i.PutExtra("param_disable_expensereport_change", true);
										i.PutExtra("param_disable_organization_change", true);
										i.PutExtra("param_readonly", false);
										Application.TheApplication.ExpenseReport = report;
										ParentFragment.StartActivityForResult(i, 30);
									}
								}
							}
							else if (e.Item.ItemId == Resource.Id.item_foodbenefit)
							{
								// A new food benefit opens a web form whose URL carries "id=new",
								// the organization id and the organization's food benefit category
								// id.
								var ftgCategory = _organization.GetExpenseCategory(core.BL.ExpenseCategoryType.FOOD_BENEFIT);
								Intent i = new Intent (this.Activity, typeof (WebViewActivity));
								i.PutExtra ("expense_preview_url", core.Utilities.UriWithAuthToken (com.torrolix.mobile.core.Constants.FOOD_BENEFIT_URL+"?id=new&organizationId="+_organization.Id+"&categoryId="+ftgCategory.Id));
								i.PutExtra ("param_webview_use_cache", false);
								i.PutExtra ("param_webview_title", resources.StringResourceAccessor.GetString("NEW_FOOD_BENEFIT"));
								StartActivity (i);
							}
						} catch (Exception ex)
						{
							com.torrolix.mobile.core.Utilities.WriteLine("Exception: {0} - {1}", ex.Message, ex.StackTrace);
						}
					});
			}
		}
		/// <summary>
		/// Hands the report to the next screen through the shared application object, then launches
		/// with request code 25. A receipt opens a new editable receipt. Other verification types
		/// open the category list only when the organization uses expense categories. A non-empty
		/// transaction id is passed along so the new expense is linked to that card transaction.
		/// </summary>
		void AddExpense(core.BL.ExpenseReport report, core.BL.VerificationType verType = core.BL.VerificationType.NONE, string transactionId = null)
		{
			if (_organization == null)
			{
				return;
			}
			Application.TheApplication.ExpenseReport = report;
			var requestCode = 25;
			var organizationExpenseCategories = _organization.UsesExpenseCategories;
			Intent intent = null;
			if (verType == core.BL.VerificationType.RECEIPT)
			{
				intent = new Intent (Activity, typeof (ReceiptActivity));
				intent.PutExtra("param_receipt_new", true);
				intent.PutExtra("param_readonly", false);
			}
			else if (verType != core.BL.VerificationType.NONE)
			{
				if (organizationExpenseCategories)
				{
					intent = new Intent(Activity, typeof (ExpenseCategoryListActivity));
					intent.PutExtra ("param_verification_type", (int)verType);
				}
			}
			if (!string.IsNullOrEmpty (transactionId))
			{
				intent.PutExtra ("param_transaction_id", transactionId);
			}
			intent.PutExtra ("param_disable_organization_change", true);
			intent.PutExtra ("param_disable_expensereport_change", true);
			intent.PutExtra ("param_organization_id", _organization.Id);
			StartActivityForResult (intent, requestCode);
		}
		/// <summary>
		/// Each Show method checks _expenseActivityStarted first, so only one editor opens until
		/// OnResume clears it. Each sets the shared report from the record's report id and clears
		/// the shared receipt before launching.
		/// </summary>
		private async void ShowCarSpecification(core.BL.ExpenseRecord record)
		{
			if (_expenseActivityStarted)
			{
				return;
			}
			_expenseActivityStarted = true;

			Intent imageIntent = new Intent(ParentFragment.Activity, 
                typeof(MileageActivity));

			var report = core.CoreFacade.Instance.GetExpenseReport (record.ExpenseReportId);
			imageIntent.PutExtra("param_expense_record_id", record.Id);
			imageIntent.PutExtra("param_organization_id", _organization.Id);
			imageIntent.PutExtra("param_stay_readonly", false);
			Application.TheApplication.Receipt = null;
			Application.TheApplication.ExpenseReport = report;
			ParentFragment.StartActivityForResult(imageIntent, 26);
		}
		/// <summary>
		/// The domestic flag comes from OnListItemClick and picks between the two allowance
		/// screens. Both use request code 30.
		/// </summary>
		private async void ShowTravelExpense(core.BL.ExpenseRecord record, bool domestic)
		{
			if (_expenseActivityStarted)
			{
				return;
			}
			_expenseActivityStarted = true;

			var report = core.CoreFacade.Instance.GetExpenseReport (record.ExpenseReportId);
			Intent i;
			if (domestic)
			{
				i = new Intent(ParentFragment.Activity, typeof(SubsistenceAllowanceActivity));
			}
			else
			{
				i = new Intent(ParentFragment.Activity, typeof(SubsistenceAllowanceInternationalActivity));
			}

			i.PutExtra("param_expense_record_id", record.Id);
			i.PutExtra("param_organization_id", _organization.Id);
			i.PutExtra("param_stay_readonly", false);

			Application.TheApplication.Receipt = null;
			Application.TheApplication.ExpenseReport = report;
			ParentFragment.StartActivityForResult(i, 30);
		}
		/// <summary>
		/// Opens the record in the editable receipt screen with request code 2, the same code
		/// LoadReceipt uses for the read-only view.
		/// </summary>
		private async void ShowReceiptExpense(core.BL.ExpenseRecord record)
		{
			if (_expenseActivityStarted)
			{
				return;
			}
			_expenseActivityStarted = true;
			var report = core.CoreFacade.Instance.GetExpenseReport (record.ExpenseReportId);
			Intent imgIntent = new Intent(ParentFragment.Activity, typeof(ReceiptActivity));
			imgIntent.PutExtra("param_expense_record_id", record.Id);
			imgIntent.PutExtra("param_organization_id", _organization.Id);
			imgIntent.PutExtra("param_stay_readonly", false);
			Application.TheApplication.Receipt = null;
			Application.TheApplication.ExpenseReport = report;
			ParentFragment.StartActivityForResult (imgIntent, 2);
		}
		/// <summary>
		/// Food benefit records are edited in a web form addressed by the record id and
		/// organization id. The form is started without a result callback and does not touch the
		/// shared report or receipt.
		/// </summary>
		private async void ShowFoodBenefitSpecification(core.BL.ExpenseRecord record)
		{
			if (_expenseActivityStarted)
			{
				return;
			}
			_expenseActivityStarted = true;
			Intent i = new Intent (this.Activity, typeof (WebViewActivity));
			i.PutExtra ("expense_preview_url", core.Utilities.UriWithAuthToken (com.torrolix.mobile.core.Constants.FOOD_BENEFIT_URL+"?id="+record.Id+"&organizationId="+_organization.Id));
			i.PutExtra ("param_webview_use_cache", false);
			i.PutExtra ("param_webview_title", resources.StringResourceAccessor.GetString("EDIT_FOOD_BENEFIT"));
			ParentFragment.StartActivity (i);
		}

		/// <summary>
		/// Fuel benefit records open their own editor with request code 40.
		/// </summary>
		private async void ShowFuelBenefitsSpecification(core.BL.ExpenseRecord record)
		{
			if (_expenseActivityStarted)
			{
				return;
			}
			_expenseActivityStarted = true;


			var report = core.CoreFacade.Instance.GetExpenseReport(record.ExpenseReportId);
			Intent d = new Intent(ParentFragment.Activity, typeof (FuelBenefitsActivity));
			d.PutExtra("param_expense_record_id", record.Id);
			d.PutExtra("param_organization_id", _organization.Id);
			d.PutExtra("param_stay_readonly", false);
			Application.TheApplication.Receipt = null;
			Application.TheApplication.ExpenseReport = report;
			ParentFragment.StartActivityForResult(d, 40);
		}
	}
}
