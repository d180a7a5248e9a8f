/*
 * Shows every tag group with its tags in one flat list and lets the user toggle tags on one or
 * more receipts or stores, create, rename and delete tags, and search. OnCreate reads the context
 * number and the target objects from the Application or the intent, counts for each tag how many
 * of those objects carry it, and builds the row list that the adapter shares by reference. Taps go
 * through HandleSelect into the set and remove helpers, which change the objects in memory and
 * mark the screen dirty. Save persists them and returns a changed flag. Sync events refresh the
 * groups only while nothing is unsaved, and long-press action mode deletes tags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Support.V7.App;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.resources;
using Java.Lang;

namespace com.torrolix.mobile.droid
{
	/// <summary>
	/// The tag list activity.
	/// </summary>
	[Activity(Label = "", Theme = "@style/SparaKvittot.Theme7.Back", Icon = "@drawable/icon", ScreenOrientation = ScreenOrientation.Portrait)]
    public class TagListActivity : AppCompatActivity, AbsListView.IMultiChoiceModeListener, Android.Views.ActionMode.ICallback, View.IOnClickListener, AdapterView.IOnItemClickListener, ITextWatcher
    {
		#region constants
        /// <summary>
        /// Vertical offset in pixels for the duplicate-name toasts, which are pinned to the top of
        /// the screen.
        /// </summary>
        public const int TOAST_GRAVITY_TOP_Y = 60;
		#endregion

		#region variables
        /// <summary>
        /// Identifiers of the receipts or stores being tagged, as Java Integer objects because the
        /// list can come straight from the intent's integer array extra. Its count is handed to the
        /// adapter, and it becomes null when the extra is missing.
        /// </summary>
        protected IList<Integer> _selectedObjects = new List<Integer> ();
        /// <summary>
        /// All tag groups from the core. OnCreate orders the default group first; the sync refresh
        /// replaces the list without reordering it.
        /// </summary>
        protected IList<TagGroup> _tagGroups = new List<TagGroup> ();
        /// <summary>
        /// Result of the last search, used instead of _tagGroups while _inSearchMode is set.
        /// </summary>
        protected IList<TagGroup> _tagGroupsInSearch = new List<TagGroup> ();
        /// <summary>
        /// Flat rows for the list: a row with a null Tag is a group header, and every other row is
        /// one tag of its group. The adapter holds this same list, so it must be changed in place
        /// and followed by NotifyDataSetChanged.
        /// </summary>
        protected IList<TagListItem> _tagListItem = new List<TagListItem>();
        /// <summary>
        /// Receipts loaded for tagging; its count is the "all objects" total in receipt contexts.
        /// </summary>
        protected IList<Receipt> _receipts = new List<Receipt>();
        /// <summary>
        /// Stores loaded for tagging; its count is the "all objects" total in store contexts.
        /// </summary>
        protected IList<Store> _stores = new List<Store>();
        protected TagListAdapter _adapter;
        /// <summary>
        /// Set while the long-press selection mode is open, so the delete action and the sync
        /// refresh can finish it.
        /// </summary>
        protected Android.Views.ActionMode _actionMode;
        /// <summary>
        /// Row positions checked in action mode. They are indexes into _tagListItem, so they become
        /// invalid whenever the list is rebuilt, which is why a refresh clears them.
        /// </summary>
        protected HashSet<int> _selectedRowsInActionMode = new HashSet<int>();
        protected Application _app;
		protected ListView _listView;
        /// <summary>
        /// True once receipts or stores were changed in memory but not saved. It blocks sync
        /// refreshes and makes Back ask before discarding.
        /// </summary>
        protected bool _isDirty;
        /// <summary>
        /// Result flag sent back to the caller; Save computes it from the objects' IsChanged state.
        /// </summary>
        protected bool _hasChanged;
        /// <summary>
        /// Ids of tags shown as checked. A tag carried by only some of the objects is still listed
        /// here.
        /// </summary>
        protected HashSet<string> _selectedTags = new HashSet<string>();
        /// <summary>
        /// Which screen opened this list, read from the intent; -1 when no value was passed. It
        /// chooses receipts or stores and whether changes are held until Save or sent at once.
        /// </summary>
        protected int _view_context = -1;
        /// <summary>
        /// Tag id to TagOccurrences, counting how many of the loaded objects carry that tag.
        /// Example: with three receipts, a tag on two of them is stored with 2.
        /// </summary>
        protected Hashtable _tagOccurences = new Hashtable();
        /// <summary>
        /// False when a single receipt or store came from the Application; passed to the adapter.
        /// </summary>
        protected bool _allowNameChange = true;
        /// <summary>
        /// Tag id to the Tag object for every tag on the loaded objects, so RebuildAdapterList can
        /// put tags of the default group back into that group's list.
        /// </summary>
        protected Hashtable _selectedTagsTable = new Hashtable();
        /// <summary>
        /// The default tag group. New tags are put in this group, and only its rows can be checked
        /// in action mode.
        /// </summary>
        protected TagGroup _privateTagGroup;
        /// <summary>
        /// Shared across instances and only decremented, so each new local tag gets its own
        /// negative Identifier until Save resets it to 0.
        /// </summary>
        protected static int _newTagIdentifier = 0;
        /// <summary>
        /// Created in OnResume and disposed in OnPause; it receives the core's Synchronized events.
        /// </summary>
        protected SynchronizedHelper _syncHelper;

        // Search stuff
        protected EditText _searchEditText;
        /// <summary>
        /// Last non-empty search text, kept so that clearing the field can tell whether a search
        /// was active.
        /// </summary>
        protected string _latestSearch;
        protected bool _inSearchMode = false;
        #endregion

        #region AbsListView.IMultiChoiceModeListener overrides
        /// <summary>
        /// Plain taps toggle a tag on all loaded objects. They are ignored while action mode is
        /// open, and header rows, whose Tag is null, are ignored too.
        /// </summary>
        public async void OnItemClick(AdapterView parent, View view, int position, long id)
        {
            if (_actionMode == null)
            {
                TagListItem item = _tagListItem [position];

                if (item.Tag != null)
                {
                    HandleSelect (item);
                }
            }
        }
        #endregion

        #region protected methods
        /// <summary>
        /// Sets up the views, loads the tag groups, collects the objects to tag and their current
        /// tags, then builds the rows and the adapter. The same counting runs in four branches: one
        /// receipt or store taken from the Application, or several looked up by identifier from the
        /// intent.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // The object under edit is passed through the Application instance rather than through
            // the intent.
            _app = ApplicationContext as Application;
            Helpers.CreateGAScreenView(_app.GATracker, "Tags");

            SupportActionBar.Title = StringResourceAccessor.GetString("TAGS");

            SetContentView(Resource.Layout.layout_tags);

            // Enable back navigation.
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            _searchEditText = FindViewById<EditText>(Resource.Id.tags_search_edittext);
            _searchEditText.AddTextChangedListener(this);
            _searchEditText.Hint = StringResourceAccessor.GetString("SEARCH");

            _listView = FindViewById<ListView>(Android.Resource.Id.List);
            _listView.OnItemClickListener = this;
            // MultipleModal lets a long press start the contextual action mode handled by the CAB
            // callbacks below.
            _listView.ChoiceMode = ChoiceMode.MultipleModal;
            _listView.SetMultiChoiceModeListener(this);
            _listView.SetBackgroundColor(Color.White);

            // Sorting by IsDefault descending puts the default group first, because true sorts
            // after false.
            _tagGroups = CoreFacade.Instance.GetTagGroups().OrderByDescending(tg => tg.IsDefault).ToList();

            IList<TagGroup> defaults = _tagGroups.Where(t => t.IsDefault).ToList<TagGroup>();

            if (defaults.Count > 0)
                _privateTagGroup = defaults [0];

            // The context decides whether tags are collected from receipts, from stores or from
            // neither; any other value leaves the lists empty.
            _view_context = Intent.GetIntExtra("param_taglist_context", -1);
            _tagOccurences = new Hashtable();

            if (_view_context == Constants.TAGLIST_CONTEXT_CORE_RECEIPT_TAGS || _view_context == Constants.TAGLIST_CONTEXT_IMAGE_RECEIPT_TAGS)
            {
                if (_app.ReceiptToChange != null)
                {
                    // view context with only one receipt can't change tag name.
                    _allowNameChange = false;

                    // A lone receipt is also put into _selectedObjects, so the adapter gets an
                    // object count of one.
                    _selectedObjects.Add(new Integer(_app.ReceiptToChange.Identifier));
                    _receipts.Add(_app.ReceiptToChange);

                    foreach (Tag tag in _app.ReceiptToChange.Tags)
                    {
                        // Tags already marked for deletion on the receipt are left out, so they
                        // neither show as checked nor count as occurrences.
                        if (!_app.ReceiptToChange.TagIsToBeDeleted(tag.Id))
                        {
                            if (!_selectedTags.Contains(tag.Id))
                            {
                                _selectedTags.Add(tag.Id);

                                if (!_selectedTagsTable.ContainsKey(tag.Id))
                                    _selectedTagsTable.Add(tag.Id, tag);
                            }

                            // Each receipt that carries a tag adds one to that tag's count, so the
                            // count tells whether the tag is on some or on all of the objects.
                            if (_tagOccurences.Contains(tag.Id))
                                (_tagOccurences[tag.Id] as TagOccurrences).Occurrences++;
                            else
                                _tagOccurences.Add(tag.Id, new TagOccurrences { Id = tag.Id, Occurrences = 1 });
                        }
                    }
                }
                else
                {
                    // Replaces the empty default list; it may become null, and the adapter is then
                    // given a count of zero.
                    _selectedObjects = Intent.GetIntegerArrayListExtra("selected_objects");

                    if (_selectedObjects != null)
                    {
                        foreach (Integer identifier in _selectedObjects)
                        {
                            // Identifiers that resolve to no receipt are skipped, so _receipts can
                            // be shorter than _selectedObjects.
                            Receipt receipt = CoreFacade.Instance.GetReceipt(identifier.IntValue());

                            if (receipt != null)
                            {
                                _receipts.Add(receipt);

                                foreach (Tag tag in receipt.Tags)
                                {
                                    if (!receipt.TagIsToBeDeleted(tag.Id))
                                    {
                                        if (!_selectedTags.Contains(tag.Id))
                                        {
                                            _selectedTags.Add(tag.Id);

                                            if (!_selectedTagsTable.ContainsKey(tag.Id))
                                                _selectedTagsTable.Add(tag.Id, tag);
                                        }

                                        if (_tagOccurences.Contains(tag.Id))
                                            (_tagOccurences[tag.Id] as TagOccurrences).Occurrences++;
                                        else
                                            _tagOccurences.Add(tag.Id, new TagOccurrences { Id = tag.Id, Occurrences = 1 });
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else if (_view_context == Constants.TAGLIST_CONTEXT_CORE_STORE_TAGS || _view_context == Constants.TAGLIST_CONTEXT_IMAGE_STORE_TAGS)
            {
                // Same collection as for receipts above, reading from stores.
                if (_app.StoreToChange != null)
                {
                    // view context with only one store can't change tag name.
                    _allowNameChange = false;

                    _selectedObjects.Add(new Integer(_app.StoreToChange.Identifier));
                    _stores.Add(_app.StoreToChange);

                    foreach (Tag tag in _app.StoreToChange.Tags)
                    {
                        if (!_app.StoreToChange.TagIsToBeDeleted(tag.Id))
                        {
                            if (!_selectedTags.Contains(tag.Id))
                            {
                                _selectedTags.Add(tag.Id);

                                if (!_selectedTagsTable.ContainsKey(tag.Id))
                                    _selectedTagsTable.Add(tag.Id, tag);
                            }

                            if (_tagOccurences.Contains(tag.Id))
                                (_tagOccurences[tag.Id] as TagOccurrences).Occurrences++;
                            else
                                _tagOccurences.Add(tag.Id, new TagOccurrences { Id = tag.Id, Occurrences = 1 });
                        }
                    }
                }
                else
                {
                    _selectedObjects = Intent.GetIntegerArrayListExtra("selected_objects");

                    if (_selectedObjects != null)
                    {
                        foreach (Integer identifier in _selectedObjects)
                        {
                            // Identifiers that resolve to no store are skipped.
                            Store store = CoreFacade.Instance.GetStore(identifier.IntValue());

                            if (store != null)
                            {
                                _stores.Add(store);

                                foreach (Tag tag in store.Tags)
                                {
                                    if (!store.TagIsToBeDeleted(tag.Id))
                                    {
                                        if (!_selectedTags.Contains(tag.Id))
                                        {
                                            _selectedTags.Add(tag.Id);

                                            if (!_selectedTagsTable.ContainsKey(tag.Id))
                                                _selectedTagsTable.Add(tag.Id, tag);
                                        }

                                        if (_tagOccurences.Contains(tag.Id))
                                            (_tagOccurences[tag.Id] as TagOccurrences).Occurrences++;
                                        else
                                            _tagOccurences.Add(tag.Id, new TagOccurrences { Id = tag.Id, Occurrences = 1 });
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Must run before the adapter is created, because the adapter is handed the filled row
            // list.
            RebuildAdapterList();

            _adapter = new TagListAdapter(_tagListItem, this, this, _selectedRowsInActionMode, _selectedTags, _view_context, _tagOccurences, _selectedObjects != null ? _selectedObjects.Count : 0, _allowNameChange);

            _listView.Adapter = _adapter;

            // Asks the core to sync once when the screen opens; refreshed groups come back through
            // HandleTagsUpdated.
            CoreFacade.Instance.Sync(128, true);
        }

        /// <summary>
        /// Refills the shared row list in place from either all groups or the search result.
        /// Outside search, tags on the loaded objects that belong to the default group but are
        /// missing from its list are added to it, and that list is then sorted by name. Each group
        /// gives one header row followed by one row per tag. Example: groups A with tags x and y
        /// and B with z give header A, x, y, header B, z.
        /// </summary>
        private void RebuildAdapterList()
        {
            _tagListItem.Clear();

            IList<TagGroup> groups = _tagGroups;

            // During a search the default group is taken from the search result, if the result has
            // one.
            if (_inSearchMode)
                groups = _tagGroupsInSearch;

            IList<TagGroup> defaults = groups.Where(t => t.IsDefault).ToList<TagGroup>();
            if (defaults.Count > 0)
                _privateTagGroup = defaults[0];

            // Skipped during a search, so the search result is shown exactly as the core returned
            // it.
            if (!_inSearchMode && _privateTagGroup != null)
            {
                foreach (DictionaryEntry item in _selectedTagsTable)
                {
                    if (_privateTagGroup.Identifier == (item.Value as Tag).TagGroupId)
                    {
                        // Adds the tag only when no tag with the same Id is already listed, which
                        // avoids duplicate rows on every rebuild.
                        if (_privateTagGroup.Tags.Find(t => t.Id == (item.Value as Tag).Id) == null)
                            _privateTagGroup.AddTag(item.Value as Tag);
                    }
                }

                _privateTagGroup.Tags = _privateTagGroup.Tags.OrderBy(tag => tag.Name).ToList();
            }

            foreach (TagGroup group in groups)
            {
                _tagListItem.Add(new TagListItem { TagGroup = group });

                foreach (Tag tag in group.Tags)
                {
                    _tagListItem.Add(new TagListItem { Tag = tag, TagGroup = group });
                }
            }
        }

        /// <summary>
        /// Handlers are wired on resume and released on pause, so sync events reach only a visible
        /// screen.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            _syncHelper = new SynchronizedHelper()
			{
				TagsUpdateHandler = HandleTagsUpdated,
				TagsUploadHandler = HandleTagsUploaded
			};

			CoreFacade.Instance.Synchronized += HandleSynchronized;

            _listView.RequestFocus(FocusSearchDirection.Down);
        }

        protected override void OnPause()
        {
			base.OnPause();

			// Unsubscribes before disposing the helper, so no event is forwarded to a disposed
			// helper.
			CoreFacade.Instance.Synchronized -= HandleSynchronized;
			_syncHelper.Dispose();
        }

        void HandleSynchronized(object sender, EventArgs e)
        {
			// Every Synchronized event is passed to the helper created in OnResume, which was
			// given the two handlers below.
			_syncHelper.Delegate(sender, e);
        }

        /// <summary>
        /// Starts another sync after an upload so that the server's version of the tags is fetched.
        /// </summary>
        void HandleTagsUploaded(object sender, EventArgs e)
        {
			// Just get the changes.
			CoreFacade.Instance.Sync(128, true);
        }

        /// <summary>
        /// Reloads the groups after a sync and redraws the list on the UI thread. It does nothing
        /// while there are unsaved changes, so a refresh never replaces the tags the user has just
        /// set.
        /// </summary>
        void HandleTagsUpdated(object sender, EventArgs e)
        {
			Helpers.SafeRunOnUiThread (this, () => {
				if(!_isDirty)
				{
					_tagGroups = CoreFacade.Instance.GetTagGroups();

                    // A rebuild shifts row positions, so any open action mode is finished and its
                    // checked positions are dropped before the list changes.
                    if (_selectedRowsInActionMode.Count > 0)
                    {
                        if (_actionMode != null)
                            _actionMode.Finish();

                        _selectedRowsInActionMode.Clear();
                    }

					RebuildAdapterList();

					_adapter.NotifyDataSetChanged();

                    _listView.RequestFocus(FocusSearchDirection.Down);
				}
			});
        }
		#endregion

		#region overrides
		/// <summary>
		/// With unsaved changes the user must confirm the discard, and the caller is then told
		/// nothing changed. Otherwise the result carries _hasChanged, which is false unless Save
		/// ran.
		/// </summary>
		public override void OnBackPressed()
		{
			if(_isDirty)
			{
				// Prompt for discard.
				DialogHelper helper = new DialogHelper(this);
				helper.AskForConfirmation(StringResourceAccessor.GetString("WARNING"), StringResourceAccessor.GetString("WARN_LOOSE_CHANGES"), 
					StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"), 
					(DialogHelper.AskResult result) => {
						if(result.Result == DialogHelper.DialogResult.OK) 
						{
							Intent intent = new Intent();
							intent.PutExtra("param_object_changed", false);
							SetResult(Result.Ok, intent);
							Finish();
				            base.OnBackPressed();
						}
					});
			}
			else
			{
				Intent intent = new Intent();
				intent.PutExtra("param_object_changed", _hasChanged);
				SetResult(Result.Ok, intent);
				Finish();
	            base.OnBackPressed();
			}
		}
        #endregion

        #region View.IOnClickListener overrides
        /// <summary>
        /// Handles the two controls inside a row. The radio button toggles the tag, and the edit
        /// icon renames it through a dialog and then sends the change to the core.
        /// </summary>
        public async void OnClick(View v)
        {
            if (v.Id == Resource.Id.tagCheck)
            {
                if (v is RadioButton)
                {
                    // The adapter stores each row's TagListItem in the view's Tag property.
                    TagListItem tag = v.Tag as TagListItem;

                    HandleSelect(tag);
                }
            }
            else if (v.Id == Resource.Id.editIcon)
            {
                TagListItem tag = v.Tag as TagListItem;

                // The dialog edits a copy, so the listed tag keeps its name until an accepted,
                // non-empty and unique name is found.
                Tag blTag = new Tag();
                blTag.Name = tag.Tag.Name;

                bool result;

                // Shows the dialog again while the user accepts an empty name or one already used
                // in the default group; cancelling ends the loop with result false.
                do
                {
                    result = await GetTagName(blTag);
                }
                while (result && (string.IsNullOrEmpty(blTag.Name) || TagNameExist(blTag.Name)));


                if (result)
                {
                    tag.Tag.Name = blTag.Name;
                    CoreFacade.Instance.UpdateTag(tag.Tag);
                    _listView.RequestFocus(FocusSearchDirection.Down);
                }
            }
        }
        #endregion

        /// <summary>
        /// Case-insensitive duplicate check against the default group only; it also shows the
        /// toast, so the caller only has to loop. Example: "Food" matches an existing "food".
        /// </summary>
        private bool TagNameExist(string name)
        {
            TagGroup privateTagGroup = _tagGroups.Where(tg => tg.IsDefault).FirstOrDefault();

            if (privateTagGroup != null && privateTagGroup.Tags.Exists(t => t.Name.ToLower() == name.ToLower()))
            {
                Toast toast = Toast.MakeText(this, StringResourceAccessor.GetString("TAG_ALREADY_EXISTS"), ToastLength.Long);
                toast.SetGravity(GravityFlags.Top, 0, TOAST_GRAVITY_TOP_Y);
                toast.Show();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Shows a dialog giving the user to modify the name of the tag.
        /// Since the pop-up is not modal, we have to return a value when
        /// the user has accepted the name given - so we need the TaskCompletionSource
        /// </summary>
        /// <returns>The tag name.</returns>
        /// <param name="tag">Tag.</param>
        private async Task<bool> GetTagName(Tag tag)
        {
            // Completed by the dialog callback; the caller awaits its task.
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            // Guards against completing the task twice, since TaskCompletionSource.SetResult
            // throws when the task has already completed.
            bool statusSet = false;

            // Show the dialog that will later give the tag a new name
            new DialogHelper(SupportFragmentManager, this, tag).EditValue(StringResourceAccessor.GetString("TAG_NAME"), tag.Name, false, false, false, "", (DialogHelper.EditResult result) =>
            {
                if (result.Result == DialogHelper.DialogResult.OK)
                {
                    tag.Name = result.Value1;

                    // Marks the tag changed so the later core update treats it as modified.
                    tag.IsChanged = true;
                    statusSet = true;
                    tcs.SetResult(true);
                }
                else
                {
                    // Cancel and dismiss both complete the task with false, so the awaiting caller
                    // always resumes.
                    if (result.Result == DialogHelper.DialogResult.CANCEL || result.Result == DialogHelper.DialogResult.DISMISS)
                    {
                        // Om man inte anger namn på taggen så låser sig appen
                        if (!statusSet)
                        {
                            statusSet = true;
                            tcs.SetResult(false);
                        }
                    }
                }
            });

            // Wait for the results.
            return await tcs.Task;
        }

        /// <summary>
        /// Toggles a tag on every loaded object. A tag that is unchecked, or checked on only some
        /// objects, is set on all of them; a tag already on all of them is removed from all.
        /// Example: with three receipts and the tag on two, the count 2 is below 3, so it is set
        /// and the count becomes 3; the next tap finds 3, not below 3, and removes it.
        /// </summary>
        private void HandleSelect (TagListItem tag)
        {
            // Ignore setting tags in a non-tags context
            if (_view_context == 0)
                return;

            // The number of loaded objects in this context; zero when the context is neither
            // receipts nor stores.
            int count = 0;

            if (_view_context == Constants.TAGLIST_CONTEXT_CORE_RECEIPT_TAGS || _view_context == Constants.TAGLIST_CONTEXT_IMAGE_RECEIPT_TAGS)
                count = _receipts.Count;
            else if (_view_context == Constants.TAGLIST_CONTEXT_CORE_STORE_TAGS || _view_context == Constants.TAGLIST_CONTEXT_IMAGE_STORE_TAGS)
                count = _stores.Count;

            TagListItem tli = tag;

            if (_selectedTags.Contains(tli.Tag.Id))
            {
                if (_tagOccurences.ContainsKey(tli.Tag.Id))
                {
                    if ((_tagOccurences [tli.Tag.Id] as TagOccurrences).Occurrences < count)
                    {
                        SetTagOnAllObjects(tli.Tag, tli.TagGroup);
                    }
                    else
                    {
                        _selectedTags.Remove(tli.Tag.Id);
                        RemoveTagOnAllObjects(tli.Tag);
                    }
                }
                else
                {
                    // A checked tag with no count entry is treated as fully applied and removed.
                    _selectedTags.Remove(tli.Tag.Id);
                    RemoveTagOnAllObjects(tli.Tag);
                }
            }
            else
            {
                _selectedTags.Add(tli.Tag.Id);
                SetTagOnAllObjects(tli.Tag, tli.TagGroup);
            }

            // Changes stay in memory until Save, so the screen is marked dirty and then redrawn.
            _isDirty = true;
            _adapter.NotifyDataSetChanged();
        }

        #region CABActionMode overrides
        /// <summary>
        /// Keeps track of rows checked by long press. Only tag rows of the default group can be
        /// checked; rows of other groups show a toast and header rows are ignored. The action mode
        /// title shows the number of checked rows.
        /// </summary>
        public void OnItemCheckedStateChanged (ActionMode mode, System.Int32 position, System.Int64 id, bool @checked)
        {
            // Ignores positions past the end, which can occur when the list changed after the
            // check began.
            if (position >= _tagListItem.Count)
                return;

            if (!_tagListItem [position].TagGroup.IsDefault)
            {
                Toast.MakeText(this, StringResourceAccessor.GetString("NOT_SELECTABLE_ITEM"), ToastLength.Short).Show();
                return;
            }
            else if (_tagListItem [position].TagGroup != null && _tagListItem [position].Tag == null)
                return;
            
            if (@checked)
                _selectedRowsInActionMode.Add (position);
            else
                _selectedRowsInActionMode.Remove (position);

            _adapter.NotifyDataSetChanged ();
            mode.Title = _selectedRowsInActionMode.Count().ToString();

            Utilities.WriteLine ("OnItemCheckedStateChanged( {0}, {1}, {2} )", position, id, @checked);
        }

		/// <summary>
		/// Delete asks for confirmation, then marks every checked tag as deleted, removes its row
		/// and sends all of them to the core in one update.
		/// </summary>
		public bool OnActionItemClicked (ActionMode mode, IMenuItem item)
		{
			if (item.ItemId == Resource.Id.menu_item_tags_action_delete)
			{
				new DialogHelper(this).AskForConfirmation(StringResourceAccessor.GetString("WARNING"), StringResourceAccessor.GetString("CONFIRM_REMOVE_TAGS"), 
					StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"), 
					(DialogHelper.AskResult result) => {
						if(result.Result == DialogHelper.DialogResult.OK) 
						{
                            List<Tag> allTags = new List<Tag>();

                            Utilities.WriteLine("Following tags will be deleted:");

		                    // Runs from the last row down so that removing a row does not shift
		                    // the indexes of rows still to be checked. Example: with rows 2 and 5
		                    // checked, row 5 goes first and row 2 keeps its index.
		                    for (int i = _tagListItem.Count - 1; i > -1; --i) 
                            {
		                        if (_selectedRowsInActionMode .Contains (i)) 
                                {
		                            TagListItem tagListItem = _tagListItem [i];
		                            tagListItem.Tag.Status = StatusType.DELETED;
		                            tagListItem.Tag.IsChanged = true;

                                    allTags.Add(tagListItem.Tag);

		                            _tagListItem.RemoveAt(i);
		                        }
		                    }

                            _adapter.NotifyDataSetChanged();

                            CoreFacade.Instance.UpdateTags(allTags);

		                    _selectedRowsInActionMode.Clear ();
		                    // Finishing the mode ends up in OnDestroyActionMode, which clears the
		                    // mode field.
		                    _actionMode.Finish ();

						} 
					});
			}

			return true;
		}

		/// <summary>
		/// Keeps the mode so other code can finish it, and sets the delete item's title from the
		/// string resources.
		/// </summary>
		public bool OnCreateActionMode (ActionMode mode, IMenu menu)
		{
			_actionMode = mode;
			MenuInflater inflater = mode.MenuInflater;
			inflater.Inflate (Resource.Menu.menu_action_tags, menu);
			menu.FindItem (Resource.Id.menu_item_tags_action_delete).SetTitle( StringResourceAccessor.GetString("DELETE") );

			return true;
		}

		public void OnDestroyActionMode (ActionMode mode)
		{
			_actionMode = null;
			_selectedRowsInActionMode.Clear();
		}

		/// <summary>
		/// Returns false because the menu needs no change after creation.
		/// </summary>
		public bool OnPrepareActionMode (ActionMode mode, IMenu menu)
		{
			return false;
		}
		#endregion

        #region overrides

		/// <summary>
		/// The Save item is shown only when receipts or stores are loaded, that is, when toggling
		/// tags has something to apply to.
		/// </summary>
		public override bool OnCreateOptionsMenu (IMenu menu)
		{
            MenuInflater inflater = new MenuInflater(this);

            if ((_receipts != null && _receipts.Count > 0) || (_stores != null && _stores.Count > 0))
            {
                inflater.Inflate(Resource.Menu.menu_with_save, menu);
                menu.FindItem(Resource.Id.menu_item_with_save_save).SetTitle(StringResourceAccessor.GetString("SAVE"));
            }
            else
                inflater.Inflate(Resource.Menu.menu_without_save, menu);

            menu.FindItem(Resource.Id.menu_item_with_save_add_tag).SetTitle(StringResourceAccessor.GetString("ADD_TAG"));

			return base.OnCreateOptionsMenu (menu);
		}

		public override bool OnOptionsItemSelected (IMenuItem item)
		{
			if (item.ItemId == Android.Resource.Id.Home) {
				OnBackPressed();
				return true;
			} 
			// Starts the create dialog with an empty name.
			if (item.ItemId == Resource.Id.menu_item_with_save_add_tag) {
				string name = "";
				CreateNewTag(name);	
				
				return true;
			}
			else if (item.ItemId == Resource.Id.menu_item_with_save_save) {
				// Save: sets _hasChanged if any loaded object is changed, persists the changed
				// objects in the core contexts and returns the flag to the caller.
				_hasChanged = false;

				if(_view_context == Constants.TAGLIST_CONTEXT_CORE_RECEIPT_TAGS || _view_context == Constants.TAGLIST_CONTEXT_IMAGE_RECEIPT_TAGS)
				{
					foreach(Receipt receipt in _receipts)
					{
						if(receipt.IsChanged)
						{
							_hasChanged = true;

                            // In the image receipt context the first changed receipt sets the flag
                            // and the loop stops; nothing is written here.
                            if(_view_context != Constants.TAGLIST_CONTEXT_CORE_RECEIPT_TAGS)
                                break;

							foreach(Tag tag in receipt.Tags)
							{
								// Locally created tags have negative identifiers; they are reset
								// to 0 with a null Id before the update so the core sees them as
								// new.
								if(tag.Identifier < 0)
								{
									tag.Identifier = 0;
									tag.Id = null;
								}
							}

							CoreFacade.Instance.UpdateReceipt(receipt, true, false);
						}
					}
				}
				else if(_view_context == Constants.TAGLIST_CONTEXT_CORE_STORE_TAGS || _view_context == Constants.TAGLIST_CONTEXT_IMAGE_STORE_TAGS)
				{
					foreach(Store store in _stores)
					{
						if(store.IsChanged)
						{
							_hasChanged = true;

                            // In the image store context the first changed store sets the flag and
                            // the loop stops, as for receipts.
                            if(_view_context != Constants.TAGLIST_CONTEXT_CORE_STORE_TAGS)
                                break;

							foreach(Tag tag in store.Tags)
							{
								if(tag.Identifier < 0)
								{	
									tag.Identifier = 0;
									tag.Id = null;
								}
							}

							CoreFacade.Instance.UpdateStore(store);
						}
					}
				}

				// Cleared before finishing so the saved state is not treated as unsaved.
				_isDirty = false;

				Intent intent = new Intent();
				intent.PutExtra("param_object_changed", _hasChanged);
				SetResult(Result.Ok, intent);

				Finish();

				return true;
			}
			return base.OnOptionsItemSelected(item);
		}


		/// <summary>
		/// Asks for a tag name and creates the tag. An empty name or a name already used in the
		/// default group reopens the dialog, keeping what was typed. In the four tagging contexts
		/// the tag stays local, is checked and set on all loaded objects until Save; in any other
		/// context it is sent to the core at once.
		/// </summary>
		public void CreateNewTag(string name)
		{
			DialogHelper dialog = new DialogHelper(SupportFragmentManager, this);
			dialog.EditValue(StringResourceAccessor.GetString("TAG_NAME"), name, false, false, false, "", (DialogHelper.EditResult result) => 
			{
			    if (result.Result == DialogHelper.DialogResult.OK)
			    {
					// Did the user enter a tag name?
					if (string.IsNullOrEmpty (result.Value1)) {
						CreateNewTag("");
					} else {						

                        // Don't allow more than one tag with the same name
                        TagGroup privateTagGroup = _tagGroups.Where(tg => tg.IsDefault).FirstOrDefault();

                        if(privateTagGroup != null && privateTagGroup.Tags.Exists(t => t.Name.ToLower() == result.Value1.ToLower()))
                        {
                            Toast toast = Toast.MakeText(this, StringResourceAccessor.GetString("TAG_ALREADY_EXISTS"), ToastLength.Long);
                            toast.SetGravity(GravityFlags.Top, 0, TOAST_GRAVITY_TOP_Y);
                            toast.Show();

                            CreateNewTag(result.Value1);

                            return;
                        }

                        Tag tag = new Tag();
						// The pre-decrement gives -1, -2 and so on, so the first new tag never
						// takes 0.
						tag.Identifier = --_newTagIdentifier; // Gives possibility to create more than one new tag
						tag.Id = System.Guid.NewGuid().ToString(); // Will be thrown away when sent up to the Middleware.
						tag.Name = result.Value1;
						tag.IsChanged = true;
						tag.NotInBackend = true;
						tag.DateCreated = System.DateTime.Now;
						tag.LastUpdated = System.DateTime.Now;
						tag.Status = StatusType.NEW;
						// New tags always go into the default group, so this needs a default group
						// to exist.
						tag.TagGroupId = _privateTagGroup.Identifier;

						if(_view_context == Constants.TAGLIST_CONTEXT_CORE_RECEIPT_TAGS 
                           || _view_context == Constants.TAGLIST_CONTEXT_CORE_STORE_TAGS
                           || _view_context == Constants.TAGLIST_CONTEXT_IMAGE_RECEIPT_TAGS
                           || _view_context == Constants.TAGLIST_CONTEXT_IMAGE_STORE_TAGS)
                        {
                            _isDirty = true;

                            // Adds the tag to the default group inside _tagGroups, the source
                            // RebuildAdapterList reads from.
                            foreach (TagGroup tagGrp in _tagGroups)
                            {
                                if(tagGrp.Identifier == _privateTagGroup.Identifier)
                                    tagGrp.AddTag(tag);
                            }

                            // Checked before the set call so the tag row shows as selected after
                            // the rebuild.
                            if(!_selectedTags.Contains(tag.Id))
                                _selectedTags.Add(tag.Id);

                            SetTagOnAllObjects(tag, _privateTagGroup);

                            RebuildAdapterList();
                            _adapter.NotifyDataSetChanged();
                        }
                        else
                        {
                            // Outside a tagging context nothing is held locally, so the temporary
                            // identifiers are cleared before the core adds the tag.
                            tag.Identifier = 0;
                            tag.Id = null;
							tag.TagGroupId = _privateTagGroup.Identifier;

							CoreFacade.Instance.AddTag (tag);

                        }
					}
			    }

				
			});
		}
			
		#endregion

		/// <summary>
		/// Replaces the search result and redraws; the caller must set _inSearchMode first, or the
		/// rebuild ignores the result.
		/// </summary>
		public void SearchAndDisplayTags(string searchString)
		{
            _tagGroupsInSearch = CoreFacade.Instance.FindTags (searchString);
			RebuildAdapterList ();
			_adapter.NotifyDataSetChanged ();
		}


        #region ITextWatcher implementation
        /// <summary>
        /// Non-empty text starts or updates a search on each change. Empty text leaves search mode
        /// and restores the full list only if a search was active, which avoids a rebuild when the
        /// field starts empty. Any exception is only logged.
        /// </summary>
        public void AfterTextChanged(IEditable s)
        {
            try
            {
                if (s.Length() >= 1)
                {
                    _latestSearch = s.ToString();
                    _inSearchMode = true;
                    SearchAndDisplayTags(_latestSearch);	
                }
                else if(_latestSearch.Length >= 1)
                {
                    _latestSearch = "";
                    _inSearchMode = false;
                    _tagGroupsInSearch.Clear();
                    RebuildAdapterList();
                    _adapter.NotifyDataSetChanged ();
                }
            }
            catch(System.Exception ex)
            {
                Utilities.WriteLine (ex.Message);
            }
        }

        public void BeforeTextChanged(ICharSequence s, int start, int count, int after)
        {
            // Nothing to do here...
        }

        public void OnTextChanged(ICharSequence s, int start, int before, int count)
        {
            // Nothing to do here...
        }
        #endregion

        #region Tag Helper methods
        /// <summary>
        /// Any context that is not a receipt context is sent to the store removal.
        /// </summary>
        protected void RemoveTagOnAllObjects(Tag tag)
        {
            if (_view_context == Constants.TAGLIST_CONTEXT_CORE_RECEIPT_TAGS || _view_context == Constants.TAGLIST_CONTEXT_IMAGE_RECEIPT_TAGS)
                RemoveTagOnAllReceipts(tag);
            else
                RemoveTagOnAllStores(tag);
        }

        /// <summary>
        /// Resets the tag's count to zero and removes it from every loaded receipt. The screen
        /// becomes dirty on the first receipt whose RemoveTag returns true and stays dirty after
        /// that.
        /// </summary>
        protected void RemoveTagOnAllReceipts(Tag tag)
        {
            if (_tagOccurences.ContainsKey(tag.Id))
                (_tagOccurences [tag.Id] as TagOccurrences).Occurrences = 0;

            foreach (Receipt receipt in _receipts)
            {
                if (!_isDirty)
                {
                    _isDirty = receipt.RemoveTag(tag);
                }
                else
                {
                    receipt.RemoveTag(tag);
                }
            }
        }

        /// <summary>
        /// Same as the receipt version, applied to the loaded stores.
        /// </summary>
        protected void RemoveTagOnAllStores(Tag tag)
        {
            if (_tagOccurences.ContainsKey(tag.Id))
                (_tagOccurences [tag.Id] as TagOccurrences).Occurrences = 0;

            foreach (Store store in _stores)
            {
                if (!_isDirty)
                {
                    _isDirty = store.RemoveTag(tag);
                }
                else
                {
                    store.RemoveTag(tag);
                }
            }
        }

        /// <summary>
        /// For groups that allow one tag only, strips every other tag of that group from each
        /// loaded receipt, resets their counts and unchecks them, so that keepTag can then be the
        /// only one.
        /// </summary>
        protected void RemoveAllTagsInGroupForAllReceipts(TagGroup group, Tag keepTag)
        {
            // Take all receipts
            foreach (Receipt receipt in _receipts)
            {
                // For each receipt, take all tag groups
                foreach (TagGroup tagGrp in receipt.TagGroups)
                {
                    // Find the tag group in question
                    if (tagGrp.Id == group.Id)
                    {
                        // The tags are collected first and removed afterwards, so removal does not
                        // run inside the enumeration of the group's tag list.
                        IList<Tag> tagsToRemove = new List<Tag>();

                        // Take all tags
                        foreach (Tag tag in tagGrp.Tags)
                        {
                            // Find one that is not the tag identifier we are about to set
                            if (tag.Id != keepTag.Id)
                            {
                                tagsToRemove.Add(tag);
                            }
                        }

                        // Remove all tags that should be removed
                        foreach (Tag tag in tagsToRemove)
                        {
                            if (_tagOccurences.ContainsKey(tag.Id))
                                (_tagOccurences [tag.Id] as TagOccurrences).Occurrences = 0;

                            _selectedTags.Remove(tag.Id);
                            receipt.RemoveTag(tag);
                        }
                        // Stops after the matching group, since each receipt is searched for that
                        // one group only.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Same as the receipt version, applied to the loaded stores.
        /// </summary>
        protected void RemoveAllTagsInGroupForAllStores(TagGroup group, Tag keepTag)
        {
            // Take all stores
            foreach (Store store in _stores)
            {
                // For each store, take all tag groups
                foreach (TagGroup tagGrp in store.TagGroups)
                {
                    // Find the tag group in question
                    if (tagGrp.Id == group.Id)
                    {
                        IList<Tag> tagsToRemove = new List<Tag>();

                        // Take all tags
                        foreach (Tag tag in tagGrp.Tags)
                        {
                            // Find one that is not the tag identifier we are about to set
                            if (tag.Id != keepTag.Id)
                            {
                                tagsToRemove.Add(tag);
                            }
                        }

                        // Remove all tags that should be removed
                        foreach (Tag tag in tagsToRemove)
                        {
                            if (_tagOccurences.ContainsKey(tag.Id))
                                (_tagOccurences [tag.Id] as TagOccurrences).Occurrences = 0;

                            _selectedTags.Remove(tag.Id);
                            store.RemoveTag(tag);
                        }
                        break;
                    }
                }
            }
        }


        /// <summary>
        /// Does nothing outside receipt and store contexts.
        /// </summary>
        protected void SetTagOnAllObjects(Tag tag, TagGroup group)
        {
            if (_view_context == Constants.TAGLIST_CONTEXT_CORE_RECEIPT_TAGS || _view_context == Constants.TAGLIST_CONTEXT_IMAGE_RECEIPT_TAGS)
                SetTagOnAllReceipts(tag, group);
            else if (_view_context == Constants.TAGLIST_CONTEXT_CORE_STORE_TAGS || _view_context == Constants.TAGLIST_CONTEXT_IMAGE_STORE_TAGS)
                SetTagOnAllStores(tag, group);
        }

        /// <summary>
        /// Sets the count to the number of loaded receipts, so the tag shows as on all of them,
        /// then adds it to each receipt. A group that allows one tag first loses its other tags.
        /// </summary>
        protected void SetTagOnAllReceipts(Tag tag, TagGroup group)
        {
            if (!_tagOccurences.ContainsKey(tag.Id))
            {
                _tagOccurences.Add(tag.Id, new TagOccurrences { Id = tag.Id, Occurrences = _receipts.Count });
            }
            else
                (_tagOccurences [tag.Id] as TagOccurrences).Occurrences = _receipts.Count;

            if (group.IsMultipleTagsAllowed)
            {
                foreach (Receipt receipt in _receipts)
                {
                    receipt.AddTag(tag, group.Id);
                }
            }
            else
            {
                RemoveAllTagsInGroupForAllReceipts(group, tag);

                foreach (Receipt receipt in _receipts)
                {
                    receipt.AddTag(tag, group.Id);
                }
            }
        }

        /// <summary>
        /// Same as the receipt version, counting and tagging the loaded stores.
        /// </summary>
        protected void SetTagOnAllStores(Tag tag, TagGroup group)
        {
            if (!_tagOccurences.ContainsKey(tag.Id))
            {
                _tagOccurences.Add(tag.Id, new TagOccurrences { Id = tag.Id, Occurrences = _stores.Count });
            }
            else
                (_tagOccurences [tag.Id] as TagOccurrences).Occurrences = _stores.Count;
            
            if (group.IsMultipleTagsAllowed)
            {
                foreach (Store store in _stores)
                {
                    store.AddTag(tag, group.Id);
                }
            }
            else
            {
                RemoveAllTagsInGroupForAllStores(group, tag);

                foreach (Store store in _stores)
                {
                    store.AddTag(tag, group.Id);
                }
            }
        }

        #endregion

        #region helper class
        /// <summary>
        /// How many of the loaded receipts or stores carry the tag with this Id; HandleSelect
        /// compares it with the object count to choose between setting and removing.
        /// </summary>
        public class TagOccurrences
        {
            protected string _id;
            public string Id
            {
                get{ return _id; }
                set{ _id = value; }
            }

            protected int _occurrences;
            public int Occurrences
            {
                get{ return _occurrences; }
                set{ _occurrences = value; }
            }
        }
        #endregion
    }
}
