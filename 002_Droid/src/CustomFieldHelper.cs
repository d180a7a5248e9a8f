/*
 * Builds Android input views for custom field definitions and keeps them in step with later
 * definition updates. CreateControl inflates a layout for each control type and adds it to the
 * root layout. It stores a CustomFieldDefinitionTag on the view and registers the view in the
 * caller's hashtable under the definition Id. User edits go back through SetValue and
 * SetListValue, which use a caller-supplied function when one is given and CoreFacade.Instance
 * otherwise. The activity itself is registered as the touch and item-click listener, and OnTouch
 * and OnItemClick carry those signatures. PropertyChanged and PropertyStatusChanged look views up
 * in the same hashtable, so they only reach controls CreateControl has already built.
 */
#region Using Directives

using System;
using System.Collections;
using System.Linq;

using Android.Support.V7.App;
using Android.Support.V4.App;
using Android.Widget;
using Android.OS;
using Android.Views;
using Android.Graphics;
using Android.Text;
using Android.App;
using Android.Support.Design.Widget;

using com.torrolix.mobile.core.BL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using com.torrolix.mobile.core.jint;
using com.torrolix.mobile.core;
using Android.Graphics.Drawables;
using Android.Content;

#endregion

namespace com.torrolix.mobile.droid
{
    /// <summary>
    /// Holds no state of its own. The view map is passed in by the caller, and each control's state
    /// lives in the CustomFieldDefinitionTag stored in the view's Tag, which the event handlers and
    /// update methods read back.
    /// </summary>
    public static class CustomFieldHelper
    {
        /// <summary>
        /// Routes a plain value change either to the caller's function, whose result is returned,
        /// or to CoreFacade.Instance.SetValue, after which 1 is returned. The callers in this class
        /// ignore the result, so passing no function means every edit is stored through the core
        /// facade.
        /// </summary>
        static int SetValue(CustomFieldDefinition def, string value, Func<CustomFieldDefinition, string, int> setValueFunc)
        {
            if (setValueFunc == null)
                CoreFacade.Instance.SetValue(def, value);
            else
                return setValueFunc(def, value);
            return 1;
        }

        /// <summary>
        /// Routes list selections the same way as SetValue: a caller-supplied function wins and its
        /// result is returned; otherwise CoreFacade.Instance.SetListValue is called and 1 is
        /// returned. The tag carries the Id, display Value and SortOrder of the chosen item.
        /// OnTouch sends an empty Id with a null Value to clear a list.
        /// </summary>
        static int SetListValue(CustomFieldDefinition def, CustomFieldValueTag tag, Func<CustomFieldDefinition, CustomFieldValueTag, int> setListValueFunc)
        {
            if (setListValueFunc == null)
                CoreFacade.Instance.SetListValue(def, tag);
            else
                return setListValueFunc(def, tag);
            return 1;
        }

        /// <summary>
        /// Builds one control for def and adds it to root; nothing is created for HEADER or unknown
        /// types. _customViews.Add on a Hashtable throws ArgumentException when the key already
        /// exists, so each def.Id may be registered only once per map. The optional functions
        /// replace the core facade as the store for edits. OriginalExpenseRecord is only handed to
        /// GetPlaceholder for the hint text.
        /// </summary>
        public static void CreateControl(CustomFieldDefinition def, AppCompatActivity context, Hashtable _customViews, LinearLayout root, Organization organization, View.IOnFocusChangeListener focusListener,
                                         Func<CustomFieldDefinition, string, int> setValueFunc = null, Func<CustomFieldDefinition, CustomFieldValueTag, int> setListValueFunc = null, ExpenseRecord OriginalExpenseRecord = null)
        {
            // Definitions that are not Visible get no view and no map entry. Hidden ones below are
            // built and only collapsed with ViewStates.Gone, so later updates can show them again.
            if (!def.Visible)
                return;

            LayoutInflater inflater = LayoutInflater.FromContext(context);
            View view = null;
            TextInputLayout topLMain = null;
            CustomFieldDefinitionTag tag = null;
            Drawable l_drawable = null;
            

            switch (def.ControlType)
            {
                
                // Both types share one text layout; READONLY_TEXT differs only in being always
                // disabled and skipping branding.
                case CustomFieldControlType.MULTI_LINE_TEXT:
                case CustomFieldControlType.READONLY_TEXT:
                    view = inflater.Inflate(Resource.Layout.CustomField, null);                    
                    root.AddView(view);
                    topLMain = view.FindViewById<TextInputLayout>(Resource.Id.textInputLayout1);
                    // tag is captured by the AfterTextChanged closure below, which reads its
                    // DoSave flag on every edit.
                    view.Tag = tag = new CustomFieldDefinitionTag() { CustomFieldDefinition = def, SubView = topLMain, RootView = view };
                    topLMain.Hint = def.GetPlaceholder(OriginalExpenseRecord);
                    // The text is set before the AfterTextChanged handler is attached, so filling
                    // in the initial value does not trigger a save.
                    topLMain.EditText.Text = def.SelectedValue;
                    if (def.ControlType == CustomFieldControlType.READONLY_TEXT)
                        topLMain.EditText.Enabled = false;
                    else
                        topLMain.EditText.Enabled = !def.Disabled;


                    topLMain.EditText.InputType = InputTypes.TextFlagCapSentences | InputTypes.ClassText;

                    topLMain.EditText.SetSingleLine(true);


                    // DoSave acts as a one-shot skip. PropertyChanged clears it before writing
                    // text from an update; this handler then swallows that single change and sets
                    // the flag again, so only later typing reaches SetValue. The handler closes
                    // over the def passed in here, not over tag.CustomFieldDefinition, which
                    // PropertyChanged replaces.
                    topLMain.EditText.AfterTextChanged += (sender, e) =>
                    {
                        if (tag.DoSave)
                            SetValue(def, e.Editable.ToString(), setValueFunc);
                        else
                            tag.DoSave = true;
                    };
                    // Registered by Id so that PropertyChanged and PropertyStatusChanged can find
                    // the view later.
                    _customViews.Add(def.Id, view);
                    if (def.Hidden)
                        view.Visibility = ViewStates.Gone;
                    if (def.ControlType != CustomFieldControlType.READONLY_TEXT)
                    {
                        Helpers.SetupBranding(topLMain, organization, focusListener);
                    }
                    break;
                // Uses the same text layout as above, but the input type allows multiple lines and
                // the field follows def.Disabled instead of being forced off.
                case CustomFieldControlType.TEXT:
                    view = inflater.Inflate(Resource.Layout.CustomField, null);
                    root.AddView(view);
                    topLMain = view.FindViewById<TextInputLayout>(Resource.Id.textInputLayout1);
                    view.Tag = tag = new CustomFieldDefinitionTag() { CustomFieldDefinition = def, SubView = topLMain, RootView = view };
                    topLMain.Hint = def.GetPlaceholder(OriginalExpenseRecord);
                    topLMain.EditText.InputType = InputTypes.TextFlagMultiLine | InputTypes.TextFlagCapSentences | InputTypes.ClassText;
                    topLMain.EditText.Text = def.SelectedValue;
                    topLMain.EditText.Enabled = !def.Disabled;
                    topLMain.EditText.AfterTextChanged += (sender, e) =>
                    {
                        if (tag.DoSave)
                            SetValue(def, e.Editable.ToString(), setValueFunc);
                        else
                            tag.DoSave = true;
                    };                    
                    _customViews.Add(def.Id, view);
                    if (def.Hidden)
                        view.Visibility = ViewStates.Gone;
                    Helpers.SetupBranding(topLMain, organization, focusListener);
                    break;
                // INTEGER uses ClassNumber alone, so the keyboard offers digits only. DOUBLE adds
                // the decimal and signed flags so that entries such as -12.5 can be typed.
                case CustomFieldControlType.DOUBLE:
                case CustomFieldControlType.INTEGER:
                    view = inflater.Inflate(Resource.Layout.CustomField, null);
                    root.AddView(view);
                    topLMain = view.FindViewById<TextInputLayout>(Resource.Id.textInputLayout1);
                    view.Tag = tag = new CustomFieldDefinitionTag() { CustomFieldDefinition = def, SubView = topLMain, RootView = view };
                    topLMain.Hint = def.GetPlaceholder(OriginalExpenseRecord);
                    if (def.ControlType == CustomFieldControlType.DOUBLE)
                        topLMain.EditText.InputType = InputTypes.NumberFlagDecimal | InputTypes.NumberFlagSigned | InputTypes.ClassNumber;
                    else
                        topLMain.EditText.InputType = InputTypes.ClassNumber;
                    // A definition without a value shows an empty field rather than whatever
                    // SelectedValue holds.
                    topLMain.EditText.Text = def.HasValue ? def.SelectedValue : "";
                    topLMain.EditText.Enabled = !def.Disabled;
                    topLMain.EditText.AfterTextChanged += (sender, e) =>
                    {
                        if (tag.DoSave)
                            SetValue(def, e.Editable.ToString(), setValueFunc);
                        else
                            tag.DoSave = true;
                    };                    
                    _customViews.Add(def.Id, view);
                    if (def.Hidden)
                        view.Visibility = ViewStates.Gone;
                    Helpers.SetupBranding(topLMain, organization, focusListener);
                    break;
                // A list field is a non-typing text box that opens a single-choice dialog on
                // click. It has no AfterTextChanged handler, so only the dialog and the clear icon
                // store a value.
                case CustomFieldControlType.LIST:
                    
                    view = inflater.Inflate(Resource.Layout.CustomField, null);
                    
                    root.AddView(view);

                    topLMain = view.FindViewById<TextInputLayout>(Resource.Id.textInputLayout1);

                    view.Tag = new CustomFieldDefinitionTag() { CustomFieldDefinition = def, SubView = topLMain, RootView = view };
                    // The layout shares the view's tag so that handlers receiving the layout can
                    // reach the definition too.
                    topLMain.Tag = view.Tag;
                    topLMain.Hint = def.GetPlaceholder(OriginalExpenseRecord);

                    // InputTypes.Null and Focusable false keep the keyboard from opening; the
                    // field only reacts to clicks.
                    topLMain.EditText.InputType = InputTypes.Null;
                    topLMain.EditText.Focusable = false;



                    // The display text is chosen in order. When no search handler is set and a
                    // ListId exists, the core facade turns the stored id into its display text.
                    // Otherwise the cached selectedItem's Value is used, and failing that the raw
                    // SelectedValue.
                    if (!def.HasOnSearchHandler && !string.IsNullOrEmpty(def.ListId))
                        topLMain.EditText.Text = CoreFacade.Instance.GetCustomFieldListValue(def.SelectedValue, def.ListId);
                    else
                        if (def.selectedItem != null)
                        topLMain.EditText.Text = def.selectedItem.Value;
                    else
                        topLMain.EditText.Text = def.SelectedValue;
                    
                    // Only optional lists get the drop-down icon and the activity as touch
                    // listener. OnTouch treats a tap on that right-hand icon as clearing the
                    // selection, which a mandatory field must not allow.
                    if (!def.Mandatory)
                    {
                        l_drawable = context.Resources.GetDrawable(Resource.Drawable.arrow_drop_down);
                        // SetCompoundDrawables uses the drawable's own bounds, so they must be set
                        // first. Here they form a 20 dp square, e.g. 60 by 60 pixels at a density
                        // of 3.
                        l_drawable.SetBounds(0, 0, (int)ScreenMetrics.DpToPixels(20, context), (int)ScreenMetrics.DpToPixels(20, context));
                        topLMain.EditText.SetCompoundDrawables(null, null, l_drawable, null);
                        topLMain.EditText.SetOnTouchListener(context as View.IOnTouchListener);
                    }

                    topLMain.EditText.Enabled = !def.Disabled;
                    // OnTouch receives the EditText, so the tag must be on the EditText for it to
                    // find the definition.
                    topLMain.EditText.Tag = view.Tag;
                    
                    topLMain.EditText.Click += (sender, e) =>
                        {
                            Helpers.HideSoftKeyboard(context);
                            // The list is fetched fresh on each click; when it is null or empty,
                            // no dialog appears.
                            CustomFieldScriptListResource rsrc = CoreFacade.Instance.GetCustomFieldScriptList(def.ListId);
                            if (rsrc != null && rsrc.Values != null && rsrc.Values.Count > 0)
                            {

                                // Preselects the entry whose Id equals the stored value. With Ids
                                // "10", "20", "30" and SelectedValue "20", index is 1. With "99",
                                // FindIndex gives -1 and the dialog opens on the first entry
                                // instead.
                                int index = rsrc.Values.FindIndex(val => (val.Id == def.SelectedValue));
                                
                                DialogHelper dh = new DialogHelper(context.SupportFragmentManager, context, null);
                                // The option labels are projected from rsrc.Values in the same
                                // order, so result.Selected indexes straight back into rsrc.Values
                                // below.
                                dh.AskForOption(def.Placeholder, rsrc.Values.Select(val => val.Value).ToArray(), (index != -1) ? index : 0, (DialogHelper.SingleChoiceResult result) =>
                                {
                                    if (result.Result == DialogHelper.DialogResult.OK)
                                    {
                                        CustomFieldScriptListResourceValue val = rsrc.Values[result.Selected];
                                        topLMain.EditText.Text = val.Value;
                                        // The definition is updated before SetListValue, so it
                                        // already holds the new Id when the store is called.
                                        def.SelectedValue = val.Id;
                                        SetListValue(def, new CustomFieldValueTag() { Id = val.Id, Value = val.Value, SortOrder = val.SortOrder }, setListValueFunc);
                                }
                                }, true);
                            }
                        };
                        
                    if (def.Hidden)
                        view.Visibility = ViewStates.Gone;

                    _customViews.Add(def.Id, view);
                    break;

                // In a searchable list, an AutoCompleteTextView queries the core facade's search
                // handler as the user types. A pick is stored through OnItemClick rather than
                // through a text watcher.
                case CustomFieldControlType.LIST_SEARCHABLE:
                    
                    view = inflater.Inflate(Resource.Layout.CustomFieldSearch, null);
                    topLMain = view.FindViewById<TextInputLayout>(Resource.Id.textInputLayout1);

                    root.AddView(view);

                    topLMain.EditText.Tag = view.Tag;
                    topLMain.Hint = def.GetPlaceholder(OriginalExpenseRecord);

                    if (!def.HasOnSearchHandler && !string.IsNullOrEmpty(def.ListId))
                        topLMain.EditText.Text = CoreFacade.Instance.GetCustomFieldListValue(def.SelectedValue, def.ListId);
                    else
                        if (def.selectedItem != null)
                        topLMain.EditText.Text = def.selectedItem.Value;
                    else
                        topLMain.EditText.Text = def.SelectedValue;

                    

                    topLMain.EditText.Enabled = !def.Disabled;

                    // Unlike LIST, the clear icon and touch listener are added whether or not the
                    // field is mandatory.
                    l_drawable = context.Resources.GetDrawable(Resource.Drawable.arrow_drop_down);
                    l_drawable.SetBounds(0, 0, (int)ScreenMetrics.DpToPixels(20, context), (int)ScreenMetrics.DpToPixels(20, context));
                    topLMain.EditText.SetCompoundDrawables(null, null, l_drawable, null);
                    topLMain.EditText.SetOnTouchListener(context as View.IOnTouchListener);
                    
                    
                    AutoCompleteTextView autoView = (AutoCompleteTextView)view.FindViewById(Resource.Id.textView1);
                    // Threshold 1 starts filtering after the first typed character.
                    autoView.Threshold = 1;
                    // Item picks go to the activity, and OnItemClick in this class has the
                    // matching signature.
                    autoView.OnItemClickListener = context as AdapterView.IOnItemClickListener;
                    

                    view.Tag = new CustomFieldDefinitionTag() { CustomFieldDefinition = def, SubView = topLMain, RootView = view };
                    // The same tag object is shared by the view and the auto-complete box and is
                    // also passed to the adapter. The search results stored on it are therefore
                    // the list that OnItemClick indexes into.
                    autoView.Tag = view.Tag;

                    // The callback returns suggestions for a query, and only definitions with a
                    // search handler ever produce results. Exceptions from OnSearch are logged and
                    // turn into an empty list, leaving the previous SearchItems on the tag in
                    // place.
                    autoView.Adapter = new SearchViewAdapter(context, (string query, Java.Lang.Object tag) =>
                    {
                        if (def.HasOnSearchHandler)
                        {
                            try
                            {
                                List<SearchItem> results = CoreFacade.Instance.OnSearch(def, query);
                                ((CustomFieldDefinitionTag)tag).SearchItems = results;
                                return results;
                            }
                            catch (Exception exc)
                            {
                                Utilities.WriteLine("OnSearch exception: {0}", exc.Message);
                            }
                            return new List<SearchItem>();
                        }
                        else
                        {
                            return new List<SearchItem>();
                        }
                    },
                    view.Tag,
                    true,
                    autoView,
                    Resource.Layout.SearchDropDownLayout,
                    null);

                    // Below API 28, the full suggestion list opens when the empty field gains
                    // focus. From API 28 on, OnTouch starts the same empty search on finger up
                    // instead.
                    if ((int)global::Android.OS.Build.VERSION.SdkInt < 28)
                    {
                        autoView.FocusChange += (sender, e) =>
                        {
                            if (e.HasFocus && topLMain.EditText.Length() == 0)
                            {
                                ((autoView.Adapter as SearchViewAdapter).Filter as SearchViewAdapter.SearchFilter).Search("");
                            }
                        };
                    }

                    

                    if (def.Hidden)
                        view.Visibility = ViewStates.Gone;
                    
                    _customViews.Add(def.Id, view);
                    Helpers.SetupBranding(topLMain, organization, focusListener);

                    break;

                // Date fields show DateInLocalTime and are edited only through a date dialog that
                // works on def.Date.
                case CustomFieldControlType.DATE:
                    
                    view = inflater.Inflate(Resource.Layout.CustomField, null);
                    topLMain = view.FindViewById<TextInputLayout>(Resource.Id.textInputLayout1);
                    
                    root.AddView(view);
                    
                    view.Tag = tag = new CustomFieldDefinitionTag() { CustomFieldDefinition = def, SubView = topLMain, RootView = view };
                    topLMain.Hint = def.GetPlaceholder(OriginalExpenseRecord);
                    topLMain.EditText.InputType = InputTypes.Null;
                    topLMain.EditText.Focusable = false;


                    topLMain.EditText.Text = def.DateInLocalTime;
                    topLMain.EditText.Enabled = !def.Disabled;
                    topLMain.EditText.Click += (sender, e) =>
                    {
                        Helpers.HideSoftKeyboard(context);
                        DialogHelper dh = new DialogHelper(context.SupportFragmentManager, context, null);
                        // The dialog gets def.Name as its title and the current def.Date as its
                        // start value.
                        dh.EditDate(def.Name, def.Date, (DialogHelper.EditDateResult result) =>
                        {
                            if (result.Result == DialogHelper.DialogResult.OK)
                            {
                                // Date fields have no text watcher, so after def.Date changes the
                                // new value is saved explicitly with SetValue, passing
                                // def.SelectedValue as the value.
                                def.Date = result.Date;
                                topLMain.EditText.Text = def.DateInLocalTime;

                                SetValue(def, def.SelectedValue, setValueFunc);
                            }
                        }
                        );
                    };
                    
                    _customViews.Add(def.Id, view);
                    if (def.Hidden)
                        view.Visibility = ViewStates.Gone;
                    break;
                // HEADER and any other type create nothing and add no map entry, so the update
                // methods ignore those ids.
                case CustomFieldControlType.HEADER:
                default:
                    break;
            }
        }

        /// <summary>
        /// Handles touches for list fields. It returns true to consume a touch on the right-hand
        /// icon and false otherwise, so the normal click still runs. Views whose tag is not a
        /// CustomFieldDefinitionTag, or whose type is neither list kind, are left alone.
        /// </summary>
        public static bool OnTouch(View v, MotionEvent e, Func<CustomFieldDefinition, CustomFieldValueTag, int> setListValueFunc = null)
        {
            CustomFieldDefinitionTag CustomFieldDefinitionTag = v.Tag as CustomFieldDefinitionTag;
            AutoCompleteTextView searchView = (v as AutoCompleteTextView);
            if (CustomFieldDefinitionTag != null)
            {
                if (CustomFieldDefinitionTag.CustomFieldDefinition.ControlType == CustomFieldControlType.LIST_SEARCHABLE || CustomFieldDefinitionTag.CustomFieldDefinition.ControlType == CustomFieldControlType.LIST)
                {
                    EditText inputText = (v as EditText);
                    // Index 2 of GetCompoundDrawables is the right-hand drawable. The touch counts
                    // as on the icon when its raw X lies within the icon's width of the view's
                    // right edge. For example, with Right at 1000 and an icon 60 wide, RawX from
                    // 940 up is accepted.
                    if (e.RawX >= (v.Right - inputText.GetCompoundDrawables()[2].Bounds.Width()))
                    {
                        
                        // Down and move events on the icon are consumed too, but the selection is
                        // cleared only once the finger lifts, so one tap clears once.
                        if(e.Action == MotionEventActions.Up)
                        {
                            inputText.Text = "";
                            CustomFieldDefinitionTag.CustomFieldDefinition.selectedItem = null;
                            // An empty Id, a null Value and SortOrder -1 form the cleared
                            // selection handed to the store.
                            SetListValue(CustomFieldDefinitionTag.CustomFieldDefinition, new CustomFieldValueTag() { Id = "", Value = null, SortOrder = -1 }, setListValueFunc);
                        }
                        return true;
                    }
                    else
                    {
                        // From API 28, an empty searchable field opens all suggestions on finger
                        // up; older versions do this from the focus handler set in CreateControl.
                        // searchView is null when the touched view is not an AutoCompleteTextView,
                        // and then this step is skipped.
                        if ((int)global::Android.OS.Build.VERSION.SdkInt >= 28)
                        {
                            if (searchView != null)
                            {
                                if (e.Action == MotionEventActions.Up)
                                {
                                    if (searchView.EditableText.Length() == 0)
                                    {
                                        ((searchView.Adapter as SearchViewAdapter).Filter as SearchViewAdapter.SearchFilter).Search("");
                                    }
                                }

                            }
                        }
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Stores the suggestion the user picked. It reads the tag of the view passed in and uses
        /// position to index the SearchItems that the last search left on that tag.
        /// </summary>
        public static void OnItemClick(AdapterView parent, View view, int position, long id, Func<CustomFieldDefinition, CustomFieldValueTag, int> setListValueFunc = null)
        {

            
            CustomFieldDefinitionTag CustomFieldDefinitionTag = view.Tag as CustomFieldDefinitionTag;

            if (CustomFieldDefinitionTag != null && CustomFieldDefinitionTag.SearchItems != null)
            {
                
                // A position past the stored results, which can happen if the list changed since
                // it was shown, is ignored rather than indexed.
                if (position < CustomFieldDefinitionTag.SearchItems.Count)
                {
                    SearchItem item = CustomFieldDefinitionTag.SearchItems[(int)position];
                    CustomFieldValueTag selectedItem = new CustomFieldValueTag() { Id = item.Id, Value = item.Value, SortOrder = item.SortOrder };
                    SetListValue(CustomFieldDefinitionTag.CustomFieldDefinition, selectedItem, setListValueFunc);
                }
            }
        }

        /// <summary>
        /// Applies updated definitions to their views. It runs inside Helpers.SafeRunOnUiThread
        /// because all the work touches views. Definitions whose Id has no registered view are
        /// skipped.
        /// </summary>
        public static void PropertyChanged(object[] objDefinitions, AppCompatActivity context, Hashtable customViews)
        {
            Helpers.SafeRunOnUiThread(context, () =>
            {
                IList<CustomFieldDefinition> definitions = JintHelper.ParseCustomFieldDefinitions(objDefinitions);
                // Logs only the first definition's name, however many were passed.
                Utilities.WriteLine("PropertyChanged called for {0}", definitions[0].Name);
                for (int i = 0; i < definitions.Count; i++)
                {
                    CustomFieldDefinition definition = definitions[i];
                    string id = definition.Id;

                    if (customViews.Contains(id))
                    {
                        View customView = customViews[id] as View;
                        // Visibility follows Hidden on every update, whatever the control type.
                        if (definition.Hidden)
                            customView.Visibility = ViewStates.Gone;
                        else
                            customView.Visibility = ViewStates.Visible;
                        CustomFieldDefinitionTag tag = customView.Tag as CustomFieldDefinitionTag;
                        // The tag now points at the new definition object. The closures made in
                        // CreateControl still hold the object they were built with.
                        tag.CustomFieldDefinition = definition;
                        
                        TextInputLayout _mainLayout = null;


                        switch (tag.CustomFieldDefinition.ControlType)
                        {
                            case CustomFieldControlType.READONLY_TEXT:
                            case CustomFieldControlType.MULTI_LINE_TEXT:
                            case CustomFieldControlType.TEXT:
                            case CustomFieldControlType.INTEGER:
                            case CustomFieldControlType.DOUBLE:
                            case CustomFieldControlType.LIST:
                            case CustomFieldControlType.HEADER:
                            case CustomFieldControlType.ATTACHMENTS:
                            case CustomFieldControlType.DATE:
                            case CustomFieldControlType.DATE_TIME:
                                

                                // Clears the one-shot flag so that the text fields'
                                // AfterTextChanged handler skips the text write below instead of
                                // saving it back.
                                tag.DoSave = false;

                                _mainLayout = (tag.SubView as TextInputLayout);

                                if (_mainLayout != null)
                                {
                                    // ATTACHMENTS skip the text, focus, spinner and image updates;
                                    // only the visibility above and the enabled state after this
                                    // block apply to them.
                                    if (tag.CustomFieldDefinition.ControlType != CustomFieldControlType.ATTACHMENTS)
                                    {
                                        if (definition.SetActive)
                                        {
                                            // When SetActive is set, the keyboard is shown after
                                            // 700 ms and focus is requested after 900 ms, both
                                            // posted on the layout's message queue.
                                            _mainLayout.PostDelayed(() =>
                                            {
                                                Helpers.ShowSoftKeyboard(context);
                                            }, 700);
                                            _mainLayout.PostDelayed(() =>
                                            {
                                                _mainLayout.RequestFocus();
                                            }, 900);
                                        }

                                        if (definition.ShowSpinner && tag.ProgressBar != null)
                                            tag.ProgressBar.Visibility = ViewStates.Visible;
                                        else if(tag.ProgressBar != null)
                                            tag.ProgressBar.Visibility = ViewStates.Gone;

                                        // Only an EqualsOcrValue of exactly 1 shows the right-hand
                                        // image. Otherwise Invisible hides it while keeping its
                                        // space in the layout.
                                        if (definition.EqualsOcrValue == 1 && tag.RightImageView != null)
                                        {
                                            tag.RightImageView.Visibility = ViewStates.Visible;
                                        }
                                        else if (tag.RightImageView != null)
                                        {
                                            tag.RightImageView.Visibility = ViewStates.Invisible;
                                        }

                                        // Date types show the definition's local-time text rather
                                        // than the raw SelectedValue.
                                        if (tag.CustomFieldDefinition.ControlType == CustomFieldControlType.DATE)
                                        {
                                            _mainLayout.EditText.Text = definition.DateInLocalTime;
                                        }
                                        else if (tag.CustomFieldDefinition.ControlType == CustomFieldControlType.DATE_TIME)
                                        {
                                            _mainLayout.EditText.Text = definition.DateTimeInLocalTime;
                                        }
                                        else
                                        {
                                            _mainLayout.EditText.Text = definition.SelectedValue;
                                        }
                                                                        
                                        tag.RootView.Visibility = (definition.Hidden ? ViewStates.Gone : ViewStates.Visible);
                                        // Moves the cursor after the last character of the new
                                        // text, e.g. to position 5 for "Hello".
                                        if (definition.SelectedValue != null)
                                            _mainLayout.EditText.SetSelection(_mainLayout.EditText.Text.Length);
                                    }
                                }
                                _mainLayout.Enabled = !definition.Disabled;
                                break;

                            // Searchable lists get only their enabled state, text and hint; their
                            // DoSave flag is not touched.
                            case CustomFieldControlType.LIST_SEARCHABLE:
                                _mainLayout = (tag.SubView as TextInputLayout);
                                _mainLayout.EditText.Enabled = !definition.Disabled;
                                _mainLayout.EditText.Text = definition.SelectedValue;
                                
                                // A non-empty HintError is appended to the placeholder in
                                // parentheses, e.g. "Project" and "required" give "Project
                                // (required)".
                                if (!string.IsNullOrEmpty(definition.HintError))
                                {
                                    _mainLayout.Hint = definition.Placeholder + " (" + definition.HintError + ")";
                                }
                                else
                                {
                                    _mainLayout.Hint = definition.Placeholder;
                                }
                                break;

                            // Expense category views only update their spinner and the OCR-match
                            // image.
                            case CustomFieldControlType.EXPENSE_CATEGORY:
                                if (definition.ShowSpinner)
                                    tag.ProgressBar.Visibility = ViewStates.Visible;
                                else
                                    tag.ProgressBar.Visibility = ViewStates.Gone;

                                if (definition.EqualsOcrValue == 1 && tag.RightImageView != null)
                                {
                                    tag.RightImageView.Visibility = ViewStates.Visible;
                                }
                                else if (tag.RightImageView != null)
                                {
                                    tag.RightImageView.Visibility = ViewStates.Invisible;
                                }
                                break;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Works like PropertyChanged but for status only. It updates visibility, focus, spinner
        /// and enabled state and never writes text, so the DoSave flag is left as it is. Types not
        /// listed in the switch, such as READONLY_TEXT and LIST, only get the outer visibility
        /// change.
        /// </summary>
        public static void PropertyStatusChanged(object[] objDefinitions, AppCompatActivity context, Hashtable customViews)
        {
            Helpers.SafeRunOnUiThread(context, () =>
            {
                IList<CustomFieldDefinition> definitions = JintHelper.ParseCustomFieldDefinitions(objDefinitions);
                Utilities.WriteLine("PropertyStatusChanged called for {0}", definitions[0].Name);
                for (int i = 0; i < definitions.Count; i++)
                {
                    CustomFieldDefinition definition = definitions[i];
                    string id = definition.Id;

                    if (customViews.Contains(id))
                    {
                        View customView = customViews[id] as View;
                        if (definition.Hidden)
                            customView.Visibility = ViewStates.Gone;
                        else
                            customView.Visibility = ViewStates.Visible;
                        CustomFieldDefinitionTag tag = customView.Tag as CustomFieldDefinitionTag;
                        tag.CustomFieldDefinition = definition;
                        TextInputLayout _mainLayout = null;

                        switch (tag.CustomFieldDefinition.ControlType)
                        {
                            case CustomFieldControlType.TEXT:
                            case CustomFieldControlType.INTEGER:
                            case CustomFieldControlType.DOUBLE:
                            case CustomFieldControlType.DATE:
                            case CustomFieldControlType.DATE_TIME:
                            case CustomFieldControlType.ATTACHMENTS:
                            case CustomFieldControlType.MULTI_LINE_TEXT:
                                _mainLayout = (tag.SubView as TextInputLayout);
                                if (_mainLayout != null)
                                {
                                    // Uses the same delayed keyboard-then-focus sequence as
                                    // PropertyChanged.
                                    if (definition.SetActive)
                                    {
                                        _mainLayout.PostDelayed(() =>
                                        {
                                            Helpers.ShowSoftKeyboard(context);
                                        }, 700);
                                        _mainLayout.PostDelayed(() =>
                                        {
                                            _mainLayout.RequestFocus();
                                        }, 900);
                                    }

                                    if (definition.ShowSpinner && tag.ProgressBar != null)
                                        tag.ProgressBar.Visibility = ViewStates.Visible;
                                    else if (tag.ProgressBar != null)
                                        tag.ProgressBar.Visibility = ViewStates.Gone;
                                    _mainLayout.EditText.Enabled = !definition.Disabled;
                                    tag.RootView.Visibility = (definition.Hidden ? ViewStates.Gone : ViewStates.Visible);

                                }

                                _mainLayout.Enabled = !definition.Disabled;
                                break;
                            case CustomFieldControlType.LIST_SEARCHABLE:
                                _mainLayout = (tag.SubView as TextInputLayout);
                                _mainLayout.EditText.Enabled = !definition.Disabled;                                
                                break;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Builds a 35 dp tall, full-width bar in the header background color, with the text
        /// upper-cased and centered. It uses AbsListView layout parameters, which suit a row of a
        /// list view.
        /// </summary>
        static View CreateHeaderView(String text, Context context)
        {
            FrameLayout view = new FrameLayout(context);
            Android.Widget.AbsListView.LayoutParams rootParams = new Android.Widget.AbsListView.LayoutParams(Android.Widget.AbsListView.LayoutParams.MatchParent, (int)ScreenMetrics.DpToPixels(35, context));
            view.SetBackgroundColor(context.Resources.GetColor(Resource.Color.header_background));
            view.LayoutParameters = rootParams;
            TextView typeView = new TextView(context);
            typeView.Text = text.ToUpper();
            FrameLayout.LayoutParams layoutParams = new FrameLayout.LayoutParams(FrameLayout.LayoutParams.WrapContent, FrameLayout.LayoutParams.WrapContent);
            layoutParams.Gravity = GravityFlags.Center;
            typeView.LayoutParameters = layoutParams;
            view.AddView(typeView);

            return view;
        }
    }
}
