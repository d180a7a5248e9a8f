/*
 * Shows an OCR help dialog and reports the user's choice through a result delegate.
 * DialogOcrHelpDialog.Show creates the fragment with NewInstance, which stores the argument bundle
 * and the listener before Android calls OnCreate and OnCreateDialog. OnCreateDialog fills the
 * header and body from string resources and picks the buttons from the bundle's param_value flag.
 * The button handlers and the dismiss and cancel hooks all pass a nested KeyValEventArgs to that
 * same listener. When the fragment is recreated, the bundle is kept in the saved state, and the
 * listener, which a Bundle cannot hold, is parked on the application object and read back in
 * OnCreate.
 */
namespace com.torrolix.mobile.droid.dialogs
{
  /// <summary>
  /// Implements the show listener so that OnShow can restyle the positive button once the dialog is
  /// on screen.
  /// </summary>
  public class DialogOcrHelp : Android.Support.V4.App.DialogFragment, Android.Content.IDialogInterfaceOnShowListener
  {
    /// <summary>Reference to the shown Android.App.Dialog object.</summary>
    protected Android.App.Dialog _dlg;
    /// <summary>Needed so that we can persist state between orientation changes.</summary>
    protected Android.OS.Bundle _args;
    protected Android.Views.View _kbdView;
    /// <summary>Keep track of this so we can give results to a requesting activity.</summary>
    protected DialogBase.OnResultListener _listener;
    /// <summary>
    /// Set only by OkClicked and carried into the OK result, so the listener knows whether save was
    /// chosen.
    /// </summary>
    protected bool _save = false;
    
    public DialogOcrHelp(System.IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
    {
    }
    
    public DialogOcrHelp()
    {
    }

    public override void OnCreate(Android.OS.Bundle savedInstanceState)
    {
      base.OnCreate(savedInstanceState);

      // A non-null bundle means the fragment is being recreated, so the arguments and the listener
      // come from what OnSaveInstanceState wrote rather than from NewInstance.
      if (savedInstanceState != null)
      {
        _args = savedInstanceState.GetBundle("Arguments");
        _listener = Application.TheApplication.SavedDialogListener;
      }
    }
    /// <summary>
    /// Android recreates fragments through their parameterless constructor, so setup data comes
    /// through this factory. It fills the fields that OnCreateDialog reads later.
    /// </summary>
    public static DialogOcrHelp NewInstance(Android.OS.Bundle args, DialogBase.OnResultListener listener)
    {
      DialogOcrHelp f = new DialogOcrHelp();
      f._args = args;
      f._listener = listener;

      return f;
    }
    public override Android.App.Dialog OnCreateDialog(Android.OS.Bundle savedInstanceState)
    {
      Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(base.Activity);

      Android.Views.View view = ((Android.App.Activity) base.Activity).LayoutInflater.Inflate(Resource.Layout.DialogOcrHelp, null);
      Android.Widget.TextView txtHeaderText = view.FindViewById<Android.Widget.TextView>(Resource.Id.TextViewHeader);
      Android.Widget.TextView txtHelpText = view.FindViewById<Android.Widget.TextView>(Resource.Id.textViewText);
      txtHeaderText.SetText(com.torrolix.mobile.resources.StringResourceAccessor.GetString("OCR_HELP_HEADER", null), Android.Widget.TextView.BufferType.Normal);
      txtHelpText.SetText(com.torrolix.mobile.resources.StringResourceAccessor.GetString("OCR_HELP_TEXT", null), Android.Widget.TextView.BufferType.Normal);

      builder.SetView(view);

      // If param_value is true, the dialog gets a Cancel and Save pair. If it is false or missing,
      // there is a single OK button. Both positive buttons go to OkClicked, so the listener sees
      // Save as true either way. _args must be set, by NewInstance or by a restored bundle, before
      // this line runs.
      bool value = _args.GetBoolean("param_value", false);

      Android.Widget.ImageView imgView = view.FindViewById<Android.Widget.ImageView>(Resource.Id.ocrHelpImg);

      if (value)
      {
        builder.SetNegativeButton(com.torrolix.mobile.resources.StringResourceAccessor.GetString("CANCEL", null), CancelClicked);
        builder.SetPositiveButton(com.torrolix.mobile.resources.StringResourceAccessor.GetString("SAVE", null), OkClicked);
      }
      else
      {
        builder.SetPositiveButton(com.torrolix.mobile.resources.StringResourceAccessor.GetString("OK", null), OkClicked);
      }
      _dlg = builder.Create();
      // Registers this fragment so that OnShow runs after the dialog appears, when GetButton can
      // return the positive button.
      _dlg.SetOnShowListener(this);
      
      return _dlg;
    }
    public override void OnSaveInstanceState(Android.OS.Bundle outState)
    {
      base.OnSaveInstanceState(outState);
      outState.PutBundle("Arguments", _args);
      // A delegate cannot go into a Bundle, so it is kept on the application object.
      // DialogReceiptCode writes the same property.
      Application.TheApplication.SavedDialogListener = _listener;
    }
    public void OnShow(Android.Content.IDialogInterface dlg)
    {
      // The accent colour is applied only when an organisation is selected and has a colour.
      // Color.ParseColor throws on a string it cannot parse, and the empty catch then leaves the
      // default button colour.
      if (com.torrolix.mobile.core.CoreFacade.Instance.CurrentlySelectedOrganization != null)
      {
        if (com.torrolix.mobile.core.CoreFacade.Instance.CurrentlySelectedOrganization.AccentColor != null)
        {
          try
          {
            (((Android.App.AlertDialog)_dlg).GetButton((int)Android.Content.DialogButtonType.Positive) as Android.Widget.Button)
              .SetTextColor(Android.Graphics.Color.ParseColor(com.torrolix.mobile.core.CoreFacade.Instance.CurrentlySelectedOrganization.AccentColor));
          }
          catch
          { }
        }
      }
    }
    /// <summary>
    /// Removes the show listener before dismissing and disposing the dialog, so the released dialog
    /// keeps no reference back to this fragment.
    /// </summary>
    public override void OnDestroy()
    {
      _dlg.SetOnShowListener(null);
      _dlg.Dismiss();
      _dlg.Dispose();
      _dlg = null;
      base.OnDestroy();
    }
    public override void OnDismiss(Android.Content.IDialogInterface dialog)
    {
      // The framework calls this on every dismissal, including after a button click, so the
      // listener can receive CANCEL after an OK result.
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
      // The flag is stored before the result is built so that it also survives in the field.
      _save = true;
      _listener(this, new KeyValEventArgs(DialogBase.DialogResult.OK, _save));
    }
    private void CancelClicked(object sender, Android.Content.DialogClickEventArgs e)
    {
      _listener(this, new KeyValEventArgs(DialogBase.DialogResult.CANCEL));
    }
    private void AfterEdit(object sender, Android.Text.AfterTextChangedEventArgs e)
    {
    }

    /// <summary>
    /// Result object for this dialog. The one-argument constructor, used for cancels, leaves Save
    /// false. The two-argument constructor also sets Dirty to false.
    /// </summary>
    public class KeyValEventArgs : DialogBase.EventArgsBase
    {
      /// <summary>Whether the user chose to save.</summary>
      protected bool _save = false;
      /// <summary>EventArgs constructor</summary>
      /// <param name="result"></param>
      /// <param name="save">Did the user choose to save</param>
      public KeyValEventArgs(DialogBase.DialogResult result, bool save)
      {
        _save = save;
        Result = result;
        Dirty = false;
      }
      /// <summary>EventArgs constructor</summary>
      /// <param name="result"></param>
      public KeyValEventArgs(DialogBase.DialogResult result)
      {
        Result = result;
      }

      public bool Save
      {
        get
        {
          return _save;
        }
        set
        {
          _save = value;
        }
      }
    }
  }
  /// <summary>
  /// Wrapper that creates the fragment, shows it from a transaction and disposes it when this
  /// object is destroyed.
  /// </summary>
  public class DialogOcrHelpDialog : DialogBase
  {
    /// <summary>The actual dialog that gets shown when Show() is called.</summary>
    protected DialogOcrHelp _dlg;
    
    public DialogOcrHelpDialog(System.IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
    {
    }
    public DialogOcrHelpDialog()
    {
    }
    public void Show(Android.Support.V4.App.FragmentTransaction transaction, Android.OS.Bundle args, DialogBase.OnResultListener listener)
    {
      // The fragment gets the listener directly, and it is also kept in the base class field.
      _dlg = DialogOcrHelp.NewInstance(args, listener);
      _listener = listener;
      _dlg.Show(transaction, null);
    }

    public override void OnDestroy()
    {
      // Show must have run first, because _dlg is assigned only there.
      _dlg.Dismiss();
      _dlg.Dispose();
      base.OnDestroy();
    }
  }
}
