/*
 * Supplies fragment pages to Android view pagers: the abstract PageAdapter holds an organization,
 * feed-loading flags and per-page icons, NewsFeedAdapter shows one page per feed of an
 * organization, and OrganizationsAdapter shows one header page per organization.
 * NewsFeedAdapter.LoadFeeds must finish before any feed page appears, because Count stays 0 until
 * then. It reads feeds from the application cache or the backend on a worker task and, for most
 * organizations, puts a built expense feed first. It then copies the new lists into the adapter's
 * fields and calls NotifyDataSetChanged. The loading flag is static, so a load in progress in one
 * adapter blocks loads in every other PageAdapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.Support.V4.App;
using Android.Support.V7.App;
using Android.Views;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using Android.OS;
using Android.Util;
using DK.Ostebaronen.Droid.ViewPagerIndicator.Interfaces;
using Java.Lang;
using Android.Support.V4.View;
using Android.Graphics.Drawables;
using Android.Graphics;
using Android.Animation;
using System.Threading.Tasks;
using Android.Content;
using com.torrolix.mobile.resources;
using Java.Util;

namespace com.torrolix.mobile.droid
{
	/// <summary>
	/// Base for pager adapters that show an organization's feeds; subclasses supply the page icons
	/// and the asynchronous load.
	/// </summary>
	public abstract class PageAdapter : FragmentStatePagerAdapter, IIconPageAdapter
	{
		protected Organization _organization;
		protected bool _feedsLoaded;
		/// <summary>
		/// Static, so this flag is shared by every PageAdapter instance of any subclass rather than
		/// kept per adapter.
		/// </summary>
		protected static bool _isLoadingFeeds;

		public PageAdapter (FragmentManager fragMgr) : base(fragMgr) {}

		public Organization Organization {
			get { return _organization; }
			set {
				_organization = value;
			}
		}

		public bool FeedsLoaded {
			get { return _feedsLoaded; }
			set { _feedsLoaded = value; }
		}

		public bool IsLoadingFeeds {
			get{ return _isLoadingFeeds; }
			set{ _isLoadingFeeds = value; }
		}

		public abstract int GetIconResId (int index);

		public abstract Android.Graphics.Drawables.Drawable GetIcon (int index);

		/// <summary>
		/// Returns true only when the load completed and the adapter's data was replaced.
		/// </summary>
		public abstract Task<bool> LoadFeeds();
	
	}

	/// <summary>
	/// Turns an organization's feeds into pager pages. Each entry in _feedItems is the item list of
	/// one page, with that page's icon and title at the same index in _feedIcons and _feedTitles.
	/// </summary>
	public class NewsFeedAdapter : PageAdapter
	{
		protected IList<Feed> _feeds;
		protected IList<Drawable> _feedIcons = new List<Drawable>();
		protected IList<string> _feedTitles = new List<string>();
		protected IList<IList<FeedItem>> _feedItems = new List<IList<FeedItem>>();
		protected bool _isLoaded;
		protected HomePageFragment _parent;
		protected Android.Views.IWindowManager _wm;
		protected int _pagerIndex;
		protected static object _locker = new object();

		/// <summary>
		/// Fixed ids stored in Feed.Id or FeedItem.Id to mark the built expense feed, its headers
		/// and the kind of record each item stands for. They are compared by value, as in the
		/// removal of an earlier expense feed below.
		/// </summary>
		public const string ActivityFeedId = "20261179-fe59-4043-a8ad-e79355d11760";
		public const string ActivityFeedItemId = "92198854-dd25-47f7-b7ef-c6b8e2697604";
		public const string NewActivityFeedItemId = "33f8520b-659c-4fcc-8a51-c0878e9b60f7";
		public const string OngoingExpenseId = "ab7d7981-d812-4767-83e0-ee687a4a4848";
		public const string OngoingExpenseHeaderId = "0177c797-ec8a-42e8-9dfb-53055cd22e4a";
		public const string CardTransactionId = "7ef48e8c-d180-4082-b3a9-11b83001c8f4";

		protected IList<ExpenseReport> _expenseReports;
		protected List<ExpenseRecord> _expenseRecords;
		protected IList<CardTransaction> _cardTransactions;

		public NewsFeedAdapter (FragmentManager fragMgr, Organization org, int pagerIndex, HomePageFragment parent) : base(fragMgr)
		{
			_pagerIndex = pagerIndex;
			_organization = org;
			_parent = parent;
			// The parent fragment must already be attached here, since its Activity is
			// dereferenced.
			_wm = (_parent.Activity as Android.App.Activity).WindowManager;
		}

		public IList<IList<FeedItem>> FeedItems {
			get { return _feedItems; }
		}

		public override Java.Lang.Object InstantiateItem (ViewGroup container, int position)
		{
			return base.InstantiateItem (container, position);
		}

		public override IParcelable SaveState ()
		{
			return base.SaveState ();
		}

		public override void RestoreState (IParcelable state, Java.Lang.ClassLoader loader)
		{
			base.RestoreState (state, loader);
		}

		/// <summary>
		/// Returns false at once, still notifying the parent, when there is no organization or a
		/// load is already running. Otherwise it builds new lists locally and copies them into the
		/// fields only after the worker task ends, so Count and GetItem never see half-built lists.
		/// On an exception it sets _isLoaded and shows an error alert on the UI thread.
		/// </summary>
		public override async Task<bool> LoadFeeds ()
		{
			bool ret = false;

			// Completed inside the worker lambda, so awaiting it after Task.Run yields the value
			// the lambda set.
			var tcs = new TaskCompletionSource<bool> ();

			if (this._organization == null || IsLoadingFeeds) {
				_parent.NotifyChange(this);
				tcs.SetResult(false);
				return await tcs.Task;
			}

			var feedItemsNew = new List<IList<FeedItem>> ();
			var feedIconsNew = new List<Drawable> ();
			var feedTitlesNew = new List<string> ();

			// Set before the first await, so a second call arriving meanwhile takes the early
			// return above.
			IsLoadingFeeds = true;
			try {
				_parent.ShowFeedProgressBar (true);
				await Task.Run (async () => {
					// Cached feeds for the organization are reused. Only on a cache miss are feeds
					// fetched, and they are stored back only if non-null.
					if(_parent.Application.TryGetFeeds(_organization.Id, out _feeds) == false) {

            // Check if it is the personal organization - loading the personal news feed items is custom made
            if (_organization.Id == "5707ad0c-c9e2-454e-a8d5-3ebb71fd4a8a") {
              // Wraps the returned items in a single feed named Overview; a failure here is only
              // logged.
              try {
                var r = await CoreFacade.Instance.GetPersonalFeedItems();
                Utilities.WriteLine("Got {0} personal feed items", r.Count());

                _feeds = new List<Feed>();
                Feed f = new Feed ();
                f.Items = r.ToList();
                f.Name = "Overview";
                _feeds.Add (f);
              }
              catch (System.Exception ex) {
                Utilities.WriteLine("Exception: {0}", ex.Message);
              }
            }
            else {
              // Fetch news feed items from the backend
              try {
                // Any backend failure is silently ignored here.
                var r = await CoreFacade.Instance.GetFeeds(_organization.Id);
                _feeds = r;
              }
              catch {}
            }

            if (_feeds != null) {
              _parent.Application.AddOrUpdateFeeds(_organization.Id, _feeds);
            }
					} else {
						Utilities.WriteLine ("Using cached FEEDS for {0}", _organization.Name);
					}
					// For every organization except the fixed id, expense reports, unused expense
					// records and card transactions are gathered into one feed that is inserted at
					// index 0.
					if(_organization.Id != "5707ad0c-c9e2-454e-a8d5-3ebb71fd4a8a") {

						try {
							_expenseReports = CoreFacade.Instance.GetOngoingExpenseReports(_organization.Id);
						} catch(System.Exception e) {
							Utilities.WriteLine("Error in GetOngoingExpenseReports: {0}", e.Message);
						}
							
						try {
							// Newest verification date first; records with no verification have a
							// null key and sort last.
							_expenseRecords = CoreFacade.Instance.GetUnusedExpenseRecordsByOrganization(_organization.Id).OrderByDescending(f => f.Verification?.Date).ToList();
							Utilities.WriteLine ("Found " + ((_expenseRecords != null) ? _expenseRecords.Count : 0) + " unused exp. records");
						} catch(System.Exception e) {
							Utilities.WriteLine("Error in GetUnusedExpenseRecordsByOrganization: {0}", e.Message);
						}

						_cardTransactions = CoreFacade.Instance.GetCardTransactions(_organization.Id);

						if (_feeds == null) {
							_feeds = new List<Feed> ();
						}

						var af = _feeds.FirstOrDefault (f => f.Id == ActivityFeedId);
						if (af != null) {
							_feeds.Remove (af);
						}
						var f2 = _feeds.FirstOrDefault (f => f.Id == "todos");
						if (f2 != null) {
							_feeds.Remove (f2);
						}


						// Item order in the built feed: a header, one item per ongoing report, a
						// second header, one item per unused record, then one item per card
						// transaction.
						var feedItems = new List<FeedItem> ();
						FeedItem fi = new FeedItem ();
						fi = new FeedItem ();
						fi.Id = OngoingExpenseHeaderId;
						fi.Title = StringResourceAccessor.GetString ("ONGOING_ACTIVITIES");
						feedItems.Add (fi);

						foreach (var r in _expenseReports) {
							Utilities.WriteLine ("Got report {0} - {1}", r.Id, r.Status);
							fi = new FeedItem ();
							fi.Id = ActivityFeedItemId;
							fi.Title = r.Name;
							fi.Date = r.DateCreated;
							fi.ObjectId = r.Id;
							string desc;
							int totalCount = CoreFacade.Instance.GetExpenseRecordCountByExpenseReport(r.Id);
							int completedCount = CoreFacade.Instance.GetExpenseRecordMarkedCompletedCountByExpenseReport(r.Id);
							// Picking the description, e.g. a report with no ReportStatus, IsFtg
							// set, 5 records and 3 completed: 5-3=2 is non-zero, so the
							// EXPENSE_IS_MARKED_COMPLETED format gets 5 and 2. With all 5
							// completed, the text is 5 plus the EXPENSES string. In the other
							// branches, the singular EXPENSE string is used when the count is 1 or
							// less.
							if (!string.IsNullOrEmpty(r.ReportStatus)) {

								// If report has status set, show it
								// Show different status message when report status is REJECTED and there are still expenses without issues
								if (r.HasRejectedExpenseRecords && r.Status == StatusType.REJECTED) {
									desc = string.Format ("{0} - {1} {2}", StringResourceAccessor.GetString("REPORT_STATUS_REJECTED"), totalCount.ToString (), totalCount > 1 ? StringResourceAccessor.GetString ("EXPENSES") : StringResourceAccessor.GetString("EXPENSE"));
								} else {
									desc = string.Format ("{0} - {1} {2}", r.ReportStatus, totalCount.ToString (), totalCount > 1 ? StringResourceAccessor.GetString ("EXPENSES") : StringResourceAccessor.GetString("EXPENSE"));
								}
							} else if (r.IsFtg) {

								// Fetched to generate workflow, check how many expenses are left before the report can be completed and submitted
								if (totalCount - completedCount != 0) {
									desc = string.Format(StringResourceAccessor.GetString("EXPENSE_IS_MARKED_COMPLETED"), totalCount, totalCount-completedCount);
								} else {
									desc = string.Format ("{0} {1}", totalCount, StringResourceAccessor.GetString ("EXPENSES"));
								}
							} else {

								// Count how many expense records are attached to the open report
								desc = string.Format ("{0} {1}", totalCount.ToString (), totalCount > 1 ? StringResourceAccessor.GetString ("EXPENSES") : StringResourceAccessor.GetString("EXPENSE"));
							}
							fi.Description = desc;
							var tagObj = new FeedItemTag () {
								IsChanged = r.IsChanged,
								Identifier = r.Identifier,
								Tag = r
							};
							fi.Tag = tagObj;

							// Only reports with IsFtg carry a bank icon URL in their tag.
							if (r.IsFtg) {
								tagObj.IconUrl = r.BankIconUrl;
							}

							feedTitlesNew.Add (fi.Title);
							feedItems.Add (fi);
						}

						fi = new FeedItem ();
						fi.Id = OngoingExpenseHeaderId;
						fi.Title = StringResourceAccessor.GetString("ONGOING_EXPENSES");
						feedItems.Add (fi);

						bool usesExpCategories = _organization.UsesExpenseCategories;

						// Each record is built in its own try. A bad record, such as one whose
						// verification date is null so that .Value throws, is logged and skipped
						// without ending the loop.
						foreach (var ex in _expenseRecords) {
							try {
								fi = new FeedItem ();

								var expCategory = ex.GetExpenseCategory (_organization);
								if (expCategory != null) {
									fi.Image = (Helpers.IsDarkMode () ? expCategory.InvertedIconUrl : expCategory.IconUrl);
								}

								fi.Id = OngoingExpenseId;
								fi.ObjectId = ex.Id;
								fi.Title = ex.Verification.AmountFormatted;
								fi.Description = ex.Verification.Description;
								fi.Date = ex.Verification.Date.Value;
								// When the organization uses expense categories, a record with no
								// category gets a red title and the CATEGORY_MISSING text.
								// Otherwise the title is gray with no extra text.
								Color titleColor = ((usesExpCategories && string.IsNullOrEmpty (ex.CategoryId)) ? Android.Graphics.Color.Red : Android.Graphics.Color.Gray);
								string titleExtra = (usesExpCategories && string.IsNullOrEmpty (ex.CategoryId)) ? StringResourceAccessor.GetString ("CATEGORY_MISSING") : "";
								var tagObj = new FeedItemTag () {
									IsChanged = ex.IsChanged,
									Identifier = ex.Identifier,
									Record = ex,
									TitleColor = titleColor,
									TitleExtra = titleExtra,
                  Type = ex.Verification.ClassType
								};
								
								fi.Tag = tagObj;

								feedTitlesNew.Add (fi.Title);
								feedItems.Add (fi);
							} catch (System.Exception e) {
								Utilities.WriteLine ("Failed: {0}", e.Message);
							}
						}

						foreach (var ct in _cardTransactions) {
							fi = new FeedItem ();
							fi.Id = CardTransactionId;
							fi.ObjectId = ct.Id;
							fi.Title = ct.AmountFormatted;
							fi.Description = ct.Description;
							// A missing creation date becomes DateTime.MinValue.
							fi.Date = ct.DateCreated ?? DateTime.MinValue;
							fi.Image = ct.IconUrl;
							fi.Tag = new FeedItemTag () { IsChanged = ct.IsChanged, Identifier = ct.Identifier };
							feedTitlesNew.Add (fi.Title);
							feedItems.Add (fi);
						}

						var unusedExpRecordsFeed = new Feed ();
						unusedExpRecordsFeed.Name = StringResourceAccessor.GetString ("ACTION_MY_EXPENSES");
						unusedExpRecordsFeed.Items = feedItems;
						unusedExpRecordsFeed.Id = ActivityFeedId;
						_feeds.Insert (0, unusedExpRecordsFeed);
					}
					// Icons and titles are rebuilt here from nothing, one per feed, so the three
					// new lists line up index by index.
					feedIconsNew.Clear ();
					feedTitlesNew.Clear ();

					if (_feeds != null) {
						// Icon edge length in pixels: half of TabPageHeight, converted from dp for
						// the activity's display.
						int size = (int)ScreenMetrics.DpToPixels (HomePageFragment.TabPageHeight / 2, _parent.Activity);
						foreach (var feed in _feeds) {
							if (feed.Icon != null) {
								// A feed with an icon URL gets its downloaded bitmap scaled to
								// size by size. The expense feed uses the app's activity picture.
								// Any other feed gets a null entry so the indexes stay aligned.
								Drawable bmp = new BitmapDrawable (await Helpers.BeginDownloadingImageAsync (feed.Icon, true, size, size));
								bmp = ImageUtils.ScaleDrawable(bmp, size, size);
								feedIconsNew.Add (bmp);
							} else if (feed.Id == ActivityFeedId) {
								feedIconsNew.Add (Application.TheApplication.ActivityFeedItemPicture);
							} else {
								feedIconsNew.Add (null);
							}
							feedTitlesNew.Add (" " + feed.Name);
							feedItemsNew.Add (feed.Items);
						}
					} else {
						// With no feeds at all, one empty page with the activity picture and a
						// blank title is used instead, so Count becomes 1.
						feedIconsNew.Add (Application.TheApplication.ActivityFeedItemPicture);
						feedTitlesNew.Add ("");
						feedItemsNew.Add (new List<FeedItem> ());
						Utilities.WriteLine ("Feeds is null!");
					}
					Utilities.WriteLine ("Done loading feeds ------------------> {0}", _organization.Name);
					tcs.SetResult(true);
				});
				ret = await tcs.Task;
				// The fields are cleared and refilled in place rather than replaced, so the list
				// returned by FeedItems stays the same object.
				_feedItems.Clear ();
				foreach (var item in feedItemsNew) {
					_feedItems.Add (item);
				}
				_feedIcons.Clear ();
				foreach (var icon in feedIconsNew) {
					_feedIcons.Add (icon);
				}
				_feedTitles.Clear ();
				foreach (var title in feedTitlesNew) {
					_feedTitles.Add (title);
				}
				_isLoaded = true;
				_feedsLoaded = true;

				// Tells the pager to rebuild its pages now that Count and the page data have
				// changed.
				NotifyDataSetChanged ();
				_parent.ShowFeedProgressBar (false);
				_parent.NotifyChange (this);

			} catch (System.Exception e) {
				Utilities.WriteLine ("Exception: {0}", e.Message, e.StackTrace);
				_isLoaded = true;
				_parent.NotifyChange (this);
				
				if (_parent.Activity != null) {
					Helpers.SafeRunOnUiThread (_parent.Activity, (() => {
            new Helpers.Alert(StringResourceAccessor.GetString("COULD_NOT_FETCH_NEWS_FEED"), StringResourceAccessor.GetString("ERROR"), _parent.Activity);
					}));
				}
				Utilities.WriteLine ("LoadFeeds exception: {0} ", e.Message);
			}
			// Reached on both success and failure, since the catch does not rethrow.
			IsLoadingFeeds = false;

			return ret;
		}

		public override int GetIconResId (int index)
		{
			// Always returns -1; page icons are supplied as drawables by GetIcon.
			return -1;
		}

		/// <summary>
		/// Returns null before the first load and for any index past the end of the icon list.
		/// </summary>
		public override Drawable GetIcon (int index)
		{
			if (!_isLoaded)
				return null;

			if (_feedIcons.Count > index) {
				return _feedIcons [index];
			} else {
				return null;
			}
		}

		/// <summary>
		/// Zero until a load has finished, so the pager shows no pages before then.
		/// </summary>
		public override int Count {
			get {
				if (!_isLoaded)
					return 0;
				return _feedItems.Count ();
			}
		}

		public override Android.Support.V4.App.Fragment GetItem (int index)
		{
			// Saves the page's items under a key made of the pager index and page index, e.g.
			// "2-0" for the first page of pager 2, before creating that page's fragment.
			Application.TheApplication.SaveFeedItems (_feedItems [index], string.Format ("{0}-{1}", _pagerIndex, index));

			// The boolean argument says whether this organization has the fixed id.
			return FeedsFragment.NewInstance (_feedItems [index], _pagerIndex, index, (_organization.Id == "5707ad0c-c9e2-454e-a8d5-3ebb71fd4a8a"), _organization);
		}

		public override ICharSequence GetPageTitleFormatted (int index)
		{
			// Upper-cases the stored title, including its leading space, and styles it with the
			// activity's assets and the H argument.
			return Helpers.ToSpannableString (_feedTitles [index].ToUpper(), _parent.Activity.Assets, "H");
		}
	}

	/// <summary>
	/// Pager of organization header pages, one per organization in the list, in list order.
	/// </summary>
	public class OrganizationsAdapter : FragmentStatePagerAdapter
	{
		protected IList<Organization> _organizations;

		public OrganizationsAdapter (FragmentManager fragMgr, IList<Organization> orgs) : base(fragMgr)
		{
			_organizations = orgs;
		}

		public IList<Organization> Organizations {
			get { return _organizations; }
			// Assigning a new list does not notify the pager by itself.
			set{ _organizations = value; }
		}

		public override int Count {
			get { return _organizations.Count; }
		}

		public override Android.Support.V4.App.Fragment GetItem (int index)
		{
			return OrganizationHeaderFragment.NewInstance (_organizations [index]);
		}
	}
}
