/*
 * Shows the user's receipts as a list with text search, pull-to-refresh, scroll-to-load-more, and
 * multi-select for deleting or tagging receipts. Data comes from CoreFacade.Instance: the fragment
 * subscribes to its Synchronized, UpdateStarted and UploadStarted events in OnActivityCreated and
 * removes them in OnDestroy. Synchronized events are moved to the UI thread and handed to a
 * SynchronizedHelper that was built with the update and upload handlers, and those handlers reload
 * _receipts and push the list into the adapter through UpdateListAdapter. Android's lifecycle
 * order matters: OnCreateView must set _baseView and _swipeContainer before OnActivityCreated and
 * OnResume use them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Net;
using Android.OS;
using Android.Provider;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Support.V4.Widget;

using Android.Support.V7.App;
using Android.Support.V7.Widget;

using Android.Text;
using Android.Views;
using Android.Widget;

using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.droid.dialogs;
using com.torrolix.mobile.resources;

using Fragment = Android.Support.V4.App.Fragment;
using static com.torrolix.mobile.droid.dialogs.DialogBase;

namespace com.torrolix.mobile.droid
{
	public partial class ReceiptBoxFragment : Android.Support.V4.App.ListFragment, AbsListView.IOnScrollListener, ITextWatcher, AbsListView.IMultiChoiceModeListener, IDialogInterfaceOnClickListener, ActionMode.ICallback, IDialogInterfaceOnCancelListener, IDialogInterfaceOnDismissListener
	{
		/// <summary>
		/// The current list backing the adapter; most handlers replace it with
		/// CoreFacade.Instance.Receipts rather than editing it in place, except OnScroll and the
		/// delete path in ReceiptsUpdatedEvent.
		/// </summary>
		protected IList<Receipt> _receipts = new List<Receipt>();
		protected Hashtable _selectedItems = new Hashtable();
		protected Drawable _background;
		protected ReceiptListAdapter _adapter;
		protected IList<Organization> _orgs;
		protected OrgnameAndId[] _orgnameAndIds;

		protected Application _app;
		protected bool _loading_new_receipts;
		protected ProgressDialog _progressDialogLoad;
		protected TextView _statusText;
		protected View _baseView;
		protected bool _refreshInProgress;
		
		protected ActionMode _actionMode;
		protected EditText _searchEditText;
		protected string _latestSearch = "";
		protected bool _isUpdating;
		protected bool _refreshInOnResume;

		protected bool _initiatedByNotification;
		protected bool _receiptDeleted = false;
		/// <summary>
		/// List positions checked in the contextual action mode. OnItemCheckedStateChanged removes
		/// entries with a fresh Java.Lang.Integer, so removal depends on the supplied comparer
		/// treating equal positions as equal.
		/// </summary>
		protected HashSet<Java.Lang.Integer> _selectedPositions = new HashSet<Java.Lang.Integer>(new JavaLangIntegerComparer());
		/// <summary>
		/// Receipt identifiers that OnListItemClick refuses to open; this set is shared with the
		/// adapter and kept across state restore through _app.
		/// </summary>
		protected HashSet<int> _lockedReceipts = new HashSet<int>();

		/// <summary>
		/// Guards against running OnResume's first-load branch twice; it is only set on that
		/// branch, so after a bundle restore later resumes keep passing the early-return check.
		/// </summary>
		protected string _notificationReceiptId = "";
		protected SwipeRefreshLayout _swipeContainer;
		protected bool _synchronizedFirstTime;
		protected SynchronizedHelper _syncHelper;
		protected bool _onResumeCalled;
		protected bool _recoverFromBundle;
		/// <summary>
		/// Debounce timer for the search box; created on the first non-empty text change and reused
		/// afterwards.
		/// </summary>
		protected System.Timers.Timer _searchTimer;
		protected ImageView _outOfSyncImage;
		protected bool _onResumedCalled;
		protected bool _synced;

		public override void OnActivityCreated( Bundle savedInstanceState )
		{
			base.OnActivityCreated( savedInstanceState );

			((AppCompatActivity)Activity).SupportActionBar.Title = StringResourceAccessor.GetString( "RECEIPT_BOX" );
			_app = Activity.ApplicationContext as Application;
			// Restoring after a configuration change: receipts, selections and locks come from
			// objects held on the Application (set in OnSaveInstanceState), not from the bundle,
			// which only carries flags and the selected positions.
			if( savedInstanceState != null )
			{
				_recoverFromBundle = true;
				if( _app.HasSavedStateForReceiptBox )
				{
					_receipts = _app.SavedReceipts;
					_selectedPositions = _app.SelectedPositions;
					_lockedReceipts = _app.LockedReceipts;
					_synchronizedFirstTime = savedInstanceState.GetBoolean( "SynchronizedFirstTime" );
				}
				else
				{
					_receipts = CoreFacade.Instance.Receipts;
					Utilities.WriteLine( "No saved state so pick receipts from facade instead {0}", _receipts.Count );
				}

				_refreshInOnResume = savedInstanceState.GetBoolean( "RefreshInOnResume" );

				// Only the restore path builds the adapter here; on a fresh start
				// UpdateListAdapter creates it lazily in OnResume.
				if( _adapter == null )
				{
					_adapter = new ReceiptListAdapter( Activity, _receipts, _selectedPositions, _lockedReceipts );
					ListView.Adapter = _adapter;
				}
			}

			Helpers.CreateGAScreenView( _app.GATracker, "Receipts" );

			if( savedInstanceState != null )
			{
				// Positions from the bundle are merged into the set taken from _app; being a set,
				// positions present in both are kept once.
				var positions = savedInstanceState.GetIntegerArrayList( "SelectedPositions" );

				foreach( var position in positions.ToList() )
				{
					_selectedPositions.Add( position );
				}
			}

			// _baseView is set by OnCreateView, which Android runs before OnActivityCreated.
			_searchEditText = _baseView.FindViewById<EditText>( Resource.Id.search_text );
			_searchEditText.AddTextChangedListener( this );
			_searchEditText.Hint = StringResourceAccessor.GetString( "SEARCH" );

			_progressDialogLoad = new ProgressDialog( Activity, Application.TheApplication.ProgressDialogTheme );
			_progressDialogLoad.SetMessage( StringResourceAccessor.GetString( "LOADING_RECEIPTS" ) );
			_progressDialogLoad.Indeterminate = true;
			_progressDialogLoad.SetCancelable( false );

			_statusText = _baseView.FindViewById<TextView>( Resource.Id.statusText );
			_statusText.SetText( "", TextView.BufferType.Normal );
			_outOfSyncImage = Activity.FindViewById<ImageView>( Resource.Id.outofsync );
			HasOptionsMenu = true;

			//Init org mode menu selections
			_orgs = CoreFacade.Instance.Person?.Organizations;

			// MultipleModal starts a contextual action mode on long press and routes check changes
			// to the IMultiChoiceModeListener methods below.
			ListView.ChoiceMode = ChoiceMode.MultipleModal;
			ListView.SetMultiChoiceModeListener( this );
			ListView.SetBackgroundColor( Android.Graphics.Color.White );
			ListView.SetOnScrollListener( this );

			if( Arguments != null )
			{
				var notification_type = Arguments.GetInt( "param_notification_type");
			}

			// The helper receives the three handlers that HandleSynchronized later dispatches to
			// via _syncHelper.Delegate.
			_syncHelper = new SynchronizedHelper
			{
				ReceiptsUpdateHandler = new Action<object, UpdateFinishedEventArgs>( ReceiptsUpdatedEvent ),
				ReceiptsUploadHandler = new Action<object, UploadFinishedEventArgs>( HandleReceiptsUploaded ),
				ExpenseReportsUploadHandler = new Action<object, UploadFinishedEventArgs>( HandleExpenseReportsUploaded )
			};
			// These subscriptions are on a long-lived singleton, so OnDestroy removes each one to
			// stop callbacks into a destroyed fragment.
			CoreFacade.Instance.Synchronized += HandleSynchronized;
			CoreFacade.Instance.UpdateStarted += HandleUpdateStarted;
			CoreFacade.Instance.UploadStarted += HandleUploadStarted;

			UpdateSyncImage();
		}

		/// <summary>
		/// Shows the out-of-sync icon while the facade reports locally changed receipts; Invisible
		/// rather than Gone keeps the icon's layout space.
		/// </summary>
		private void UpdateSyncImage()
		{
			if( CoreFacade.Instance.GetChangedReceiptsCount() > 0 )
			{
				_outOfSyncImage.Visibility = ViewStates.Visible;
			}
			else
			{
				_outOfSyncImage.Visibility = ViewStates.Invisible;
			}
		}

		/// <summary>
		/// Runs on whatever thread raises Synchronized, so all view work is posted to the UI
		/// thread; exceptions thrown while posting are logged and swallowed.
		/// </summary>
		private void HandleSynchronized( object sender, EventArgs e )
		{
			try
			{
				Helpers.SafeRunOnUiThread( Activity, () =>
				{
					if( _progressDialogLoad.IsShowing )
					{
						_progressDialogLoad.Dismiss();
					}

					UpdateSyncImage();

					if( CoreFacade.Instance.Person != null )
					{
						// Status reads shown/total, for example "25/120" with 25 receipts loaded
						// of 120; in search mode the total is the search hit count instead.
						_statusText.SetText( string.Format( "{0}/{1}", _receipts.Count(),
							CoreFacade.Instance.InSearchMode ? CoreFacade.Instance.GetTotalReceiptSearchCount() : CoreFacade.Instance.Person.ReceiptCount ), TextView.BufferType.Normal );
					}

					if( CoreFacade.Instance.Person != null )
					{
						_syncHelper.Delegate( sender, e );
					}
				} );
			}
			catch( Exception err )
			{
				Utilities.WriteLine( "HandleSynchronized throws exception in ReceiptBoxFragment: {0}", err.Message );
			}
		}

		/// <summary>
		/// Ends a refresh cycle: clears _refreshInProgress so the swipe gesture and refresh menu
		/// item work again, and sets _synchronizedFirstTime, which OnScroll requires before loading
		/// more.
		/// </summary>
		private void ReceiptsUpdatedEvent( object sender, UpdateFinishedEventArgs ea )
		{
			_synchronizedFirstTime = true;
			if( _swipeContainer != null )
			{
				Helpers.SafeRunOnUiThread( Activity, () =>
				{
					_swipeContainer.Refreshing = false;
				} );
			}
			_refreshInProgress = false;
			// Because && binds tighter than ||, the list is reloaded either when a successful
			// update brought new receipts or when the local list is empty, whatever the result.
			if( ea.Success && ea.NewCount > 0 || _receipts.Count == 0 )
			{
				_receipts = CoreFacade.Instance.Receipts;
				Helpers.SafeRunOnUiThread( Activity, () => { UpdateListAdapter( _receipts ); } );
			}
            else if( ea.IsDirty )
            {
                _receipts = CoreFacade.Instance.Receipts;
                Helpers.SafeRunOnUiThread( Activity, () => { UpdateListAdapter( _receipts ); } );
            }
			else
			{
				// With no new receipts and no dirty flag, only receipts among the affected
				// identifiers whose status is DELETED are dropped; identifiers not in the current
				// list are ignored.
				if( ea.AffectedIdentifiers != null && ea.AffectedIdentifiers.Count > 0 )
				{
					// Delete
					ea.AffectedIdentifiers.ToList().ForEach( ( int id ) =>
					{
						Receipt r = _receipts.FirstOrDefault( receipt => receipt.Identifier == id );
						if( r != null )
						{
							if( r.Status == StatusType.DELETED )
							{
								_receipts.Remove( r );
							}
						}
					} );
					Helpers.SafeRunOnUiThread( Activity, () => { UpdateListAdapter( _receipts ); } );
				}
				else
				{
					Helpers.SafeRunOnUiThread( Activity, () => { _adapter.NotifyDataSetChanged(); } );
				}
			}
		}

		/// <summary>
		/// The swipe spinner is only stopped after the first update has arrived; before that the
		/// update handler owns stopping it.
		/// </summary>
		private void HandleReceiptsUploaded( object sender, UploadFinishedEventArgs ea )
		{
			if( _synchronizedFirstTime )
			{
				Helpers.SafeRunOnUiThread( Activity, () =>
				{
					_swipeContainer.Refreshing = false;
				} );
			}

			// A failed upload that still reports affected receipts reloads the list too, so
			// receipts whose state changed are shown.
			if( ea.Success || (ea.AffectedIdentifiers != null && ea.AffectedIdentifiers.Count > 0) )
			{
				_receipts = CoreFacade.Instance.Receipts;
				Helpers.SafeRunOnUiThread( Activity, () => { UpdateListAdapter( _receipts ); } );
			}
			else
			{
				Helpers.SafeRunOnUiThread( Activity, () => _adapter.NotifyDataSetChanged() );
			}
		}

		/// <summary>
		/// Same pattern as receipt uploads, but only a successful expense report upload reloads the
		/// list.
		/// </summary>
		private void HandleExpenseReportsUploaded( object sender, UploadFinishedEventArgs ea )
		{
			if( _synchronizedFirstTime )
			{
				Helpers.SafeRunOnUiThread( Activity, () =>
				{
					_swipeContainer.Refreshing = false;
				} );
			}

			if( ea.Success )
			{
				_receipts = CoreFacade.Instance.Receipts;
				Helpers.SafeRunOnUiThread( Activity, () => { UpdateListAdapter( _receipts ); } );
			}
			else
			{
				Helpers.SafeRunOnUiThread( Activity, () => _adapter.NotifyDataSetChanged() );
			}
		}

		/// <summary>
		/// The first time the fragment becomes visible it starts a sync once; _synced is never
		/// reset, so later show events only restore the action bar title.
		/// </summary>
		public override void OnHiddenChanged(bool hidden)
		{
			base.OnHiddenChanged(hidden);

			if (!hidden && !_synced)
			{
				_synced = true;
				CoreFacade.Instance.Sync(4, true);
			}
		    
            if(!hidden)
		    {
                ((AppCompatActivity)Activity).SupportActionBar.Title = StringResourceAccessor.GetString("RECEIPT_BOX");
		    }
        }
        /// <summary>
        /// After the first resume, nothing below runs unless OnActivityResult has asked for a
        /// refresh through _refreshInOnResume.
        /// </summary>
        public override void OnResume()
		{
            base.OnResume();
            if (_onResumeCalled && !_refreshInOnResume)
            {
                return;
            }
            // Set by OnActivityResult after a receipt was added, changed or deleted; the flag is
            // cleared here so the reload happens once.
            if ( _refreshInOnResume )
			{
				Utilities.WriteLine( "RefreshInOnResume was true" );
				if( _initiatedByNotification )
				{
					_initiatedByNotification = false;
				}

				_swipeContainer.Refreshing = false;
				_refreshInOnResume = false;
				UpdateReceipts();
			}
			else if ( !_onResumeCalled && !_recoverFromBundle )
			{
					// First resume of a fresh fragment: show the facade's cached list right away
					// with the spinner on while a sync is expected to bring updates.
					_onResumeCalled = true;
					_receipts = CoreFacade.Instance.Receipts;
                    _swipeContainer.Refreshing = true;
				    UpdateListAdapter(_receipts);
			}

			_app.CurrentReceiptCount = 0;

			// Re-enters the contextual action mode when selections survived a restore.
			if ( _selectedPositions.Count > 0 )
			{
				Activity.StartActionMode( this );
			}
		}

		public override void OnPause()
		{
			base.OnPause();

			// Dismissing here avoids the progress dialog outliving the paused activity's window.
			if ( _progressDialogLoad.IsShowing )
			{
				_progressDialogLoad.Dismiss();
			}
		}

		public override void OnDestroy()
		{
			base.OnDestroy();

			CoreFacade.Instance.Synchronized -= HandleSynchronized;
			CoreFacade.Instance.UpdateStarted -= HandleUpdateStarted;
			CoreFacade.Instance.UploadStarted -= HandleUploadStarted;

			// Teardown of views and helpers is skipped when the fragment is no longer attached to
			// an activity.
			if( Activity != null )
			{
				_recoverFromBundle = false;
				_syncHelper.Dispose();
				if (_searchTimer!=null)
				{
					// Detaching the handler stops a pending debounce tick from calling DoSearch
					// after destruction.
					_searchTimer.Elapsed -= DoSearch;
				}
				CoreFacade.Instance.SearchFinished( CoreFacade.SearchType.RECEIPTS );

				if( _swipeContainer != null )
					_swipeContainer.Refresh -= HandleRefresh;

				// Requests a forced, non-blocking collection of all generations.
				System.GC.Collect( System.GC.MaxGeneration, GCCollectionMode.Forced, false );
			}
		}

		public override void OnStop()
		{
			base.OnStop();
		}

	    /// <summary>
	    /// Only flags and positions go into the bundle; the receipt list and lock set are parked on
	    /// the Application, which OnActivityCreated reads back when HasSavedStateForReceiptBox is
	    /// true.
	    /// </summary>
	    public override void OnSaveInstanceState( Bundle outState )
		{
			outState.PutIntegerArrayList( "SelectedPositions", _selectedPositions.ToList() );

			_app.HasSavedStateForReceiptBox = true;
			_app.SavedReceipts = _receipts;
			_app.SelectedPositions = _selectedPositions;
			_app.LockedReceipts = _lockedReceipts;

			outState.PutBoolean( "InSearchMode", CoreFacade.Instance.InSearchMode );
			outState.PutBoolean( "RefreshInOnResume", _refreshInOnResume );
			outState.PutBoolean("SynchronizedFirstTime", _synchronizedFirstTime);
            base.OnSaveInstanceState( outState );
		}

	    public override View OnCreateView( LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState )
		{
			_baseView = inflater.Inflate( Resource.Layout.receiptbox, null);
			// Lookup the swipe container view
			_swipeContainer = _baseView.FindViewById<SwipeRefreshLayout>(Resource.Id.swipeContainer);
			// Setup refresh listener which triggers new data loading
			_swipeContainer.Refresh += HandleRefresh;
			// The four colors cycle in the pull-to-refresh spinner.
			_swipeContainer.SetColorScheme(Android.Resource.Color.HoloBlueLight, 
				Android.Resource.Color.HoloGreenLight, 
				Android.Resource.Color.HoloOrangeLight,
				Android.Resource.Color.HoloRedLight);
			return _baseView;
		}

		/// <summary>
		/// Pull-to-refresh entry point; _refreshInProgress drops repeated pulls until
		/// ReceiptsUpdatedEvent clears it.
		/// </summary>
		void HandleRefresh(object sender, EventArgs e)
		{
			if(!_refreshInProgress)
			{
				_refreshInProgress = true;
				RefreshActivated(this, null);
			}
		}

		/// <summary>
		/// Only request code 2, used when opening or creating a receipt, is handled; other codes go
		/// straight to the base class. The list is not reloaded here; the flag defers it to
		/// OnResume, which runs after this callback.
		/// </summary>
		public override async void OnActivityResult( int requestCode, int resultCode, Intent data )
		{
			if( requestCode == 2 )
			{
				if( resultCode == ( int )Result.Ok )
				{
					if( data != null )
					{
						bool changed = data.GetBooleanExtra( "param_receipt_changed", false );
						bool deleted = data.GetBooleanExtra( "param_receipt_deleted", false );
						bool added = data.GetBooleanExtra( "param_receipt_new", false );

						if( added || changed )
						{
							_swipeContainer.Refreshing = true;
							_refreshInOnResume = true;
						}
						else if( ( !CoreFacade.Instance.InSearchMode && !added ) && changed || deleted )
						{
							Utilities.WriteLine( "OnActivityResult is in search mode" );

							_swipeContainer.Refreshing = true;
							_refreshInOnResume = true;
							if( deleted )
							{
								_receiptDeleted = true;
							}
						}
					}
				}
			}
			base.OnActivityResult( requestCode, resultCode, data );
		}

		public override void OnCreateOptionsMenu( IMenu menu, MenuInflater inflater )
		{
			inflater.Inflate( Resource.Menu.menu_receipt_box, menu );
			menu.FindItem(Resource.Id.action_refresh).SetTitle(StringResourceAccessor.GetString("REFRESH"));
			menu.FindItem(Resource.Id.action_add).SetTitle(StringResourceAccessor.GetString("ACTION_ADD_RECEIPT"));
			base.OnCreateOptionsMenu( menu, inflater );
		}

		/// <summary>
		/// Add first asks which organization the receipt belongs to; OnDialogResultListener then
		/// opens the editor for the chosen one.
		/// </summary>
		public override bool OnOptionsItemSelected( IMenuItem item )
		{
			if(item.ItemId == Resource.Id.action_add)
			{
				Helpers.CreateGAEvent( _app.GATracker, "Receipts", "ButtonPressed", "NewReceipt" );

				// Without a logged-in person's organizations the click is consumed but no dialog
				// is shown.
				if( _orgs == null )
				{
					return true;
				}

				// Names and ids are kept in parallel arrays so the dialog's selected index maps
				// back to an organization id; the default organization is labelled with the
				// OTHER_EXPENSES string instead of its name.
				_orgnameAndIds = new OrgnameAndId[_orgs.Count()];
				string[] orgs_array = new string[_orgs.Count()];
				int i = 0;

				foreach( Organization o in _orgs )
				{
					string orgname = ( o.IsDefault ) ? StringResourceAccessor.GetString( "OTHER_EXPENSES" ) : o.Name;
					orgs_array[i] = orgname;
					_orgnameAndIds[i] = new OrgnameAndId();
					_orgnameAndIds[i].Name = orgname;
					_orgnameAndIds[i].Id = o.Id;
					i++;
				}

				Bundle extras = new Bundle();
				extras.PutString( "param_title", StringResourceAccessor.GetString( "SELECT_ORGANIZATION" ) );
				extras.PutStringArray( "param_choice_items", orgs_array );
				extras.PutInt( "param_selected_item", 0 );

				DialogSingleChoiceFragment.NewInstance( extras, null, new OnResultListener( OnDialogResultListener ), true, null ).Show( FragmentManager, "dialog_fragment_singlechoice_org" );

				return true;
			}
			else if(item.ItemId == Resource.Id.action_refresh && !_refreshInProgress)
			{
				_refreshInProgress = true;
				RefreshActivated(this, null);
				return true;
			}
			return base.OnOptionsItemSelected( item );
		}

		/// <summary>
		/// Sets the refresh flag, spinner and status text before starting the sync; completion is
		/// reported back through HandleSynchronized.
		/// </summary>
		private void RefreshActivated( object sender, EventArgs args )
		{
			_refreshInProgress = true;
			_swipeContainer.Refreshing = true;
			_statusText.SetText( StringResourceAccessor.GetString( "REFRESHING" ), TextView.BufferType.Normal );

			CoreFacade.Instance.Sync(4, true);
		}

		public override void OnListItemClick( ListView l, View v, int position, long id )
		{
			base.OnListItemClick( l, v, position, id );
			// The adapter can briefly show more rows than _receipts holds while a search or reload
			// swaps the list, so out-of-range clicks are ignored.
			if( _receipts == null || position >= _receipts.Count() )
			{
				// Possibly updating search
				return;
			}
			var receipt = _receipts[position];

			// A receipt is blocked while its identifier is in the local lock set or the facade
			// reports it locked for receipt upload.
			if ( _lockedReceipts.Contains( receipt.Identifier ) || CoreFacade.Instance.IsLocked( receipt.Identifier, UploadType.Receipts ) )
			{
				Toast.MakeText( Activity, StringResourceAccessor.GetString( "UPLOADING_IN_PROGRESS" ), ToastLength.Short ).Show();
				return;
			}

			// Opening a NEW receipt counts it as seen: the person's new-receipt counter drops by
			// one and the person record is saved.
			if( receipt.Status == StatusType.NEW )
			{
				_app.ResetFeeds();
				CoreFacade.Instance.Person.NewReceiptCount--;
				CoreFacade.Instance.UpdatePerson( false, false, true );
			}

			Helpers.CreateGAEvent( _app.GATracker, "Receipts", "ButtonPressed", "Receipt" );
			var intent = new Intent( Activity, typeof( ReceiptActivity ) );

			// Receipts with a positive Identifier are opened by Identifier, except in search mode
			// where 0 is passed and the receipt object is handed over through _app.Receipt; others
			// are opened by Id.
			if( _receipts[position].Identifier > 0 )
			{
				intent.PutExtra( "param_receipt_id", CoreFacade.Instance.InSearchMode ? 0 : _receipts[position].Identifier );
			}
			else
			{
				intent.PutExtra( "param_receipt_id", _receipts[position].Id );
			}

			intent.PutExtra( "old_receipt_container_type", true );
			intent.PutExtra( "param_readonly", true );

			if( CoreFacade.Instance.InSearchMode )
			{
				_app.Receipt = _receipts[position];
			}
			// Request code 2 routes the editor's result back to OnActivityResult.
			StartActivityForResult( intent, 2 );
		}

		/// <summary>
		/// Empties the list and shows the searching status before asking the facade for matches;
		/// the results arrive through the facade's events rather than a return value.
		/// </summary>
		public async Task SearchAndDisplayReceipts( string searchString )
		{
			Helpers.SafeRunOnUiThread( this.Activity, async () =>
			{
				_receipts.Clear();
				UpdateListAdapter( _receipts );
				_statusText.SetText( StringResourceAccessor.GetString( "SEARCHING" ), TextView.BufferType.Normal );

				await CoreFacade.Instance.FindReceipts( searchString );
			} );
		}

		/// <summary>
		/// Debounces typing: each change stores the text and restarts a 1000 ms timer, so the
		/// search runs one second after the last keystroke. Typing "tax" quickly restarts the timer
		/// three times and triggers a single search for "tax".
		/// </summary>
		public async void AfterTextChanged( IEditable s )
		{
			try
			{
				if( s.Length() > 0 )
				{
					if( _searchTimer == null )
					{
						_latestSearch = s.ToString();
						_searchTimer = new System.Timers.Timer();
						_searchTimer.Interval = 1000;
						_searchTimer.Elapsed += DoSearch;
						_searchTimer.Start();
					}
					else
					{
						if( _searchTimer != null )
						{
							_latestSearch = s.ToString();
							_searchTimer.Stop();
							_searchTimer.Start();
						}
					}
				}
				else
				{
					// Clearing the box ends search mode and restores the facade's full list
					// immediately; exceptions from any branch are swallowed.
					if( _searchTimer != null )
					{
						_searchTimer.Stop();
					}
					_loading_new_receipts = true;
					_latestSearch = "";
					CoreFacade.Instance.SearchFinished( CoreFacade.SearchType.RECEIPTS );

					_receipts = CoreFacade.Instance.Receipts;
					UpdateListAdapter( _receipts );
				}
			}
			catch { }
		}

		/// <summary>
		/// Raised on a thread-pool thread by System.Timers.Timer. The timer repeats by default, so
		/// it is stopped here to fire once per pause in typing. The box is disabled while searching
		/// so the text cannot change mid-query.
		/// </summary>
		protected async void DoSearch( object sender, ElapsedEventArgs e )
		{
			Helpers.SafeRunOnUiThread( this.Activity, () =>
			{
				_searchEditText.Enabled = false;
			} );
			_searchTimer.Stop();
			try
			{
				await SearchAndDisplayReceipts( _latestSearch );
				Helpers.SafeRunOnUiThread( this.Activity, () =>
				{
					_searchEditText.Enabled = true;
				} );
			}
			catch( Exception err )
			{
				Utilities.WriteLine( err.Message );
			}
		}

		public void BeforeTextChanged( Java.Lang.ICharSequence s, int start, int count, int after ) { }
		public void OnTextChanged( Java.Lang.ICharSequence s, int start, int before, int count ) { }

		/// <summary>
		/// Loads the next page when the visible rows come within the fetch count of the list's end.
		/// For example, with a fetch count of 10 and 40 loaded receipts, loading starts once first
		/// visible index plus visible count exceeds 30. _loading_new_receipts keeps further scroll
		/// callbacks from starting a second load while this one is awaited.
		/// </summary>
		public async void OnScroll( AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount )
		{
			if ( _synchronizedFirstTime &&  !_loading_new_receipts && !_refreshInProgress && firstVisibleItem + visibleItemCount > _receipts.Count - Utilities.ReceiptFetchMoreCount )
			{
				_loading_new_receipts = true;
				// A null result adds nothing but still clears the loading flag below so later
				// scrolls can try again.
				var receipts = await CoreFacade.Instance.LoadMoreReceipts( Utilities.ReceiptFetchMoreCount );
				Utilities.WriteLine("**************** OnScroll got {0} receipts", receipts !=null ? receipts.Count : -1);
				if(receipts!=null)
				{
					foreach( Receipt r in receipts )
					{
						_receipts.Add( r );
					}
					UpdateListAdapter( _receipts );
				}
				_synchronizedFirstTime = true;
				_loading_new_receipts = false;
			}
		} 

		public void OnScrollStateChanged( AbsListView view, ScrollState scrollState ) { }

		public void OnClick( IDialogInterface dialog, int which ) { }

		public void OnDismiss( IDialogInterface dialog ) { }

		public void OnCancel( IDialogInterface dialog ) { }

		/// <summary>
		/// Keeps the mode so dialog callbacks and the tags action can finish it later.
		/// </summary>
		public bool OnCreateActionMode( ActionMode mode, IMenu menu )
		{
			_actionMode = mode;

			mode.MenuInflater.Inflate( Resource.Menu.menu_contextual, menu );
			menu.FindItem( Resource.Id.action_delete ).SetTitle(StringResourceAccessor.GetString("DELETE"));
			menu.FindItem( Resource.Id.action_tags ).SetTitle(StringResourceAccessor.GetString( "TAGS" ));;

			return true;
		}

		/// <summary>
		/// Runs when the mode is finished or dismissed, so every exit path drops the selection.
		/// </summary>
		public void OnDestroyActionMode( ActionMode mode )
		{
			_actionMode = null;
			_selectedPositions.Clear();
		}

		/// <summary>
		/// Returning false tells the framework the menu was not changed.
		/// </summary>
		public bool OnPrepareActionMode( ActionMode mode, IMenu menu )
		{
			return false;
		}

		/// <summary>
		/// Receipts whose expense record is locked are not added to the selection; the toast
		/// explains why. Otherwise the set is updated, the adapter redrawn to show checks, and the
		/// mode title shows the selection count.
		/// </summary>
		public void OnItemCheckedStateChanged( ActionMode mode, int position, long id, bool isChecked )
		{
			if( position < _receipts.Count && _receipts[position].ExpenseRecord != null && _receipts[position].ExpenseRecord.IsLocked )
			{
				Toast.MakeText( Activity, StringResourceAccessor.GetString( "NOT_SELECTABLE_ITEM" ), ToastLength.Short ).Show();
			}
			else
			{
				if( isChecked )
				{
					_selectedPositions.Add( new Java.Lang.Integer( position ) );
				}
				else
				{
					_selectedPositions.Remove( new Java.Lang.Integer( position ) );
				}
				_adapter.NotifyDataSetChanged();
				mode.Title = _selectedPositions.Count().ToString();
				Utilities.WriteLine( "OnItemCheckedStateChanged( {0}, {1}, {2} )", position, id, isChecked );
			}
		}

		public bool OnActionItemClicked( ActionMode mode, IMenuItem menu )
		{
			var menuId = menu.ItemId;
			if(menuId == Resource.Id.action_delete)
			{
				// show confirm dialog
				var helper = new DialogHelper( Activity );
				// Deletion only proceeds after the user confirms; cancelling leaves the selection
				// and action mode untouched.
				helper.AskForConfirmation( StringResourceAccessor.GetString( "WARNING" ), StringResourceAccessor.GetString( "CONFIRM_REMOVE_RECEIPTS" ), 
					StringResourceAccessor.GetString( "YES" ), StringResourceAccessor.GetString( "NO" ), ( result ) =>
				{
					if( result.Result == DialogHelper.DialogResult.OK )
					{
						List<Receipt> removedReceipts = new List<Receipt>();
						// Positions are mapped to receipts before anything clears the selection;
						// the facade performs the delete and later sync events refresh the list.
						foreach( var selectedIndex in _selectedPositions )
						{
							var position = ( int )selectedIndex;
							removedReceipts.Add( _receipts[position] );
						}
						_swipeContainer.Refreshing = true;
						CoreFacade.Instance.DeleteReceipts( removedReceipts );
						_app.ResetFeeds();

						_selectedPositions.Clear();
						_adapter.NotifyDataSetChanged();

						// Finish triggers OnDestroyActionMode, which clears the selection again.
						_actionMode.Finish();
					}
				} );
			}
			else if( menuId == Resource.Id.action_tags )
			{
				Helpers.CreateGAEvent( _app.GATracker, "Receipts", "ButtonPressed", "Tags" );

				IList<Java.Lang.Integer> receiptIdList = new List<Java.Lang.Integer>();
				// The identifier list must be built before _actionMode.Finish, since finishing
				// clears _selectedPositions.
				foreach( var selectedIndex in _selectedPositions )
				{
					var position = ( int )selectedIndex;
					receiptIdList.Add( new Java.Lang.Integer( _receipts[position].Identifier ) );
				}
				var intent = new Intent( Activity, typeof( TagListActivity ) );
				intent.PutExtra( "param_taglist_context", Constants.TAGLIST_CONTEXT_CORE_RECEIPT_TAGS );
				intent.PutIntegerArrayListExtra( "selected_objects", receiptIdList );
				if( _actionMode!=null)
				{
					_actionMode.Finish();
				}
				StartActivity( intent );
			}
			return true;
		}

		/// <summary>
		/// Handles the organization picker opened by the add action. It acts only on an OK result
		/// of the single-choice dialog type that marks a choice as made, and with an index inside
		/// _orgnameAndIds.
		/// </summary>
		private void OnDialogResultListener( object sender, EventArgs args )
		{
			if( ( args as EventArgsBase ).Result != DialogResult.CANCEL && args.GetType() == typeof( DialogSingleChoiceFragment.SingleChoiceEventArgs ) )
			{
				var ea = args as DialogSingleChoiceFragment.SingleChoiceEventArgs;
				if( ea.Result == DialogResult.OK && ea.Dirty && ea.Position < _orgnameAndIds.Count() )
				{
					var intent = new Intent( Activity, typeof( ReceiptActivity ) );
					intent.PutExtra( "old_receipt_container_type", true );
					intent.PutExtra( "param_receipt_new", true );
					intent.PutExtra( "param_readonly", false );
					intent.PutExtra( "param_organization_id", _orgnameAndIds[ea.Position].Id );

					var hasExpenseCategoryActivity = false;
					var current_org = CoreFacade.Instance.GetOrganization( _orgnameAndIds[ea.Position].Id );
					if( current_org != null )
					{
						// Organizations using expense categories start at the category list with
						// request code 25, which OnActivityResult does not act on; others open the
						// new-receipt editor with request code 2, whose result triggers a refresh.
						if( hasExpenseCategoryActivity = current_org.UsesExpenseCategories )
						{
							intent = new Intent( Activity, typeof( ExpenseCategoryListActivity ) );
							intent.PutExtra( "param_organization_id", _orgnameAndIds[ea.Position].Id );
						}
					}
					if( hasExpenseCategoryActivity )
					{
						StartActivityForResult( intent, 25 );
					}
					else
					{
						StartActivityForResult( intent, 2 );
					}
				}
			}
		}


		/// <summary>
		/// Decodes the whole byte array into a bitmap-backed drawable.
		/// </summary>
		private Drawable ByteArrayToDrawable( byte[] image )
		{
			return new BitmapDrawable( BitmapFactory.DecodeByteArray( image, 0, image.Length ) );
		}

		/// <summary>
		/// Runs on a thread pool thread and posts view work back to the UI thread; in search mode
		/// it does nothing so search results are not replaced.
		/// </summary>
		private void UpdateReceipts()
		{
			Task.Run(() =>
			{
				if(!CoreFacade.Instance.InSearchMode)
				{
					_receipts = CoreFacade.Instance.Receipts;
					if ( _receipts != null && _receipts.Count() > 0 )
					{
						Helpers.SafeRunOnUiThread( Activity, () => { UpdateListAdapter( _receipts ); } );
					}
					else
					{
						// An empty list alternates _isUpdating: the first empty call shows the
						// loading status and sets the flag, the next one clears it without
						// touching the UI.
						if ( !_isUpdating )
						{
							// Tell the user the update is about to happen
							Helpers.SafeRunOnUiThread( Activity, () =>
							{
								_loading_new_receipts = true;
								_statusText.SetText( StringResourceAccessor.GetString( "LOADING_RECEIPTS" ), TextView.BufferType.Normal );
							} );

							_isUpdating = true;
						}
						else
						{
							_isUpdating = false;
						}
					}
				}
			});
		}

		/// <summary>
		/// Creates the adapter on first use; afterwards it swaps the receipt list and asks the list
		/// view to redraw. The status text uses the same shown/total format as HandleSynchronized.
		/// </summary>
		private void UpdateListAdapter( IList<Receipt> receipts )
		{
			if( _adapter == null )
			{
				_adapter = new ReceiptListAdapter( Activity, receipts, _selectedPositions, _lockedReceipts );
				ListView.Adapter = _adapter;
			}
			else
			{
				_adapter.Receipts = receipts;
				_adapter.NotifyDataSetChanged();
			}
			_statusText.SetText( string.Format( "{0}/{1}", receipts.Count(),
				CoreFacade.Instance.InSearchMode ? CoreFacade.Instance.GetTotalReceiptSearchCount() : CoreFacade.Instance.Person.ReceiptCount ), TextView.BufferType.Normal );

			_loading_new_receipts = false; // Hack to ensure semaphore is toggled correctly
		}
	}
}
