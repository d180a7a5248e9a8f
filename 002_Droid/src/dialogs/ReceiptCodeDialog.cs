/*
 * Wraps DialogReceiptCode: Show builds it with the bundle and the listener and displays it through
 * the given transaction, and OnDestroy dismisses and disposes it.
 */
namespace com.torrolix.mobile.droid.dialogs
{
  public class ReceiptCodeDialog : DialogBase
  {
    /// <summary>The actual dialog that gets shown when Show() is called.</summary>
    protected DialogReceiptCode _dlg;
    
    public ReceiptCodeDialog(System.IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
    {
    }
    public ReceiptCodeDialog()
    {
    }
    public void Show(Android.Support.V4.App.FragmentTransaction transaction, Android.OS.Bundle args, DialogBase.OnResultListener listener)
    {
      _dlg = DialogReceiptCode.NewInstance(args, listener);

      _listener = listener;
      _dlg.Show(transaction, null);
    }

    /// <summary>
    /// Show must have run first, because _dlg is assigned only there.
    /// </summary>
    public override void OnDestroy()
    {
      _dlg.Dismiss();
      _dlg.Dispose();

      base.OnDestroy();
    }
  }
}
