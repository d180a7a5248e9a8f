namespace com.torrolix.mobile.droid.dialogs
{
  public class DialogPhoneNumber : DialogBase
  {
    /// <summary>The actual dialog that gets shown when Show() is called.</summary>
    protected DialogPhoneNumberFragment _dlg;
    /// <summary>Reference to the object that holds association data between a dialog and a GUI control.</summary>
    protected ViewTag _tag;
    
    public DialogPhoneNumber(System.IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
    {
    }
    public DialogPhoneNumber()
    {
    }
    public void Show(Android.Support.V4.App.FragmentTransaction transaction, Android.OS.Bundle args, ViewTag tag, 
                    DialogBase.OnResultListener listener, bool numeric = false, bool password = false, bool phone = false, string hint = "")
    {
      // The tag is passed to the fragment and also kept in _tag, which is set only after the
      // fragment is shown.
      _dlg = DialogPhoneNumberFragment.NewInstance(args, tag, listener);

      _listener = listener;
      _dlg.Show(transaction, null);
      _tag = tag;
    }

    public override void OnDestroy()
    {
      // This assumes Show ran first; otherwise _dlg is null.
      _dlg.Dismiss();
      _dlg.Dispose();

      base.OnDestroy();
    }
  }
}
