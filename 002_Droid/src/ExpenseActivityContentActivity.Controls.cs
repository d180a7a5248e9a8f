/*
 * Builds and wires the on-screen controls of the expense content activity and routes user edits
 * back into the shared core facade. Views carry Java-side tag objects (Tag,
 * CustomFieldDefinitionTag, CostCenterAndProjectSpinnerTag) that hold their handlers and data, and
 * this activity, as the click, touch and item-click listener, reads those tags to decide what to
 * do. CreateControl turns each visible custom field definition into a view, records it in
 * _customViews and appends it to _root. Edits go through SetValue or SetListValue, which mark the
 * screen dirty before forwarding to CoreFacade. Script callbacks such as PropertyChanged hand
 * _customViews to CustomFieldHelper so it can update the views already built.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Text;

using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.jint;
using Android.Graphics.Drawables;

using com.torrolix.mobile.core;

using Android.Support.Design.Widget;

using Android.Media;
using Android.Graphics;
using Android.Provider;
using System.Text;
using Android.Content;
using Android.Views.InputMethods;
using Android.Support.V7.App;
using Android.Support.V7.Widget;

using com.torrolix.mobile.resources;

namespace com.torrolix.mobile.droid
{
    #region ExpenseActivityContentActivity

	public partial class ExpenseActivityContentActivity : 
	BaseAppcompatActivity, 
	View.IOnClickListener, 
	IJintScriptCallback, 
	AdapterView.IOnItemClickListener,
	View.IOnTouchListener
	{
		/// <summary>
		/// Per-view state stored in View.Tag; it derives from Java.Lang.Object because a view's tag
		/// must be a Java-side object. It holds the view's id, root and index, and the click, text
		/// and focus handlers invoked through it.
		/// </summary>
		protected class Tag : Java.Lang.Object
		{
			public int ViewId { get; set; }
			public View RootView { get; set; }
			public View TheView { get; set; }
			public int			UniqueID { get; set; }
			public string		UniqueIDString { get; set; }
			public int			ViewIndex { get; set; }
			public Action<View> Dispatch { get; set; }
			public Action<View, string> TextWatcherHandler { get; set; }
			public Action<bool, string> OnFocusChangedHandler { get; set; }
            public ExpenseHolder ExpenseHolder;

		}
		/// <summary>
		/// Recipient entry; Identifier is matched against Tag.UniqueID of the delete button when a
		/// row is removed.
		/// </summary>
		public class Recipient
		{
			public string EMail { get; set; }
			public int Identifier { get; set; }
		}

        /// <summary>
        /// Asks for confirmation and, on OK only, removes the recipient whose Identifier equals the
        /// clicked view's Tag.UniqueID from both _recipients and the recipients table.
        /// </summary>
        private void HandleDeleteRecipient(View view)
        {
            var callback = new DialogHelper(SupportFragmentManager, this, null);
            callback.AskForConfirmation(StringResourceAccessor.GetString("WARNING"), StringResourceAccessor.GetString("CONFIRM_REMOVE_RECIPIENT"), StringResourceAccessor.GetString("OK"), StringResourceAccessor.GetString("CANCEL"), new DialogHelper.HandleAskResult((result) =>
            {
                if (result.Result == DialogHelper.DialogResult.OK)
                {
                    var tag = view.Tag as Tag;
                    // The table row is two tag levels up: the clicked view's tag points to a root
                    // view, and that root view's own tag points to the row.
                    var tr = (tag.RootView.Tag as Tag).RootView;

                    if (tag != null)
                    {
                        var recipient = _recipients.Find((r) => r.Identifier == tag.UniqueID);

                        // The screen is marked dirty only when a matching recipient exists, so a
                        // stale button changes nothing.
                        if (recipient != null)
                        {
                            SetDirty(true);

                            _recipients.Remove(recipient);

                            _recipientsTableLayout.RemoveView(tr);
                        }
                    }
                }
            }));
        }

		/// <summary>
		/// Keeps _views and _root in step: with index &gt;= 0 the view goes to the same position in
		/// both, otherwise it is appended to both. An existing Tag is kept as is, so viewId is
		/// applied only when the view had none.
		/// </summary>
		protected void AddView(View view, int viewId, int index = -1)
		{
			var added = view.Tag as Tag;

			if (added == null)
			{
				added = new Tag () { ViewId = viewId };
				view.Tag = added;
			}

			if (index >= 0) 
			{
				_views.Insert(index, view);
				_root.AddView(view, index);
			} 
			else 
			{
				_views.Add (view);
				_root.AddView (view);
			}
		}


		/// <summary>
		/// Renumbers ViewIndex from 0 in _views order, e.g. three views get 0, 1 and 2; this is
		/// needed after an insert through AddView, which leaves the old indexes shifted.
		/// </summary>
		protected void RecalcViewIndexes()
		{
			_current_view_index = 0;

			foreach (var view in _views)
				(view.Tag as Tag).ViewIndex = _current_view_index++;
		}

		/// <summary>
		/// Stores the click handler in the view's Tag and enables or disables the click path based
		/// on read-only mode.
		/// </summary>
		protected void SetDispatcher(View view, int id, Action<View> dispatcher, bool overrideReadonlyStatus = false, bool invertReadonly = false)
		{
			// overrideReadonlyStatus always enables; otherwise invertReadonly decides. Example:
			// _readonly = true with invertReadonly = false gives false, and with invertReadonly =
			// true gives true.
			var enableCallbacks = overrideReadonlyStatus || ((invertReadonly) ? _readonly : !_readonly);

			var desc = view.Tag as Tag;

			if (desc == null)
			{
				desc = new Tag () { ViewId = id, TheView = view };
				view.Tag = desc;
			}

			desc.Dispatch = dispatcher;

			if (enableCallbacks) {
				view.SetOnClickListener(this);
			} else  {
				view.SetOnClickListener(null);
			}

			var et = view as EditText;

			if (et != null)
			{
				SetEditTextEnableStatus(et, enableCallbacks);

				// A non-focusable EditText does not open the keyboard, so a tap reaches the click
				// listener and the dispatcher instead.
				et.Focusable = false;
			}

			// Enabled views get a pressed-state background, disabled ones a transparent one, so
			// they show no touch feedback.
			view.SetBackgroundDrawable(enableCallbacks ? Helpers.GetStateListDrawable(view.Background) : Helpers.GetTransparentStateListDrawable(view.Background));
		}

		/// <summary>
		/// Mirrors the callback flag onto EditText.Enabled.
		/// </summary>
		private void SetEditTextEnableStatus(EditText et, bool enableCallbacks)
		{
			if (enableCallbacks) {
				et.Enabled = true;
			} else {
				et.Enabled = false;
			}
		}

		/// <summary>
		/// Returns true for every call, so a property change is never vetoed here.
		/// </summary>
		public bool BeforePropertyChanged(object[] definitions)
		{
			return true;
		}

		/// <summary>
		/// Lets CustomFieldHelper update the views in _customViews after a script changes field
		/// values.
		/// </summary>
		public void PropertyChanged(object[] objDefinitions)
		{
			CustomFieldHelper.PropertyChanged (objDefinitions, this, _customViews);
		}

		/// <summary>
		/// Same as PropertyChanged, for changes to a field's status.
		/// </summary>
		public void PropertyStatusChanged(object[] objDefinitions)
		{
			CustomFieldHelper.PropertyStatusChanged (objDefinitions, this, _customViews);
		}

		public void ExternalReceiptLoaded(Object receipt)
		{
		}

        /// <summary>
        /// Shows a confirmation titled with the field name and reports the answer to the core. No
        /// dialog appears if the key matches no definition.
        /// </summary>
        public void Confirm(string definitionId, string dialogText)
        {
            Utilities.WriteLine ("Confirm");

            var definition = CoreFacade.Instance.GetCustomFieldByKey(definitionId);

            if (definition != null) {
                var helper = new DialogHelper(SupportFragmentManager, this, null);
                helper.AskForConfirmation (CoreFacade.Instance.GetCustomFieldDefinitionName (definition), dialogText, StringResourceAccessor.GetString ("OK"), StringResourceAccessor.GetString ("CANCEL"), new DialogHelper.HandleAskResult ((DialogHelper.AskResult result) => {
                    // Only OK marks the screen dirty and rebuilds the options menu; CANCEL reports
                    // false, and any other result reports nothing.
                    if (result.Result == DialogHelper.DialogResult.OK) {
                        SetDirty (true);
                        InvalidateOptionsMenu ();
                        CoreFacade.Instance.OnClickResponse (definition, true);
                    } else if (result.Result == DialogHelper.DialogResult.CANCEL) {
                        CoreFacade.Instance.OnClickResponse (definition, false);
                    }
                }));
            }
        }

        /// <summary>
        /// Returns null regardless of arguments.
        /// </summary>
        public string JsonIfyContainer (bool includeImages, bool populateContainerObject = true)
        {
            return null;
        }

		#region AdapterView.IOnItemClickListener Members

		/// <summary>
		/// Handles a pick in a searchable list dropdown. The definition is taken from the clicked
		/// view's tag, and the picked value from CustomFieldHelper's callback.
		/// </summary>
		public void OnItemClick(AdapterView parent, View view, int position, long id)
		{
            var tag = view.Tag as CustomFieldDefinitionTag;

            CustomFieldHelper.OnItemClick (parent, view, position, id, (def, tag2) => {
                SetListValue (tag.CustomFieldDefinition, tag2);
                return 1;});
        }

		#endregion

		#region View.IOnTouchListener Members

		/// <summary>
		/// Handles taps on the clear icon drawn at the right edge of cost center, project and list
		/// fields.
		/// </summary>
		public bool OnTouch(View v, MotionEvent e)
		{
            var csTag = v.Tag as ExpenseActivityContentActivity.CostCenterAndProjectSpinnerTag;

            if (csTag != null)
            {
                var et = v as EditText;

                // Index 2 of GetCompoundDrawables is the right-hand drawable; the check tests
                // whether the touch lies within its width from the right edge.
                if (e.RawX >= et.Right - et.GetCompoundDrawables()[2].Bounds.Width())
                {
                    // The clear happens only on finger-up. Every action inside the icon zone still
                    // returns true, so the EditText does not also handle the touch.
                    if (e.Action == MotionEventActions.Up)
                    {
                        if (csTag.SelType == CostCenterAndProjectSpinnerTag.SelectionType.COSTCENTER)
                        {
                            // Resetting the spinner position to -1 and the report's CostCenterId
                            // to null before repopulating leaves the field with no selection.
                            _spinnerSelectionCostCenter = -1;

                            CoreFacade.Instance.ExpenseReportTransaction.Report.CostCenterId = null;

                            PopulateCostCenterData();

                            SetDirty(true);
                        }
                        else if (csTag.SelType == CostCenterAndProjectSpinnerTag.SelectionType.PROJECT)
                        {
                            _spinnerSelectionProject = -1;

                            CoreFacade.Instance.ExpenseReportTransaction.Report.ProjectId = null;

                            PopulateProjectData();

                            SetDirty(true);
                        }                       
                    }

                    return true;
                }
            }
            else
            {
                // Other fields use CustomFieldHelper's touch test; its callback clears the list
                // value with an empty tag (Id and Value null, SortOrder -1).
                var tag = v.Tag as CustomFieldDefinitionTag;

                return CustomFieldHelper.OnTouch (v, e, (arg1, arg2) => {
                    CoreFacade.Instance.SetListValue (tag.CustomFieldDefinition, new CustomFieldValueTag () {
                        Id = null,
                        Value = null,
                        SortOrder = -1
                    });
                    SetDirty(true);
                    return 1; });
            }

            // Reached for cost center and project fields when the touch is outside the icon, so
            // normal EditText handling goes on.
            return false;
		}

		#endregion

		/// <summary>
		/// Builds one view for a custom field definition according to its control type and adds it
		/// to _root. Invisible definitions produce nothing, while Hidden ones are built but set to
		/// Gone, so scripts can show them later.
		/// </summary>
		private void CreateControl(CustomFieldDefinition def)
		{
			if (!def.Visible)
				return;

			View view = null;

			ProgressBar progress = null;

			TextInputLayout til = null;

			CustomFieldDefinitionTag cft = null;

			Drawable d = null;

			switch (def.ControlType)
			{
			case CustomFieldControlType.HEADER:
                view = CreateHeaderView(def.Placeholder);
				((view as View)).Tag = new CustomFieldDefinitionTag () { CustomFieldDefinition = def };
				
				if (def.Hidden) {
					((view as View)).Visibility = ViewStates.Gone;
				}
				break;

			case CustomFieldControlType.TEXT:
			case CustomFieldControlType.READONLY_TEXT:
				// Text fields share the field_with_progress layout: a TextInputLayout plus a
				// ProgressBar, both recorded in the CustomFieldDefinitionTag.
				view = LayoutInflater.Inflate(Resource.Layout.field_with_progress, null);
				til = view.FindViewById<TextInputLayout>(Resource.Id.TextInputLayout);
				progress = view.FindViewById<ProgressBar> (Resource.Id.Progress);

				view.Tag = cft = new CustomFieldDefinitionTag () { 
					CustomFieldDefinition = def,
					SubView = til,
					ProgressBar = progress,
					RootView = view
				};

				til.Hint = def.Placeholder;
				// The initial text is set before AfterTextChanged is attached, so loading the
				// stored value does not save it back or mark the screen dirty.
				til.EditText.Text = def.SelectedValue;
                
			    if (def.ControlType == CustomFieldControlType.READONLY_TEXT)
			    {
			        til.EditText.Enabled = false;
			    }
			    else
			    {
				    til.EditText.Enabled = !def.Disabled;
			    }

				til.EditText.InputType = InputTypes.ClassText | InputTypes.TextFlagCapSentences;
				til.EditText.SetSingleLine (true);

				// When cft.DoSave is false, one change is skipped and DoSave is turned back on.
				// This lets code set the text without saving it, one change at a time.
				til.EditText.AfterTextChanged += (object sender, Android.Text.AfterTextChangedEventArgs e) => {
					if (cft.DoSave) {
						SetValue (def, e.Editable.ToString ());
					} else {
						cft.DoSave = true;
					}
				};

		        _customViews.Add(def.Id, view);

				if (def.Hidden) {
					view.Visibility = ViewStates.Gone;
				}
				break;


			case CustomFieldControlType.MULTI_LINE_TEXT:
				view = LayoutInflater.Inflate(Resource.Layout.field_with_progress, null);
				til = view.FindViewById<TextInputLayout>(Resource.Id.TextInputLayout);
				progress = view.FindViewById<ProgressBar> (Resource.Id.Progress);

				view.Tag = cft = new CustomFieldDefinitionTag () { 
					CustomFieldDefinition = def,
					SubView = til,
					ProgressBar = progress,
					RootView = view
				};

				til.Hint = def.Placeholder;
				til.EditText.InputType = InputTypes.TextFlagMultiLine | InputTypes.TextFlagCapSentences;
				til.EditText.Text = def.SelectedValue;
				til.EditText.Enabled = !def.Disabled;

				til.EditText.AfterTextChanged += (object sender, Android.Text.AfterTextChangedEventArgs e) => {
					if (cft.DoSave) {
						SetValue (def, e.Editable.ToString ());
					} else {
						cft.DoSave = true;
					}
				};

                // This branch registers the TextInputLayout itself under the field id, while the
                // other branches register the inflated root view.
                _customViews.Add(def.Id, til);

				if (def.Hidden) {
					view.Visibility = ViewStates.Gone;
				}
				break;


			case CustomFieldControlType.DOUBLE:
			case CustomFieldControlType.INTEGER:
				view = LayoutInflater.Inflate(Resource.Layout.field_with_progress, null);
				til = view.FindViewById<TextInputLayout>(Resource.Id.TextInputLayout);
				progress = view.FindViewById<ProgressBar> (Resource.Id.Progress);

				view.Tag = cft = new CustomFieldDefinitionTag () { 
					CustomFieldDefinition = def,
					SubView = til,
					ProgressBar = progress,
					RootView = view
				};

				til.Hint = def.Placeholder;

				// DOUBLE allows a decimal point and a sign; INTEGER allows only plain digits.
				if (def.ControlType == CustomFieldControlType.DOUBLE) {
					til.EditText.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal | InputTypes.NumberFlagSigned;
				} else {
					til.EditText.InputType = InputTypes.ClassNumber;
				}
					
				// A definition without a value shows an empty box instead of SelectedValue.
				til.EditText.Text = def.HasValue ? def.SelectedValue : "";
				til.EditText.Enabled = !def.Disabled;

				til.EditText.AfterTextChanged += (object sender, Android.Text.AfterTextChangedEventArgs e) => {
					if (cft.DoSave) {
						SetValue (def, e.Editable.ToString ());
					} else {
						cft.DoSave = true;
					}
				};

                _customViews.Add(def.Id, view);

				if (def.Hidden) {
					view.Visibility = ViewStates.Gone;
				}
				break;

			case CustomFieldControlType.LIST:
				view = LayoutInflater.Inflate(Resource.Layout.field_with_progress, null);
				til = view.FindViewById<TextInputLayout>(Resource.Id.TextInputLayout);
				progress = view.FindViewById<ProgressBar> (Resource.Id.Progress);

				view.Tag = cft = new CustomFieldDefinitionTag () { 
					CustomFieldDefinition = def,
					SubView = til,
					ProgressBar = progress,
					RootView = view
				};

				til.Hint = def.Placeholder;

				// Input type Null with Focusable off means no keyboard; the value can only be
				// picked through the Click dialog below.
				til.EditText.InputType = InputTypes.Null;
				til.EditText.Focusable = false;

				// The display text is looked up from the list when there is no search handler and
				// a ListId exists; otherwise the cached selectedItem, then the raw SelectedValue,
				// is used.
				if (!def.HasOnSearchHandler && !string.IsNullOrEmpty(def.ListId)) {
					til.EditText.Text = CoreFacade.Instance.GetCustomFieldListValue (def.SelectedValue, def.ListId);
				} else if (def.selectedItem != null) {
					til.EditText.Text = def.selectedItem.Value;
				} else {
					til.EditText.Text = def.SelectedValue;
				}

				// Only optional lists get the 20dp clear icon and touch listener; a mandatory list
				// cannot be emptied this way.
				if (!def.Mandatory) {
					d = Resources.GetDrawable(Resource.Drawable.x_pressed);
					d.SetBounds(0, 0, (int)(ScreenMetrics.DpToPixels(20.0f, this)), (int)(ScreenMetrics.DpToPixels(20.0f, this)));

					til.EditText.SetCompoundDrawables(null, null, d, null);
					til.EditText.SetOnTouchListener(this);
				}

				til.EditText.Enabled = !def.Disabled;

				til.EditText.Click += (object sender, EventArgs e) => {
					Helpers.HideSoftKeyboard(this);

					var list = CoreFacade.Instance.GetCustomFieldScriptList (def.ListId);

					// Empty or missing lists open no dialog.
					if (list != null && list.Values != null && list.Values.Count > 0)
					{
						// Preselects the entry whose Id equals SelectedValue. Example: ids A, B, C
						// with B stored give index 1, and an unknown id falls back to 0.
						var index = list.Values.FindIndex (val => val.Id == def.SelectedValue);

						var helper = new DialogHelper(SupportFragmentManager, this, null);
						helper.AskForOption(def.Placeholder, list.Values.Select(val => val.Value).ToArray(), index >= 0 ? index : 0, (result) => {
							if (result.Result == DialogHelper.DialogResult.OK) {
								var item = list.Values[result.Selected];

								til.EditText.Text = item.Value;

                                var value = new CustomFieldValueTag() { Id = item.Id, Value = item.Value, SortOrder = item.SortOrder };

								SetListValue(def, value);
							}    
						}, true);
					}
				};

                _customViews.Add(def.Id, view);

                if (def.Hidden)
                {
                    view.Visibility = ViewStates.Gone;
                }
                break;

			case CustomFieldControlType.LIST_SEARCHABLE:
				// Uses the extendable-list layout, which holds an AutoCompleteTextView for search
				// results.
				view = LayoutInflater.Inflate(Resource.Layout.field_extendable_list_with_progress, null);
				til = view.FindViewById<TextInputLayout>(Resource.Id.TextInputLayout);
				progress = view.FindViewById<ProgressBar> (Resource.Id.Progress);

				view.Tag = cft = new CustomFieldDefinitionTag () { 
					CustomFieldDefinition = def,
					SubView = til,
					ProgressBar = progress,
					RootView = view
				};

				til.Hint = def.Placeholder;

				if (!def.HasOnSearchHandler && !string.IsNullOrEmpty(def.ListId)) {
					til.EditText.Text = CoreFacade.Instance.GetCustomFieldListValue (def.SelectedValue, def.ListId);
				} else if (def.selectedItem != null) {
					til.EditText.Text = def.selectedItem.Value;
				} else {
					til.EditText.Text = def.SelectedValue;
				}

				// The clear icon is added whether or not the field is mandatory.
				d = Resources.GetDrawable(Resource.Drawable.x_pressed);
				d.SetBounds(0, 0, (int)(ScreenMetrics.DpToPixels(20.0f, this)), (int)(ScreenMetrics.DpToPixels(20.0f, this)));

				til.EditText.SetCompoundDrawables(null, null, d, null);
				til.EditText.SetOnTouchListener(this);

				til.EditText.Enabled = !def.Disabled;

				var actv = view.FindViewById<AutoCompleteTextView>(Resource.Id.AutoCompleteDropdown);
				// Threshold 1 starts suggestions after one typed character.
				actv.Threshold = 1;
				actv.OnItemClickListener = this;
			    // Sharing the root view's tag lets OnItemClick and the search delegate reach this
			    // field's definition.
			    actv.Tag = view.Tag;
				actv.Adapter = new SearchViewAdapter(this, (query, tag) => {
					if (def.HasOnSearchHandler) {
						// Search exceptions are logged and turned into an empty list, so a failing
						// script shows no suggestions instead of crashing. The last results are
						// kept in SearchItems.
						try {
							var result = CoreFacade.Instance.OnSearch(def, query);

							(tag as CustomFieldDefinitionTag).SearchItems = result;

							return result;
						} catch (Exception ex) {
							Utilities.WriteLine("OnSearch exception: {0}", ex.Message);
						}

						return new List<SearchItem> ();
					} else {
						return new List<SearchItem> ();
					}
				}, view.Tag as CustomFieldDefinitionTag, true, actv, Resource.Layout.dropdownlist_item);
				actv.FocusChange += (object sender, View.FocusChangeEventArgs e) => {
					if (e.HasFocus) {
						// Gaining focus with empty text runs an empty search, so the list can be
						// browsed without typing.
						if (til.EditText.Length() == 0) {
							((SearchViewAdapter.SearchFilter)((SearchViewAdapter)actv.Adapter).Filter).Search("");
						}
					}
				};

				_customViews.Add(def.Id, view);

				if (def.Hidden) {
					view.Visibility = ViewStates.Gone;
				}
				break;

			case CustomFieldControlType.DATE:
				view = LayoutInflater.Inflate(Resource.Layout.field_with_progress, null);
				til = view.FindViewById<TextInputLayout>(Resource.Id.TextInputLayout);
				progress = view.FindViewById<ProgressBar> (Resource.Id.Progress);

				view.Tag = cft = new CustomFieldDefinitionTag () { 
					CustomFieldDefinition = def,
					SubView = til,
					ProgressBar = progress,
					RootView = view
				};

				til.Hint = def.Placeholder;

				til.EditText.InputType = InputTypes.Null;
				til.EditText.Focusable = false;
				// The date is shown in local time; the value saved after editing is
				// def.SelectedValue, read after def.Date has been updated.
				til.EditText.Text = def.DateInLocalTime;
				til.EditText.Enabled = !def.Disabled;

				til.EditText.Click += (object sender, EventArgs e) => {
					Helpers.HideSoftKeyboard(this);

					var helper = new DialogHelper(SupportFragmentManager, this, null);
					helper.EditDate(def.Name, def.Date, result => {
						if (result.Result == DialogHelper.DialogResult.OK) {
							def.Date = result.Date;
							til.EditText.Text = def.DateInLocalTime;

							SetValue(def, def.SelectedValue);
						}});
				};

			    _customViews.Add(def.Id, view);

				if (def.Hidden) {
					view.Visibility = ViewStates.Gone;
				}
				break;

			// These types produce no view; view stays null and nothing is added to _root.
			case CustomFieldControlType.DATE_TIME:
			case CustomFieldControlType.ACCOUNTING:
			case CustomFieldControlType.EXPENSE_REPORT:
				break;
			}

            if (view != null)
            {
                _root.AddView(view);
            }
		}

        /// <summary>
        /// Builds a 35dp-high dark gray bar with the text centered in upper case; it uses
        /// list-style layout parameters.
        /// </summary>
        private View CreateHeaderView(string text)
        {
            var frameLayout = new FrameLayout(this);
            var alp = new AbsListView.LayoutParams(ViewGroup.LayoutParams.MatchParent, (int)ScreenMetrics.DpToPixels(35.0f, this));
            frameLayout.SetBackgroundColor(Resources.GetColor(Resource.Color.darkGray));
            frameLayout.LayoutParameters = alp;

            var textView = new TextView(this);
            textView.Text = text.ToUpper();

            var tav = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            tav.Gravity = GravityFlags.Center;
            textView.LayoutParameters = tav;
            
            frameLayout.AddView(textView);

            return frameLayout;
        }
        
		/// <summary>
		/// All field edits funnel through here or SetListValue, so the dirty flag is set before the
		/// core sees the change.
		/// </summary>
		private void SetValue(CustomFieldDefinition def, string value)
		{
			SetDirty (true);

            CoreFacade.Instance.SetValue(def, value);
		}

        private void SetListValue(CustomFieldDefinition def, CustomFieldValueTag tag)
        {
            SetDirty(true);

            CoreFacade.Instance.SetListValue(def, tag);
        }

                /// <summary>
                /// Wraps an ExpenseRecord in a Java-side object so it can be attached where Android
                /// needs one, as with the ExpenseHolder field of Tag.
                /// </summary>
                protected class ExpenseHolder : Java.Lang.Object
                {
                    public ExpenseRecord Expense;
                }
		
        /// <summary>
        /// Row data for the cost center and project spinners; Type marks whether a row is a heading
        /// or a selectable entry, and SelType which report field it belongs to.
        /// </summary>
        public class CostCenterAndProjectSpinnerTag : Java.Lang.Object
        {
            /// <summary>
            /// TYPE rows are headings, disabled in the adapter; SELECTION rows can be picked.
            /// </summary>
            public enum RowType
            {
                TYPE,
                SELECTION
            }

            public enum SelectionType
            {
                UNKNOWN,
                COSTCENTER,
                PROJECT
            }

            protected string _value;
            public string Value
            {
                get { return _value; }
                set { _value = value; }
            }

            protected RowType _type;
            public RowType Type
            {
                get { return _type; }
                set { _type = value; }
            }

            protected int _position;
            public int Position
            {
                get { return _position; }
                set { _position = value; }
            }

            protected SelectionType _selectionType;
            public SelectionType SelType
            {
                get { return _selectionType; }
                set { _selectionType = value; }
            }

            protected string _id;
            public string Id
            {
                get { return _id; }
                set { _id = value; }
            }
        }

        /// <summary>
        /// Spinner adapter over a fixed list of rows; it builds a new row view on each request
        /// instead of reusing convertView.
        /// </summary>
        public class CostCenterAndProjectsSpinnerAdapter : BaseAdapter<CostCenterAndProjectSpinnerTag>
        {
            protected ExpenseActivityContentActivity _activity;
            protected List<CostCenterAndProjectSpinnerTag> _items;

            public CostCenterAndProjectsSpinnerAdapter(ExpenseActivityContentActivity activity, List<CostCenterAndProjectSpinnerTag> items)
            {
                _items = items;
                _activity = activity;
            }

            public override int Count
            {
                get
                {
                    return _items.Count;
                }
            }

            /// <summary>
            /// Returning false makes the spinner ask IsEnabled for each row, which is how heading
            /// rows become unselectable.
            /// </summary>
            public override bool AreAllItemsEnabled()
            {
                return false;
            }

            public override bool IsEnabled(int position)
            {
                if (_items[position].Type == CostCenterAndProjectSpinnerTag.RowType.TYPE)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }

            public override View GetDropDownView(int position, View convertView, ViewGroup parent)
            {
                return GetCustomView(position, convertView, parent, true);
            }

            /// <summary>
            /// Every row reports id 0, so callers must work from positions or the row's tag.
            /// </summary>
            public override long GetItemId(int position)
            {
                return 0;
            }

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                return GetCustomView(position, convertView, parent, false);
            }

            public override CostCenterAndProjectSpinnerTag this[int index] 
            {
                get
                {
                    return _items[index];
                }
            }

            /// <summary>
            /// Picks the layout by row type and mode. A heading uses spinnerheading; a selectable
            /// row 0 uses spinnerhintlogo in the dropdown and spinnerselection in the closed
            /// spinner; other selectable rows use spinnerselection in the dropdown.
            /// </summary>
            protected View GetCustomView(int position, View convertView, ViewGroup parent, bool dropDown = false)
            {
                CostCenterAndProjectSpinnerTag tag = _items[position];

                View row = null;

                if (row == null)
                {
                    if (tag.Type == CostCenterAndProjectSpinnerTag.RowType.TYPE)
                    {
                        row = _activity.LayoutInflater.Inflate(Resource.Layout.spinnerheading, parent, false);
                    }
                    else if (tag.Type == CostCenterAndProjectSpinnerTag.RowType.SELECTION)
                    {
                        if (position == 0 & dropDown == true)
                        {
                            row = _activity.LayoutInflater.Inflate(Resource.Layout.spinnerhintlogo, parent, false);
                        }
                        else if (dropDown == true || position == 0)
                        {
                            row = _activity.LayoutInflater.Inflate(Resource.Layout.spinnerselection, parent, false);
                        }
                    }
                }

                // The row keeps its tag so listeners can read the selected entry's Id and Value.
                row.Tag = tag;

                var textView = row.FindViewById<TextView>(Resource.Id.textView);
                textView.Text = tag.Value;

                return row;
            }
        }
	}
    #endregion
}
