/*
 * Supplies an AutoCompleteTextView with rows found by a caller-given search function, which may be
 * synchronous or asynchronous. Each read of the Filter property creates a new SearchFilter around
 * whichever function was set. The filter runs the search and stores the matches in the adapter's
 * MatchItems, then calls NotifyDataSetChanged, which can also pop the dropdown open. GetView shows
 * each match's Value and lets an optional callback finish the row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Views;
using Android.Widget;
using com.torrolix.mobile.core;
using com.torrolix.mobile.droid;
using Java.Lang;
using Object = Java.Lang.Object;

namespace com.torrolix.mobile.droid
{
public class SearchViewAdapter : BaseAdapter<SearchItem>, IFilterable
{
    private Activity _context;
    /// <summary>
    /// Current rows. Null until the first search, which Count and the indexer treat as empty.
    /// </summary>
    private SearchItem[] _matchItems;
    private Func<string, Object, List<SearchItem>> _searchFunc;
    private Func<string, Object, Task<List<SearchItem>>> _searchFuncAsync;
    private Object _tag;
    /// <summary>
    /// When true, a null constraint still searches with an empty query, and results open the
    /// dropdown even when it is closed.
    /// </summary>
    private bool _supportEmptyRequests;
    private AutoCompleteTextView _actv;
    private int _layout = Resource.Layout.list_item_externvalue;
    private Func<View, object, bool> _setupViewFunc;

    /// <summary>
    /// Each constructor sets only one of the two functions. The synchronous one wins whenever it is
    /// non-null.
    /// </summary>
    public Filter Filter {
		get {
			if (_searchFunc != null)
				return new SearchFilter (this, _searchFunc, _tag, _context, _supportEmptyRequests);
			else
				return new SearchFilter (this, _searchFuncAsync, _tag, _context, _supportEmptyRequests);
		}
    }

    public override int Count {
        get { return MatchItems == null ? 0 : MatchItems.Length; }
    }

    public SearchItem[] MatchItems {
        get { return _matchItems; }
        set { _matchItems = value; }
    }

    public override SearchItem this[int position] {
        get { return MatchItems == null ? null : MatchItems[position]; }
    }

	public SearchViewAdapter (Activity context, 
		Func<string, Object, List<SearchItem>> searchFunc, 
		Object tag, 
		bool supportEmptyRequests,
		AutoCompleteTextView actv,
		int layout = Resource.Layout.list_item_externvalue,
		Func<View, object, bool> setUpViewFunc = null) 
	{
        _searchFunc = searchFunc;
        _context = context;
        _tag = tag;
		_supportEmptyRequests = supportEmptyRequests;
		_actv = actv;
		_layout = layout;
		_setupViewFunc = setUpViewFunc;
    }
		
	public SearchViewAdapter (Activity context, 
		Func<string, Object, Task<List<SearchItem>>> searchFuncAsync, 
		Object tag, 
		bool supportEmptyRequests,
		AutoCompleteTextView actv,
		int layout = Resource.Layout.list_item_externvalue,
		Func<View, object, bool> setUpViewFunc = null) 
	{
		_searchFuncAsync = searchFuncAsync;
		_context = context;
		_tag = tag;
		_supportEmptyRequests = supportEmptyRequests;
		_actv = actv;
		_layout = layout;
		_setupViewFunc = setUpViewFunc;
	}
	
    /// <summary>
    /// The row position doubles as its id.
    /// </summary>
    public override long GetItemId (int position)
    {
        return position;
    }

    public override View GetView (int position, View convertView, ViewGroup parent)
    {
        View view = convertView;

        SearchItem row = _matchItems [position];

        if (view == null) { // no view to re-use, create new
            view = _context.LayoutInflater.Inflate (_layout, null);
        }

        view.FindViewById<TextView> (Resource.Id.txtName).Text = row.Value;
        // Every row gets the adapter's shared tag, not the match's own Tag.
        view.Tag = _tag;

		// The callback receives the match's Tag. Its bool result is ignored.
		if (_setupViewFunc != null)
			_setupViewFunc (view, row.Tag);

        return view;
    }

    public override void NotifyDataSetChanged ()
    {
        base.NotifyDataSetChanged ();

        // Opens the dropdown only for empty-request adapters that have rows and a closed popup.
        // PostDelayed waits 300 ms before showing it.
        if (_supportEmptyRequests && 
			_matchItems != null && 
			_matchItems.Length > 0 && 
			!_actv.IsPopupShowing)
        {
			_actv.PostDelayed (() => { _actv.ShowDropDown (); }, 300);
        }
    }

	public class SearchFilter : Filter
	{
		private SearchViewAdapter _adapter;
		/// <summary>
		/// Fully qualified, because inside SearchFilter the short name SearchItem means the nested
		/// class below.
		/// </summary>
		private Func<string, Object, List<com.torrolix.mobile.core.SearchItem>> _searchFunc;
		private Func<string, Object, Task<List<com.torrolix.mobile.core.SearchItem>>> _searchFuncAsync;
		private Object _tag;
		private Activity _context;
		private bool _supportEmptyRequests;
		/// <summary>
		/// Hands the sorted matches from PerformFiltering, which Android's Filter runs on a worker
		/// thread, to PublishResults on the UI thread. _hasPendingItems separates a deliberate null
		/// from having nothing to hand over.
		/// </summary>
		private com.torrolix.mobile.core.SearchItem[] _pendingItems;
		private bool _hasPendingItems;

		public SearchFilter (SearchViewAdapter adapter, 
			Func<string, Object, List<com.torrolix.mobile.core.SearchItem>> searchFunc, 
			Object tag, 
			Activity context, 
			bool supportEmptyRequests)
		{
			_searchFunc = searchFunc;
			_adapter = adapter;
			_tag = tag;
			_context = context;
			_supportEmptyRequests = supportEmptyRequests;
		}

		public SearchFilter (SearchViewAdapter adapter, 
			Func<string, Object, Task<List<com.torrolix.mobile.core.SearchItem>>> searchFuncAsync, 
			Object tag, 
			Activity context, 
			bool supportEmptyRequests)
		{
			_searchFuncAsync = searchFuncAsync;
			_adapter = adapter;
			_tag = tag;
			_context = context;
			_supportEmptyRequests = supportEmptyRequests;
		}

		protected override FilterResults PerformFiltering (ICharSequence constraint)
		{
			// With empty requests unsupported, a null constraint queues null so PublishResults
			// clears the rows.
			if (constraint == null && !_supportEmptyRequests) {
				_pendingItems = null;
				_hasPendingItems = true;

				return new FilterResults ();
			}

			FilterResults results = new FilterResults ();
			string query = constraint == null ? "" : constraint.ToString ();

			if (_searchFunc != null) {
				var matches = _searchFunc (query, _tag);

				// Matches are sorted ascending by SortOrder before being queued.
				matches = matches.OrderBy (item => item.SortOrder).ToList ();

				results.Count = matches.Count;
				_pendingItems = matches.ToArray ();
				_hasPendingItems = true;

				// These Java objects copy only Id and Value. PublishResults takes its rows from
				// _pendingItems, not from these values.
				Object[] objectItems = new Object[matches.Count];
				for (int i = 0; i < matches.Count; i++) {
					SearchItem item = new SearchItem { 
						Id = matches [i].Id, 
						Value = matches [i].Value 
					};

					objectItems [i] = item;
				}

				results.Count = objectItems.Length;
				results.Values = objectItems;
			} else {
				// The asynchronous search is not awaited, so the results returned here stay empty.
				// Its matches replace MatchItems later on the UI thread.
				SearchAsync (query);
			}
			
			return results;
		}

		protected async void SearchAsync (string query)
		{
			if (_searchFuncAsync != null) {
				var results = await _searchFuncAsync (query, _tag);
				// A null result leaves the current rows unchanged.
				if (results != null) {
					Helpers.SafeRunOnUiThread (_context, () => {
						_adapter.MatchItems = results.ToArray ();
						_adapter.NotifyDataSetChanged ();
					});
				}
			}
		}

		public void Search (string query)
		{
			// Runs the synchronous function outside the filter cycle. These results are not sorted
			// by SortOrder.
			if (_searchFunc != null) {
				var results = _searchFunc (query, _tag);
				if (results != null) {
					Helpers.SafeRunOnUiThread (_context, () => {
						_adapter.MatchItems = results.ToArray ();
						_adapter.NotifyDataSetChanged ();
					});
				}
			}
		}

		protected override void PublishResults (ICharSequence constraint, FilterResults results)
		{
			// Replaces the rows only when PerformFiltering queued some, including a queued null.
			// The adapter is notified either way.
			if (_hasPendingItems) {
				_adapter.MatchItems = _pendingItems;
				_hasPendingItems = false;
			}
			_adapter.NotifyDataSetChanged ();
		}

		/// <summary>
		/// Derives from Java.Lang.Object so that instances fit in the Object array given to
		/// FilterResults.
		/// </summary>
		public class SearchItem : Object
		{
			private string _id;
			private string _value;

			public string Id {
				get { return _id; }
				set { _id = value; }
			}
			public string Value {
				get { return _value; }
				set { _value = value; }
			}
		}
	}
}
}
