/*
 * Shows a searchable receipt list that loads in pages and returns the picked receipt's Id to the
 * caller as the "param_receipt_id" extra with an Ok result, or returns Canceled. OnCreate loads
 * the first page with an empty query. Typed text restarts a one-second timer whose DoSearch
 * callback replaces the list with results for the latest text, while clearing the text reloads the
 * first page at once. When a scroll comes to rest near the end of the loaded items, DoScroll
 * appends the next page, using the loaded count as the offset. _receipts, _searchCount and
 * _totalCount are shared by all these paths and by the status line.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Content.PM;
using Android.Support.V7.App;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core;
using System.Collections.Generic;
using System.Timers;
using com.torrolix.mobile.resources;
using System;
using Android.Util;
using Android.Support.V7.Widget;
using static Android.Widget.AdapterView;
using SearchView = Android.Widget.SearchView;


namespace com.torrolix.mobile.droid
{
    [Activity(Label = "",  Theme = "@style/SparaKvittot.Theme7.Back", Icon = "@drawable/icon", ScreenOrientation = ScreenOrientation.SensorPortrait)]
    public class ReceiptPickerActivity : AppCompatActivity, AbsListView.IOnScrollListener, AdapterView.IOnItemClickListener
    {
        private SearchView _searchView;
        private ListView _list;
        private TextView _statusView;
        private int _searchCount;
        private int _totalCount;
        private ReceiptPickerAdapter _adapter;
        /// <summary>
        /// Created on the first non-empty query and reused after that; System.Timers.Timer raises
        /// Elapsed off the UI thread, which is why DoSearch marshals every view change through
        /// SafeRunOnUiThread.
        /// </summary>
        private Timer _searchTimer;
        private string _latestSearch;
        /// <summary>
        /// Set while DoScroll is awaited so scroll-state changes in that time neither start a
        /// second page load nor update _scrollState.
        /// </summary>
        private bool _scrolling;
        private int _latestScrollVisibleItem;
        private int _latestScrollVisibleItemCount;
        private int _latestScrollTotalItemCount;
        /// <summary>
        /// State from the previous OnScrollStateChanged call, used to detect the change from moving
        /// to idle.
        /// </summary>
        private ScrollState _scrollState;

        /// <summary>
        /// Set while a timer-driven search is in flight so further ticks return without fetching.
        /// </summary>
        private bool _is_searching;

        private IMenu _menu;
        private Android.App.ProgressDialog _progressDlg;
        
        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.receipt_picker);

            _progressDlg = new Android.App.ProgressDialog(this, Application.TheApplication.ProgressDialogTheme);

            _progressDlg.SetMessage(StringResourceAccessor.GetString("MSG_UPLOADING_DATA"));
            _progressDlg.Indeterminate = true;
            _progressDlg.SetCancelable(false);

            _statusView = FindViewById<TextView>(Resource.Id.receiptstotal);
            _searchView = FindViewById<SearchView>(Resource.Id.searchview);
            _searchView.Focusable = true;
            _searchView.Click += delegate(object sender, EventArgs e) {
                _searchView.Iconified = false;
                
            };
            _searchView.QueryTextChange += async(object sender, SearchView.QueryTextChangeEventArgs e) => 
            {
                try
                {
                    // Non-empty text is debounced rather than searched per keystroke;
                    // _latestSearch always holds the newest text for DoSearch to read.
                    if (e.NewText.Length > 0)
                    {
                        if (_searchTimer == null)
                        {
                            _latestSearch = e.NewText;
                            _searchTimer = new Timer();
                            _searchTimer.Interval = 1000;
                            _searchTimer.Elapsed += new ElapsedEventHandler(DoSearch);
                            _searchTimer.Start();
                        }
                        else if (_searchTimer != null)
                        {
                            _latestSearch = e.NewText;
                            // Stop followed by Start restarts the full interval, so typing at 0 ms
                            // and again at 600 ms searches once, at about 1600 ms, with the second
                            // text.
                            _searchTimer.Stop();
                            _searchTimer.Start();
                        }
                    }
                    else
                    {
                        // An empty query stops any pending debounced search and reloads the
                        // unfiltered first page directly on the UI thread.
                        if (_searchTimer != null)
                        {
                            _searchTimer.Stop();
                        }
                        _latestSearch = "";
                        SetStatusTextSearching();
                        ReceiptList receipts = await CoreFacade.Instance.GetReceipts("", Utilities.ReceiptFetchMoreCount, 0);
                        _receipts = receipts.Receipts;
                        _searchCount = receipts.SearchCount;
                        _totalCount = receipts.TotalCount;
                        _adapter.Items = _receipts;
                        _list.Adapter = _adapter;
                        SetStatusText();
                    }
                }
				catch
				{

				}
        };

            _list = FindViewById<ListView>(Resource.Id.popovertextview);
            _list.SetBackgroundColor(Android.Graphics.Color.White);
            _list.SetOnScrollListener(this);

            _adapter = new ReceiptPickerAdapter(this);

            SetStatusTextSearching();

            // The first page is ReceiptFetchMoreCount items from offset 0 of the unfiltered list.
            ReceiptList receiptList = await CoreFacade.Instance.GetReceipts("", Utilities.ReceiptFetchMoreCount, 0);
            // _receipts and the adapter's Items are given the same list reference here.
            _receipts =_adapter.Items = receiptList.Receipts;
            _searchCount = receiptList.SearchCount;
            _totalCount = receiptList.TotalCount;
            _latestSearch = "";

            _list.Adapter = _adapter;
            _list.OnItemClickListener = this;
            SetStatusText();
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {

			_menu = menu;
            return base.OnCreateOptionsMenu(menu);
        }


        public override bool OnOptionsItemSelected(IMenuItem item)
        {
                 return base.OnOptionsItemSelected(item); 
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            _list.OnItemClickListener = null;

            // Removing the handler stops a pending tick from running DoSearch against a destroyed
            // activity; a new delegate for the same target and method matches the one added.
            if (_searchTimer != null)
            {
                _searchTimer.Elapsed -= new ElapsedEventHandler(DoSearch);
            }

        }
        
        public void OnItemClick(AdapterView parent, View view, int position, long id)
        {
            // A position past the loaded receipts cancels instead of returning an Id.
            if (position < _receipts.Count)
            {
                var resultIntent = new Intent();
                resultIntent.PutExtra("param_receipt_id", _receipts[position].Id);
                SetResult(global::Android.App.Result.Ok, resultIntent);
            }
            else
            {
                SetResult(global::Android.App.Result.Canceled);
            }

            Finish();
        }

        public override void OnBackPressed()
        {
            // Back first closes an open adapter preview and only leaves the activity when none is
            // shown.
            if (_adapter.InPreview)
            {
                _adapter.ClosePreview();
            }
            else
            {
                base.OnBackPressed();
            }
        }
        
        protected async void DoSearch(object sender, ElapsedEventArgs e)
        {

            if (_is_searching == true)
                return;

            _is_searching = true;

            Helpers.SafeRunOnUiThread(this, () =>
            {
                _searchView.Enabled = false;
            });
            // The timer auto-resets by default, so it is stopped here to make each debounce fire
            // once.
            _searchTimer.Stop();

            try
            {
                Helpers.SafeRunOnUiThread(this, () =>
                 {
                     SetStatusTextSearching();
                     Helpers.HideSoftKeyboard(this);
                 });

                // A search always starts again from offset 0 and replaces the loaded list instead
                // of appending to it.
                ReceiptList result = await CoreFacade.Instance.GetReceipts(_latestSearch, Utilities.ReceiptFetchMoreCount, 0);
                Helpers.SafeRunOnUiThread(this, () =>
                    {
                        _receipts = result.Receipts;
                        _adapter.Items = _receipts;
                        _adapter.NotifyDataSetChanged();
                        _searchView.Enabled = true;
                        _searchCount = result.SearchCount;
                        SetStatusText();

                    });
                _is_searching = false;
            }
            catch (Exception ex)
            {
                // On failure the search box is enabled again and the guard cleared, so the next
                // typed text can search.
                Utilities.WriteLine("DoSearch exception " + ex.Message);
                _is_searching = false;
                Helpers.SafeRunOnUiThread(this, () =>
                {
                    _searchView.Enabled = true;
                });
            }

            
        }

        /// <summary>
        /// Only records the latest positions; the load decision waits until the scroll comes to
        /// rest.
        /// </summary>
        public void OnScroll(AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount)
        {
            _latestScrollVisibleItem = firstVisibleItem;
            _latestScrollVisibleItemCount = visibleItemCount;
            _latestScrollTotalItemCount = totalItemCount;
        }

        public async void OnScrollStateChanged(AbsListView view, ScrollState scrollState)
        {
            if (_scrolling)
            {
                return;
            }

            // A page load starts only when the list goes from Fling or TouchScroll to Idle, not on
            // every scroll event.
            if (_scrollState == ScrollState.Fling || _scrollState == ScrollState.TouchScroll)
            {
                if (scrollState == ScrollState.Idle)
                {
                    _scrolling = true;
                    await DoScroll(view, _latestScrollVisibleItem, _latestScrollVisibleItemCount, _latestScrollTotalItemCount);
                    _scrolling = false;


                }
            }

            _scrollState = scrollState;

        }

        /// <summary>
        /// Returns how many receipts were appended, or 0 when no page was needed or the fetch
        /// returned no list.
        /// </summary>
        private async System.Threading.Tasks.Task<int> DoScroll(AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount)
        {
            var tcs = new System.Threading.Tasks.TaskCompletionSource<int>();
            // index is one past the last visible row. If ReceiptFetchMoreCount were 20, with 40
            // loaded and _searchCount 100, first row 15 and 8 visible gives 23 > 40 - 20, so the
            // next 20 are fetched from offset 40.
            int index = firstVisibleItem + visibleItemCount;

            // Fetches only while fewer receipts are loaded than the search reports and the view is
            // within one page of the end.
            if (_receipts.Count < _searchCount && index > _receipts.Count - Utilities.ReceiptFetchMoreCount)
            {
                SetStatusTextSearching();
                ReceiptList result = await CoreFacade.Instance.GetReceipts(_latestSearch, Utilities.ReceiptFetchMoreCount, _receipts.Count);
                if (result != null && result.Receipts != null)
                {
                    _searchCount = result.SearchCount;
                    _totalCount = result.TotalCount;
                    tcs.SetResult(result.Receipts.Count);
                    // Results are appended to the loaded list, with the adapter refreshed
                    // afterward so the new rows appear.
                    _receipts.AddRange(result.Receipts);
                }
                else
                {
                    tcs.SetResult(0);
                }
                _adapter.NotifyDataSetChanged();
                    SetStatusText();
            }
            else
            {
                tcs.SetResult(0);
            }
            return await tcs.Task;
        }
        
        private void SetStatusText()
        {
            // Shows the loaded range against the search total, such as "1-40 OF 100" with 40
            // loaded and _searchCount 100, or "0-0 OF 0" when nothing matches.
            _statusView.Text = string.Format("{0}-{1} {2} {3}", _receipts.Count == 0 ? 0 : 1, _receipts.Count, StringResourceAccessor.GetString("OF"), _searchCount);
        }

        private void SetStatusTextSearching()
        {
            _statusView.Text = "Loading...";
        }

        /// <summary>
        /// Starts empty so the count checks in OnItemClick, DoScroll and SetStatusText have a list
        /// to test before the first load completes.
        /// </summary>
        private List<Receipt> _receipts = new List<Receipt>();
    }
}
