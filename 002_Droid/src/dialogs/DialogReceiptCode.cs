/*
 * Edits a receipt code, either typed or read with the camera barcode scanner, and reports it with
 * a changed flag through a result delegate. ReceiptCodeDialog creates it through NewInstance,
 * which stores the argument bundle and the listener. OnCreateDialog takes the title and the
 * starting code from that bundle. Text changes pass through AfterEdit into _receiptCode and
 * _dirty, and OkClicked sends both in a KeyValEventArgs. When the fragment is recreated, the
 * bundle, the code and the flags go into the saved state, and the listener is parked on the
 * application object, where OnCreate reads it back.
 */
namespace com.torrolix.mobile.droid.dialogs
{
  public class DialogReceiptCode : Android.Support.V4.App.DialogFragment, Android.Content.IDialogInterfaceOnShowListener, Android.Views.View.IOnClickListener
  {
    /// <summary>Holds the receipt code.</summary>
    protected string _receiptCode = null;
    /// <summary>Mirrors the DialogBase.EventArgsBase.Dirty data element.</summary>
    protected bool _dirty = false;
    /// <summary>Keep track to ignore when text is initially populated</summary>
    protected bool _value1HasBeenPopulated = false;
    /// <summary>Reference to the shown Android.App.Dialog object.</summary>
    protected Android.App.Dialog _dlg;
    /// <summary>Needed so that we can persist state between orientation changes.</summary>
    protected Android.OS.Bundle _args;
    /// <summary>Keep track of this so we can show the keyboard after the Dialog shows.</summary>
    protected Android.Views.View _kbdView;
    /// <summary>
    /// Kept as a field so that a barcode scan in OnClick writes into the same field the user types
    /// in.
    /// </summary>
    protected Android.Widget.EditText _etReceiptCode;

    /// <summary>Keep track of this so we can give results to a requesting activity.</summary>
    protected DialogBase.OnResultListener _listener;
    
    public DialogReceiptCode(System.IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
    {
    }
    
    public DialogReceiptCode()
    {
    }

    public override void OnCreate(Android.OS.Bundle savedInstanceState)
    {
      base.OnCreate(savedInstanceState);

      // Restores what OnSaveInstanceState wrote. A missing code key falls back to an empty string.
      if (savedInstanceState != null)
      {
        _args = savedInstanceState.GetBundle("Arguments");
        _value1HasBeenPopulated = savedInstanceState.GetBoolean("ValuePopulated", false);
        _dirty = savedInstanceState.GetBoolean("Dirty", false);
        _receiptCode = savedInstanceState.GetString("ReceiptCode", "");
        _listener = Application.TheApplication.SavedDialogListener;
      }
    }
    public static DialogReceiptCode NewInstance(Android.OS.Bundle args, DialogBase.OnResultListener listener)
    {
      DialogReceiptCode f = new DialogReceiptCode();
      f._args = args;
      f._listener = listener;

      return f;
    }
    public override Android.App.Dialog OnCreateDialog(Android.OS.Bundle savedInstanceState)
    {
      Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(base.Activity);

      Android.Views.View view = ((Android.App.Activity) base.Activity).LayoutInflater.Inflate(Resource.Layout.DialogReceiptCode, null);
      builder.SetView(view);

      // param_value is the starting code and param_title is the dialog title. Both come only from
      // the bundle, so _args must be set before this runs.
      string value1 = _args.GetString("param_value");
      builder.SetTitle(_args.GetString("param_title"));

      _etReceiptCode = view.FindViewById(Resource.Id.editValue1) as Android.Widget.EditText;
      // Attached before SetText so that the initial fill goes through AfterEdit and uses up the
      // populated flag without marking the dialog changed.
      _etReceiptCode.AfterTextChanged += AfterEdit;
      _etReceiptCode.SetText(value1, Android.Widget.TextView.BufferType.Normal);
      // Places the cursor after the existing text; for example, a starting code of ABC123 puts it
      // at position 6. Skipped for null, which has no length.
      if (value1 != null)
      {
        _etReceiptCode.SetSelection(value1.Length);
      }
      _kbdView = _etReceiptCode;

      Android.Widget.ImageView imgButton = view.FindViewById<Android.Widget.ImageView>(Resource.Id.imgButton);
      // Tapping the image starts a barcode scan in OnClick.
      imgButton.SetOnClickListener(this);

      builder.SetNegativeButton(com.torrolix.mobile.resources.StringResourceAccessor.GetString("CANCEL", null), CancelClicked);
      builder.SetPositiveButton(com.torrolix.mobile.resources.StringResourceAccessor.GetString("OK", null), OkClicked);
      _dlg = builder.Create();
      _dlg.SetOnShowListener(this);

      return _dlg;
    }
    public override void OnSaveInstanceState(Android.OS.Bundle outState)
    {
      base.OnSaveInstanceState(outState);
      outState.PutBundle("Arguments", _args);
      outState.PutBoolean("ValuePopulated", _value1HasBeenPopulated);
      outState.PutBoolean("Dirty", _dirty);
      outState.PutString("ReceiptCode", _receiptCode);
      // Also sets an application-wide flag recording that this dialog saved state. The listener is
      // stored there too, because a delegate cannot go into a Bundle.
      Application.TheApplication.HasSavedStateForReceiptCodeDlg = true;
      Application.TheApplication.SavedDialogListener = _listener;
    }
    public void OnShow(Android.Content.IDialogInterface dlg)
    {
      // Waits 500 ms before asking for the keyboard. The Activity check covers the fragment being
      // detached during the wait, and any error leaves the keyboard hidden.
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
      // Removes the show listener before dismissing and disposing the dialog, so nothing calls
      // back into this fragment afterwards.
      _dlg.SetOnShowListener(null);
      _dlg.Dismiss();
      _dlg.Dispose();
      _dlg = null;
      base.OnDestroy();
    }
    public override void OnDismiss(Android.Content.IDialogInterface dialog)
    {
      // Runs on every dismissal, including after a button click, so the listener can receive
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
      // Sends the latest text seen by AfterEdit and whether it changed after the initial fill.
      _listener(this, new KeyValEventArgs(DialogBase.DialogResult.OK, _receiptCode, _dirty));
    }
    private void CancelClicked(object sender, Android.Content.DialogClickEventArgs e)
    {
      _listener(this, new KeyValEventArgs(DialogBase.DialogResult.CANCEL));
    }
    /// <summary>
    /// async void, so nothing awaits this method. The empty catch keeps scanner errors from
    /// escaping.
    /// </summary>
    public async void OnClick(Android.Views.View v)
    {
      try
      {
        ZXing.Mobile.MobileBarcodeScanner scanner = new ZXing.Mobile.MobileBarcodeScanner();

        scanner.CancelButtonText = com.torrolix.mobile.resources.StringResourceAccessor.GetString("CANCEL", null);
        scanner.FlashButtonText = com.torrolix.mobile.resources.StringResourceAccessor.GetString("FLASH", null);
        scanner.TopText = com.torrolix.mobile.resources.StringResourceAccessor.GetString("SCAN_BARCODE", null);
        scanner.UseCustomOverlay = false;

        var scanResult = await scanner.Scan();
        // A null result leaves the field unchanged. A scanned code is written into the field,
        // which fires AfterEdit, updates _receiptCode and, once the initial fill has passed, sets
        // _dirty.
        if (scanResult != null)
        {
          _etReceiptCode.SetText(scanResult.Text, Android.Widget.TextView.BufferType.Normal);
          com.torrolix.mobile.core.Utilities.WriteLine("Scanned code: " + scanResult.Text);
        }

      }
      catch
      {
      }
    }
    private void AfterEdit(object sender, Android.Text.AfterTextChangedEventArgs e)
    {
      Android.Views.View v = sender as Android.Views.View;

      // Only editValue1 updates _receiptCode.
      if ((sender as Android.Views.View).Id == Resource.Id.editValue1)
      {
        _receiptCode = e.Editable.ToString();
      }

      // If the value has had its text set on load then do not set dirty
      if (v.Id == Resource.Id.editValue1 && _value1HasBeenPopulated == false)
      {
        _value1HasBeenPopulated = true;
        return;
      }
      else
      {
        _dirty = true;
      }
    }
    /// <summary>
    /// Result object for this dialog. The one-argument constructor, used for cancels, leaves Value
    /// null.
    /// </summary>
    public class KeyValEventArgs : DialogBase.EventArgsBase
    {
      /// <summary>Holds the receipt code sent from the dialog.</summary>
      protected string _value = null;
      /// <summary>EventArgs constructor</summary>
      /// <param name="result"></param>
      /// <param name="value">Value to be saved / updated</param>
      /// <param name="dirty">Did the dialog make any data modifications</param>
      public KeyValEventArgs(DialogBase.DialogResult result, string value, bool dirty)
      {
        _value = value;
        Result = result;
        Dirty = dirty;
      }
      /// <summary>EventArgs constructor</summary>
      /// <param name="result"></param>
      public KeyValEventArgs(DialogBase.DialogResult result)
      {
        Result = result;
      }

      public string Value
      {
        get
        {
          return _value;
        }
        set
        {
          _value = value;
        }
      }
    }
  }
}
