/*
 * Asks for a phone number together with a region and returns both, with a changed flag, through a
 * result delegate. NewInstance loads the country list and builds a parallel array of display
 * names, so an index picked in the region chooser maps back to a code through GetRegionCode and to
 * a name through GetRegion. OnCreateDialog preselects the region that matches the current culture,
 * loads the number from the argument bundle and wires the region button to OnClick, which opens a
 * single-choice picker through DialogHelper. Edits flow through AfterEdit into _value1, _value2
 * and _dirty. OkClicked packs these with the view tag into a KeyValEventArgs.
 */
using System.Collections.Generic;

namespace com.torrolix.mobile.droid.dialogs
{
  public class DialogPhoneNumberFragment : Android.Support.V4.App.DialogFragment, Android.Content.IDialogInterfaceOnShowListener, Android.Views.View.IOnClickListener
  {
    /// <summary>Holds the selected region.</summary>
    protected string _value1 = (string) null;
    /// <summary>Holds the phone number.</summary>
    protected string _value2 = (string) null;
    /// <summary>Mirrors the DialogBase.EventArgsBase.Dirty data element.</summary>
    protected bool _dirty = false;
    /// <summary>Keep track to ignore when text is initially populated</summary>
    protected bool _value1HasBeenPopulated = false;
    /// <summary>Keep track to ignore when text is initially populated</summary>
    protected bool _value2HasBeenPopulated = false;
    /// <summary>Reference to the shown Android.App.Dialog object.</summary>
    protected Android.App.Dialog _dlg;
    /// <summary>Reference to the object that holds association data between a dialog and a GUI control.</summary>
    protected ViewTag _tag;
    /// <summary>Needed so that we can persist state between orientation changes.</summary>
    protected Android.OS.Bundle _args;
    /// <summary>Keep track of this so we can show the keyboard after the Dialog shows.</summary>
    protected Android.Views.View _kbdView;
    /// <summary>
    /// Each entry pairs a key, which is compared with the culture's two-letter region name, with a
    /// display name. _regions holds the names in the same order. _preselectedItem indexes both
    /// lists, or is -1 when no entry matched.
    /// </summary>
    protected System.Collections.Generic.IList<KeyValuePair<string, string>> _countries = null;
    protected Android.Widget.EditText _regionEditText = null;
    protected string[] _regions;
    protected int _preselectedItem = 0;
    protected Android.Widget.Button _selectRegionButton;

    /// <summary>Keep track of this so we can give results to a requesting activity.</summary>
    protected DialogBase.OnResultListener _listener;
    
    public DialogPhoneNumberFragment(System.IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
    {
    }
    
    public DialogPhoneNumberFragment()
    {
    }

    public override void OnCreate(Android.OS.Bundle savedInstanceState)
    {
      base.OnCreate(savedInstanceState);
    }

    public override Android.App.Dialog OnCreateDialog(Android.OS.Bundle savedInstanceState)
    {
      Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(base.Activity);

      Android.Views.View view = ((Android.App.Activity) base.Activity).LayoutInflater.Inflate(Resource.Layout.DialogTextControlCountryView, null);
      builder.SetView(view);

      // Reads _countries, so NewInstance must have run first. With no match the index is -1:
      // _value1 keeps its null default, and GetRegion below gives an empty field.
      _preselectedItem = GetCurrentRegionSelection();
      if (_preselectedItem >= 0)
      {
        _value1 = GetRegionCode(_preselectedItem);
      }
      // param_value supplies the number shown at start. The region is not read from the bundle; it
      // comes from the culture.
      _value2 = _args.GetString("param_value");

      _selectRegionButton = view.FindViewById<Android.Widget.Button>(Resource.Id.regionButton);
      _selectRegionButton.SetOnClickListener(this);
      builder.SetTitle(com.torrolix.mobile.resources.StringResourceAccessor.GetString("VERIFY_PHONE_NUMBER_TEXT", null));
      ((view.FindViewById(Resource.Id.textRegion)) as Android.Widget.TextView).SetText(" " + com.torrolix.mobile.resources.StringResourceAccessor.GetString("REGION", null),
        Android.Widget.TextView.BufferType.Normal);
      ((view.FindViewById(Resource.Id.textNumber)) as Android.Widget.TextView).SetText(" " + com.torrolix.mobile.resources.StringResourceAccessor.GetString("NUMBER", null),
        Android.Widget.TextView.BufferType.Normal);

      _regionEditText = (view.FindViewById(Resource.Id.editRegion)) as Android.Widget.EditText;
      _regionEditText.SetText(GetRegion(_preselectedItem), Android.Widget.TextView.BufferType.Normal);
      // The region field is for display only. It changes only through the picker opened by the
      // region button.
      _regionEditText.Enabled = false;

      Android.Widget.EditText etNumber = (view.FindViewById(Resource.Id.editNumber)) as Android.Widget.EditText;
      
      etNumber.InputType = Android.Text.InputTypes.ClassPhone;
      // The handler is attached before SetText so that the initial fill also passes through
      // AfterEdit.
      etNumber.AfterTextChanged += AfterEdit;
      etNumber.SetText(_value2, Android.Widget.TextView.BufferType.Normal);
      // Focus goes to the number field, which OnShow later uses as the target for the soft
      // keyboard.
      etNumber.RequestFocus();
      _kbdView = etNumber;

      builder.SetNegativeButton(com.torrolix.mobile.resources.StringResourceAccessor.GetString("CANCEL", null), CancelClicked);
      builder.SetPositiveButton(com.torrolix.mobile.resources.StringResourceAccessor.GetString("OK", null), OkClicked);
      _dlg = builder.Create();
      _dlg.SetOnShowListener(this);

      return _dlg;
    }
    public static DialogPhoneNumberFragment NewInstance(Android.OS.Bundle args, ViewTag tag, DialogBase.OnResultListener listener)
    {
      DialogPhoneNumberFragment f = new DialogPhoneNumberFragment();
      f._tag = tag;
      f._args = args;
      f._listener = listener;
      // _regions[i] is the name of _countries[i]. The picker returns positions in _regions, and
      // GetRegionCode and GetRegion read _countries at the same position.
      f._countries = com.torrolix.mobile.core.Utilities.GetCountries();
      f._regions = new string[f._countries.Count];
      int i = 0;
      foreach (KeyValuePair<string,string> keyValuePair in f._countries)
      {
        f._regions[i] = keyValuePair.Value;
        i++;
      }

      return f;
    }
    protected string GetRegion(int selection)
    {
      // Any index below 0 or past the end of the list gives an empty string instead of throwing,
      // so the -1 from GetCurrentRegionSelection shows as an empty region.
      if (selection >= 0 && _countries.Count > selection)
      {
        return _countries[selection].Value;
      }
      return "";
    }
    /// <summary>
    /// Same bounds rule as GetRegion, but returns the key. This key is the value sent back as the
    /// region.
    /// </summary>
    protected string GetRegionCode(int selection)
    {
      if (selection >= 0 && _countries.Count > selection)
      {
        return _countries[selection].Key;
      }
      return "";
    }
    protected int GetCurrentRegionSelection()
    {
      // Builds a RegionInfo from the thread culture's LCID, then returns the first position whose
      // key equals its two-letter name. For example, with culture en-US the name is US, and if the
      // list holds US at position 5 the result is 5. If nothing matches, the result is -1.
      System.Globalization.RegionInfo regionInfo = new System.Globalization.RegionInfo(System.Threading.Thread.CurrentThread.CurrentCulture.LCID);
      int foundResult = -1;
      for (int i=0; i < _countries.Count; i++)
      {
        if (_countries[i].Key.Equals(regionInfo.TwoLetterISORegionName))
        {
          return i;
        }
      }
      return foundResult;
    }

    public void OnShow(Android.Content.IDialogInterface dlg)
    {
      // Waits 500 ms so the dialog window is in place before the keyboard is requested. The
      // Activity check covers the fragment being detached during the wait, and any error simply
      // leaves the keyboard hidden.
      _kbdView.PostDelayed(new System.Action(() => {
        if (base.Activity != null)
        {
          try
          {
            (base.Activity.GetSystemService(Android.Content.Context.InputMethodService) as Android.Views.InputMethods.InputMethodManager)
              .ShowSoftInput(_kbdView, Android.Views.InputMethods.ShowFlags.Implicit);
          }
          catch { }
        }
      }), 500);
    }
    public override void OnDestroy()
    {
      // Removes the show listener before dismissing and disposing the dialog, so the released
      // dialog keeps no reference to this fragment.
      _dlg.SetOnShowListener(null);
      _dlg.Dismiss();
      _dlg.Dispose();
      _dlg = null;
      base.OnDestroy();
    }
    public override void OnDismiss(Android.Content.IDialogInterface dialog)
    {
      // Called on every dismissal, including after OK or Cancel, so the listener may receive
      // CANCEL after an OK result.
      _listener(this, new KeyValEventArgs(DialogBase.DialogResult.CANCEL));
      base.OnDismiss(dialog);
    }
    public override void OnCancel(Android.Content.IDialogInterface dialog)
    {
      _listener(this, new KeyValEventArgs(DialogBase.DialogResult.CANCEL));
      base.OnCancel(dialog);
    }

    private void OkClicked(object sender, Android.Content.DialogClickEventArgs e)
    {
      // Sends the region code, the number, the changed flag and the caller's tag. _value1 can
      // still be null when no region was matched or picked.
      _listener(this, new KeyValEventArgs(DialogBase.DialogResult.OK, _value1, _value2, _dirty, _tag));
    }
    private void CancelClicked(object sender, Android.Content.DialogClickEventArgs e)
    {
      _listener(this, new KeyValEventArgs(DialogBase.DialogResult.CANCEL));
    }
    private void AfterEdit(object sender, Android.Text.AfterTextChangedEventArgs e)
    {
      // The view's id picks the target: editValue1 writes _value1, and any other id writes
      // _value2.
      Android.Views.View v = sender as Android.Views.View;

      if (v.Id == Resource.Id.editValue1)
      {
        _value1 = e.Editable.ToString();
      }
      else
      {
        _value2 = e.Editable.ToString();
      }

      // If either vlaue1 or value2 have had a text set then do not set dirty on load
      if (v.Id == Resource.Id.editValue1 && _value1HasBeenPopulated == false)
      {
        _value1HasBeenPopulated = true;
        return;
      }
      else
      if (v.Id == Resource.Id.editValue2 && _value2HasBeenPopulated == false)
      {
        _value2HasBeenPopulated = true;
        return;
      }
      else
      {
        _dirty = true;
      }
    }
    public void OnClick(Android.Views.View v)
    {
      // Opens the region picker with the display names and the current index preselected.
      DialogHelper dlgHelper = new DialogHelper(this.Activity.SupportFragmentManager, this.Activity, null);
      dlgHelper.AskForOption(com.torrolix.mobile.resources.StringResourceAccessor.GetString("SELECT_REGION", null), _regions, _preselectedItem, (result) => {
        // On OK, the index, the region code and the shown name are updated together so they stay
        // aligned. Any other result leaves all three unchanged.
        if (result.Result == DialogHelper.DialogResult.OK)
        {
          _preselectedItem = result.Selected;
          _value1 = GetRegionCode(result.Selected);
          _regionEditText.SetText(GetRegion(result.Selected), Android.Widget.TextView.BufferType.Normal);
        }
      }, false);
    }

    /// <summary>
    /// Result object for this dialog. The one-argument constructor, used for cancels, leaves Region
    /// and Number null.
    /// </summary>
    public class KeyValEventArgs : DialogBase.EventArgsBase
    {
      /// <summary>Holds the region sent from the dialog.</summary>
      protected string _region = null;
      /// <summary>Holds the phone number sent from the dialog.</summary>
      protected string _number = null;
      /// <summary>EventArgs constructor</summary>
      /// <param name="result"></param>
      /// <param name="value1">Value for Region</param>
      /// <param name="value2">Phonenumber value</param>
      /// <param name="dirty">Did the dialog make any data modifications</param>
      public KeyValEventArgs(DialogBase.DialogResult result, string value1, string value2, bool dirty, ViewTag tag)
      {
        _region = value1;
        _number = value2;
        Result = result;
        Dirty = dirty;
        Tag = tag;
      }
      /// <summary>EventArgs constructor</summary>
      /// <param name="result"></param>
      public KeyValEventArgs(DialogBase.DialogResult result)
      {
        Result = result;
      }

      public string Region
      {
        get
        {
          return _region;
        }
        set
        {
          _region = value;
        }
      }

      public string Number
      {
        get
        {
          return _number;
        }
        set
        {
          _number = value;
        }
      }
    }
  }
}
